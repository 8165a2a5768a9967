/*
 * Connects the form to a USB HID measuring device, turns its 65-byte reports into device settings
 * and channel sample arrays held in Osc_Vars, and sends settings the user changes back as one-byte
 * commands. Form1_Load sets defaults, attaches the device events, connects, sets up the chart and
 * checks the installed framework. After that, each report goes through DeviceDataReceived. A
 * settings header refreshes device state and resets packet counting, and the data reports that
 * follow fill the sample arrays until the announced packet count is reached. Each completed frame
 * is handed to the UI thread through ThreadSafe for capture, comparison, drawing and PC Auto
 * processing. While the pcAutoRefreshingUi flag is raised, the form is mirroring the device rather
 * than taking user edits, so nothing is sent and no preferences are saved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Diagnostics;
using LibUsbDotNet.DeviceNotify;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        private CtPcPreferences pcPreferences = new CtPcPreferences();
        private string preferencesPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "mireRa Electronics", "PC_CT22X", "settings.cfg");
        private Func<string, string> updateTextReader = Ct22xUpdates.ReadText;
        private readonly CtAutoCompareLatch pcAutoComparison = new CtAutoCompareLatch();
        private readonly CtOpcAutoCapture pcAutoOpc = new CtOpcAutoCapture();
        private readonly CtAutoScanHistory pcAutoHistory = new CtAutoScanHistory();
        private readonly CtAutoTrace[] pcAutoTraces = new CtAutoTrace[2];
        private string pcAutoComparisonStatus = "";
        private Func<DateTime> measurementTime = () => DateTime.UtcNow;
        private readonly CtDualFrameGate dualFrames = new CtDualFrameGate();
        private int displayedComparisonEpoch = -1;
        private readonly CtAutoMode pcAutoMode = new CtAutoMode();
        private readonly CtAutoCommandQueue pcAutoQueue = new CtAutoCommandQueue();
        private DateTime pcAutoLastFrameAt = DateTime.MinValue;
        private string pcAutoStoppedReason = "Off";

        //define here the IDeviceNotifier interface.
        IDeviceNotifier UsbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();

        string currentDatabaseFileName = string.Empty;
        /// <summary>
        /// Osc_Vars holds the device state shared by the report handler and the UI handlers.
        /// </summary>
        PcScopeClass Osc_Vars = new PcScopeClass();
        Stopwatch sw = new Stopwatch();
        int error_code = 0;
        Form2 frm = new Form2();
        PdfDocument pdf = new PdfDocument();
        PdfPage pdfPage = new PdfPage();
        XFont font_baslik = new XFont("Calibri", 20, XFontStyleEx.Bold);
        XFont font = new XFont("Calibri", 12, XFontStyleEx.Bold);
        XFont font2 = new XFont("Calibri", 10, XFontStyleEx.Regular);
        XFont font3 = new XFont("Calibri", 12, XFontStyleEx.Regular);
        XFont font4 = new XFont("Verdana", 8, XFontStyleEx.Regular);
        int ofset = 50;
        ListViewItem copy_item = new ListViewItem();
        bool drag_flag = false;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent and CreatePcAutoModeControls run even inside the designer; the
        /// database panel layout and the PC Auto state refresh are skipped there.
        /// </summary>
        public Form1()
        {
            InitializeComponent(); CreatePcAutoModeControls();
            if (!IsDesignEnvironment)
            {
                LayoutDatabasePanel();
                RefreshPcAutoModeState();
            }
        }

        void Form1_Load(object sender, EventArgs e)
        {
            // In the designer the load handler does nothing, so there is no USB, preferences or
            // registry access at design time.
            if (IsDesignEnvironment) return;
            CtUsbDiagnostics.Startup();
            // Preferences are loaded before the device object is created, so
            // ApplyRememberedTolerance already sees the remembered value on the first completed
            // frame.
            LoadPcPreferences();
            this.DoubleBuffered = true;
            this.Osc_Vars.StartTransmit = false;
            Osc_Vars.Raw_Data_Index = 0;
            Osc_Vars.CH1_Enable = true;
            Osc_Vars.CH2_Enable = true;

             Osc_Vars.DataReceiveTimeOut = 0;
            Osc_Vars.UpdateBoxes = true;
            Osc_Vars.Delay_10ms_Flag = false;
            Osc_Vars.PC_Changed = false;
            Osc_Vars.DataInterrupted = false;
            Osc_Vars.DataIntTimer = 0;
            // BlockTransmit starts raised; only a completed frame lowers it in DeviceDataReceived.
            Osc_Vars.BlockTransmit = true;
            Osc_Vars.timer_up = 0;
            Osc_Vars.next_point_flag = 0;



            Osc_Vars.name_flag = 0;
            Osc_Vars.OV_sense_flag = 0;

            // freq_id starts as the identity mapping 0 to 3, and each settings header writes the
            // same values again.
            Osc_Vars.freq_id[0] = 0;
            Osc_Vars.freq_id[1] = 1;
            Osc_Vars.freq_id[2] = 2;
            Osc_Vars.freq_id[3] = 3;
            
            //Create new device object.
            Device = new UsbHid.UsbHidDevice(1155, 22352);

            //If the device object was constructed...
            if (Device != null)
            {
                // The handlers are attached before ConnectDevice is called, so any event the
                // connect raises reaches them.
                Device.OnConnected += new UsbHid.UsbHidDevice.ConnectedDelegate(DeviceOnConnected);
                Device.OnDisConnected += new UsbHid.UsbHidDevice.DisConnectedDelegate(DeviceOnDisconnected);
                Device.CommunicationError += DeviceCommunicationError;

                //Associate the method 'DeviceDataReceived' to the event 'DataReceived' raised by the device object.
                Device.DataReceived += new UsbHid.UsbHidDevice.DataReceivedDelegate(DeviceDataReceived);
                ConnectDevice();
            }

            chart1.ChartAreas[0].AxisX.MajorGrid.IntervalType = DateTimeIntervalType.Number;
            chart1.ChartAreas[0].AxisY.MajorGrid.IntervalType = DateTimeIntervalType.Number;


            Osc_Vars.SelectedChannel = 0;

            this.Size = new System.Drawing.Size(1000, 735);
            chart1.Size = new System.Drawing.Size(660, 660);
            panel1.Size = new System.Drawing.Size(668, 668);

            panel1.BackColor = SystemColors.Control;
            UsbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
            
            Osc_Vars.ComTimeout = 1;

            // Both axes span 0 to 4095 with a grid interval of 409.5, which gives ten grid
            // divisions on each axis.
            chart1.ChartAreas[0].AxisX.MajorGrid.Interval = 4095.0 / 10.0;
            chart1.ChartAreas[0].AxisY.MajorGrid.Interval = 4095.0 / 10.0;

            chart1.ChartAreas[0].AxisY.Maximum = 4095;
            chart1.ChartAreas[0].AxisY.Minimum = 0;

            chart1.ChartAreas[0].AxisX.Maximum = 4095;
            chart1.ChartAreas[0].AxisX.Minimum = 0;

            chart1.Series[0].Enabled = true;

            panel1.SendToBack();


            timer1.Enabled = true;
            timer_Device_Check.Enabled = true;
            timer_Numeric.Enabled = true;

            tabControl1.TabPages.Remove(tabPage_Debug);
            // Toggling any of V1 to V4 also runs radioButtons_CheckedChanged, which disables the
            // cursor.
            radioButtonV1.CheckedChanged += radioButtons_CheckedChanged;
            radioButtonV2.CheckedChanged += radioButtons_CheckedChanged;
            radioButtonV3.CheckedChanged += radioButtons_CheckedChanged;
            radioButtonV4.CheckedChanged += radioButtons_CheckedChanged;

            listView2.AllowDrop = true;
            listView2.Scrollable = true;

            // The framework's Release value is read from the 32-bit view of HKLM; the finally
            // disposes the key whether or not a warning was shown.
            Microsoft.Win32.RegistryKey installed_versions = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\");
            try { 
            if (installed_versions != null && installed_versions.GetValue("Release") != null)
            {
                // A Release below 378389 brings up the warning, and its OK disconnects the device
                // and closes the form; a missing key or value only shows a notice and loading
                // continues.
                if ((int)installed_versions.GetValue("Release") < 378389)
                {
                    MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
                    if (System.Windows.Forms.MessageBox.Show("Framework version is old.\nPlease install 4.5 or later!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                    {
                        Device.Disconnect();
                        Close();
                    }

                }
            }
                else
            {
                MessageBox.Show("Version 4.5 or later is not detected.");
            }
            }
            finally
            {
                if (installed_versions != null) installed_versions.Dispose();
            }
            // Each '.' in label19's text is replaced by the separator GetSeparator returns, which
            // is also kept in ayirac.
            ayirac = GetSeparator();
            label19.Text =  label19.Text.Replace(".", ayirac);
            Osc_Vars.update_flag = false;
            Osc_Vars.update_available_flag = false;
        }

        void radioButtons_CheckedChanged(object sender, EventArgs e)
        {
            disable_cursor();
        }



        /// <summary>
        /// Reports whose bytes 1 and 2 are 240 and 255 are settings headers; any other report is a
        /// data packet of 16 sample pairs, stored at an offset of 16 times the packet index, so a
        /// 32-packet frame fills indices 0 to 511.
        /// </summary>
        private void DeviceDataReceived(byte[] data)
        {
            short sample;
            uint dcount;
            MethodInvoker method = null;
            // Reports arriving after closing has begun, null reports and any length other than 65
            // are dropped before touching state; byte 0 is never read.
            if (measurementClosing || data == null || data.Length != 65) return;

            // Any accepted report clears the receive timeout counter and raises BlockTransmit,
            // which stays raised until a frame completes.
            Osc_Vars.DataReceiveTimeOut = 0;
            Osc_Vars.BlockTransmit = true;

            if ((data[1] == 240) && (data[2] == 255))
            {
                Osc_Vars.Dual_Channel = data[3];
                Osc_Vars.Dual_Mode = data[4];
                Osc_Vars.Scan = data[5];			//main scan
                Osc_Vars.CH1VoltDiv = data[6];
                Osc_Vars.CH2VoltDiv = data[7];
                Osc_Vars.TimeDiv = data[8];
                Osc_Vars.SelRes = data[9];
                Osc_Vars.Dual_Mode2 = data[10];
                Osc_Vars.tolerans = data[11];
                Osc_Vars.TimeDiv2 = data[12];
                Osc_Vars.ScanF = data[13];


               

                // out_resistor is built from two bytes: data[48] is divided by 100 and added to
                // data[47], and that sum is then divided by 1000.
                Osc_Vars.out_resistor = data[48];
                Osc_Vars.out_resistor = Osc_Vars.out_resistor / 100;
                Osc_Vars.out_resistor = Osc_Vars.out_resistor + data[47];
                Osc_Vars.out_resistor = Osc_Vars.out_resistor / 1000;

                Osc_Vars.HW_num = data[49];
                Osc_Vars.OV_sense = data[50];

                // With data[50] equal to 1, the warning box blocks this receive call until it is
                // dismissed, and reset_warning then clears OV_sense; the next header sets it again
                // from data[50].
                if (data[50] == 1)
                {
                    MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
                    if (System.Windows.Forms.MessageBox.Show("High Voltage Detected!\nStop the measurement.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                    {
                        reset_warning();
                    }
                }

                // When data[51] is 1, the form is closed through the UI thread.
                if (data[51] == 1)
                {
                    ThreadSafe(delegate { this.Close(); });
                }


                Osc_Vars.opc_flag = data[54];
                Osc_Vars.opc_meas = data[55];
                Osc_Vars.freq_id[0] = 0;
                Osc_Vars.freq_id[1] = 1;
                Osc_Vars.freq_id[2] = 2;
                Osc_Vars.freq_id[3] = 3;
                Osc_Vars.adc_ofset1[0] = data[52];
                Osc_Vars.adc_ofset1[1] = data[53];
                Osc_Vars.adc_ofset1[2] = data[54];
                Osc_Vars.adc_ofset1[3] = data[55];

                Osc_Vars.mcu_version = data[56];
                Osc_Vars.dataBit = data[57];
                Osc_Vars.packet = data[58];

                Osc_Vars.product_id = data[59];
                // serial_nm reads data[60] to data[63] most significant byte first; bytes 0, 1, 2,
                // 3 give 65536 + 512 + 3 = 66051.
                Osc_Vars.serial_nm = Convert.ToInt32(data[60]) * 65536 * 256;
                Osc_Vars.serial_nm += Convert.ToInt32(data[61]) * 65536;
                Osc_Vars.serial_nm += Convert.ToInt32(data[62]) * 256;
                Osc_Vars.serial_nm += Convert.ToInt32(data[63]);
                Osc_Vars.serial_cs = data[64];

                // A packet count of 0 or above 32 ends the header here, before hasDeviceHeader is
                // set or the packet index is reset; data reports are rejected while that count
                // stays.
                if (Osc_Vars.packet == 0 || Osc_Vars.packet > 32) return;

                if (!this.hasDeviceHeader) CtUsbDiagnostics.Record("First settings header; product=" + Osc_Vars.product_id + "; packets=" + Osc_Vars.packet);
                // Each valid header bumps pcAutoHeaderSequence atomically and reports the current
                // settings to dualFrames before hasDeviceHeader is raised, so data reports are
                // accepted only after the gate has seen a header.
                System.Threading.Interlocked.Increment(ref this.pcAutoHeaderSequence);
                this.dualFrames.ObserveHeader(this.CurrentFrameSettings(), this.MeasurementNow);
                this.hasDeviceHeader = true;

                // && binds tighter than ||, so the warning appears when HW_num is 0, or product
                // 221 has mcu_version below 14, or product 220 has mcu_version below 10.
                if ((Osc_Vars.HW_num == 0) || (Osc_Vars.mcu_version < 14) && (Osc_Vars.product_id == 221) || (Osc_Vars.mcu_version < 10) && (Osc_Vars.product_id == 220))
                {
                    MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
                    if (System.Windows.Forms.MessageBox.Show("Device firmware version is old.\nPlease update it!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                    {
                        Device.Disconnect();
                        ThreadSafe(delegate { Close(); });
                    }
                }

                // For product 221, a zero out_resistor is treated as a missing calibration, and OK
                // disconnects the device and closes the form.
                if ((Osc_Vars.out_resistor == 0) && (Osc_Vars.product_id == 221))
                {
                    MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
                    if (System.Windows.Forms.MessageBox.Show("Your device is uncalibrated or incorrectly calibrated.\nPlease calibrate it!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                    {
                        Device.Disconnect();
                        ThreadSafe(delegate { Close(); });
                    }
                }

                // A header restarts packet counting, so a partly received frame is discarded and
                // the next data report fills from index 0.
                Osc_Vars.Raw_Data_Index = 0;


            }
            else
            {
                // Data reports are ignored until a valid header has been seen, and while HW_num is
                // 0 or the packet count is out of range.
                if (!this.hasDeviceHeader || Osc_Vars.HW_num == 0 || Osc_Vars.packet == 0 || Osc_Vars.packet > 32) return;
                // The first packet of a frame records dualFrames' epoch at that moment; Complete
                // later reports the whole frame under that epoch.
                if (Osc_Vars.Raw_Data_Index == 0) this.assemblingEpoch = this.dualFrames.Epoch;
                // This guards the array offset: an index at or past packet is reset to 0 and the
                // report is dropped.
                if (Osc_Vars.Raw_Data_Index >= Osc_Vars.packet) { Osc_Vars.Raw_Data_Index = 0; return; }


                // dcount takes 1, 5, ..., 61, sixteen steps, and dcount/4 gives 0 to 15; each step
                // reads two low-byte-first 16-bit values, the first for channel 2 and the second
                // for channel 1. At packet index 3 and dcount 9, both land at index 2 + 48 = 50.
                for (dcount = 1; dcount < 65; dcount += 4)
                {
                    if (Osc_Vars.Dual_Channel == 0)
                    {
                        sample = data[dcount + 1];
                        sample *= 256;
                        sample += data[dcount];
                        Osc_Vars.CH2_Val[dcount / 4 + Osc_Vars.Raw_Data_Index * 16] = sample;

                        sample = data[dcount + 3];
                        sample *= 256;
                        sample += data[dcount + 2];
                        Osc_Vars.CH1_Val[dcount / 4 + Osc_Vars.Raw_Data_Index * 16] = sample;
                    }
                    else if (!checkBoxDB.Checked && !PcAutoOwnsOpcReference)
                    {
                        // In dual mode the samples go to CH21 and CH22 only while the DB box is
                        // off and PC Auto does not own the OPC reference; otherwise the packet is
                        // counted without storing its samples.
                        sample = data[dcount + 1];
                        sample *= 256;
                        sample += data[dcount];
                        Osc_Vars.CH22_Val[dcount / 4 + Osc_Vars.Raw_Data_Index * 16] = sample;

                        sample = data[dcount + 3];
                        sample *= 256;
                        sample += data[dcount + 2];
                        Osc_Vars.CH21_Val[dcount / 4 + Osc_Vars.Raw_Data_Index * 16] = sample;
                    }

                }
                Osc_Vars.Raw_Data_Index++;

                // Completing a frame lowers BlockTransmit, resets the index for the next frame,
                // counts the frame in fps and reports it to dualFrames under the epoch recorded at
                // its first packet.
                if (Osc_Vars.Raw_Data_Index >= Osc_Vars.packet)
                {
                    Osc_Vars.BlockTransmit = false;
                    Osc_Vars.Raw_Data_Index = 0;
                    Osc_Vars.fps++;
                    if (!this.hasLiveFrame) CtUsbDiagnostics.Record("First complete curve; channel=" + Osc_Vars.Dual_Channel);
                    this.hasLiveFrame = true;
                    this.dualFrames.Complete(Osc_Vars.Dual_Channel, this.assemblingEpoch, this.MeasurementNow);
                    try
                    {
                    // The delegate runs on the UI thread through Invoke, so this receive call
                    // waits for capture, tolerance, comparison, drawing and PC Auto work to
                    // finish. RefreshComparisonFeedback runs once before and once after the pair
                    // is taken and the chart is drawn.
                    if (method == null) method = delegate()
                    {
                        CaptureDatabaseCurveFrame();
                        ApplyRememberedTolerance();
                        this.RefreshComparisonFeedback();
                        this.compareLivePair = this.dualFrames.TryTakePair(this.MeasurementNow);
                        DrawChart();
                        this.RefreshComparisonFeedback();
                        this.ProcessPcAutoFrame();
                        if (this.PcAutoOwnsComparison) this.RefreshAutoComparisonFeedback();
                    };
                        ThreadSafe(method);
                        // StartTransmit is raised only after the UI work returns; an exception
                        // thrown by that work skips it and is logged here instead of reaching the
                        // USB receive code.
                        Osc_Vars.StartTransmit = true;
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine("CT measurement frame: " + e.Message);
                        CtUsbDiagnostics.Record("Frame processing error: " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
            
        }

        /// <summary>
        /// These flags are volatile, so a write on one thread, such as closing on the UI thread, is
        /// seen by reads on another without cached values.
        /// </summary>
        private volatile bool measurementClosing, hasDeviceHeader, hasLiveFrame, UsbConnectOngoing;
        /// <summary>
        /// assemblingEpoch holds the epoch taken at a frame's first packet until that frame
        /// completes.
        /// </summary>
        private int assemblingEpoch, pcAutoHeaderSequence, updateConnectionGeneration;
        private bool compareLivePair, displayedConnection, dualWasReady;

        private bool IsDesignEnvironment
        {
            // This is true only while the designer hosts the form, and it is used to skip device,
            // registry and file work there.
            get { return System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime; }
        }

        /// <summary>
        /// Connects while UsbConnectOngoing is raised, so the device-check tick leaves the status
        /// text to UpdateDeviceConnectionDisplay meanwhile.
        /// </summary>
        private bool ConnectDevice()
        {
            // The flag is lowered in finally, so it drops even when Connect throws.
            UsbConnectOngoing = true;
            try { return Device.Connect(); }
            finally { UsbConnectOngoing = false; }
        }

        private void UpdateDeviceConnectionDisplay()
        {
            // connection_ongoing mirrors the flag as 1 or 0; the status text is written only while
            // connecting and is otherwise left as it was.
            Osc_Vars.connection_ongoing = (byte)(UsbConnectOngoing ? 1 : 0);
            if (UsbConnectOngoing) toolStripStatusLabel_Conn_Status.Text = "Connecting...";
        }

        /// <summary>
        /// The user has acknowledged the high-voltage warning.
        /// </summary>
        private void reset_warning()
        {
            // Clearing both fields ends the overvoltage state until a later header sets OV_sense
            // again from data[50].
            Osc_Vars.OV_sense = 0;
            Osc_Vars.OV_sense_flag = 0;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Once this is raised, DeviceDataReceived drops every report and ThreadSafe stops
            // invoking, so no frame work is sent to a closing form.
            measurementClosing = true;
        }

        private void btnClrDebug_Click(object sender, EventArgs e)
        {
            rtbDebugMode.Clear();
        }

        private bool toleranceSyncAttempted;

        /// <summary>
        /// Sets the Compare switch, audio, tolerance and automatic update boxes from the remembered
        /// preferences. The guard keeps these assignments from being saved back as changes.
        /// </summary>
        private void LoadPcPreferences()
        {
            // Load replaces the whole preferences object. The previous guard value is kept and
            // restored, so a call made while the form is already mirroring leaves the guard
            // raised.
            pcPreferences = CtPcPreferences.Load(preferencesPath);
            bool wasRefreshing = pcAutoRefreshingUi;
            pcAutoRefreshingUi = true;
            try
            {
                checkBoxCompare.Checked = pcPreferences.Compare;
                cbAudio.Checked = pcPreferences.Audio;
                checkBoxAutoUpdate.Checked = pcPreferences.AutoUpdate;
                // A remembered tolerance is clamped to the box's range before assignment, since a
                // NumericUpDown throws on a value outside Minimum and Maximum.
                if (pcPreferences.Tolerance.HasValue) numericUpDownTolerans.Value = ClampTolerance(pcPreferences.Tolerance.Value);
            }
            finally { pcAutoRefreshingUi = wasRefreshing; }
        }

        private void Preferences_Changed(object sender, EventArgs e)
        {
            // The form's own mirroring and loading are not the user's changes.
            if (pcAutoRefreshingUi) return;
            // All three switches are copied on every user change, whichever control raised it; the
            // tolerance is stored only when the tolerance box itself raised the event.
            pcPreferences.Compare = checkBoxCompare.Checked;
            pcPreferences.Audio = cbAudio.Checked;
            pcPreferences.AutoUpdate = checkBoxAutoUpdate.Checked;
            if (sender == numericUpDownTolerans) pcPreferences.Tolerance = numericUpDownTolerans.Value;
            // A failed save is logged, and the in-memory preferences keep the new values.
            try { pcPreferences.Save(preferencesPath); }
            catch (Exception ex) { CtUsbDiagnostics.Record("Preferences not saved: " + ex.Message); }
        }

        private decimal ClampTolerance(decimal tolerance)
        {
            // The value is clamped to the box's Minimum and Maximum; with a range of 1 to 20, 25
            // becomes 20 and 0 becomes 1.
            return Math.Max(numericUpDownTolerans.Minimum, Math.Min(numericUpDownTolerans.Maximum, tolerance));
        }

        /// <summary>
        /// Once a session, the remembered tolerance is put back in the box the comparison reads.
        /// </summary>
        private void ApplyRememberedTolerance()
        {
            // This runs in the first completed frame's UI work, after CaptureDatabaseCurveFrame
            // and before any comparison feedback, so the box holds the remembered value before the
            // comparison reads it. The flag then stays set, so later frames skip it.
            if (toleranceSyncAttempted) return;
            toleranceSyncAttempted = true;
            if (pcPreferences.Tolerance.HasValue) numericUpDownTolerans.Value = ClampTolerance(pcPreferences.Tolerance.Value);
        }

        /// <summary>
        /// The device's tolerance is mirrored only while none is remembered, clamped to the box.
        /// </summary>
        private void ReflectDeviceTolerance()
        {
            // Without a remembered tolerance, the device's tolerans byte goes into the box,
            // clamped; once a tolerance is remembered, the device value is ignored.
            if (!pcPreferences.Tolerance.HasValue) numericUpDownTolerans.Value = ClampTolerance(Osc_Vars.tolerans);
        }

        //event called when a USB device is connected
        private void DeviceOnConnected()
        {
            CtUsbDiagnostics.Record("HID connected event");
            ResetReceiveSession();
            RequestConnectionRefresh();
        }

      

        private void ThreadSafe(MethodInvoker method)
        {
            // The method is skipped once closing has begun or the form is disposed. Otherwise
            // Invoke runs it synchronously on the UI thread when the call comes from another
            // thread, or it runs directly.
            if (measurementClosing || this.IsDisposed) return;
            if (this.InvokeRequired) this.Invoke(method); else method();
        }

        /// <summary>
        /// Sends a setting the user changed. Nothing is sent while the form mirrors the device
        /// (pcAutoRefreshingUi), and ComTimeout holds the mirror back for a second (four device-check
        /// ticks) so that it does not overwrite the value while the device's echo is pending.
        /// </summary>
        private void SendSetting(byte command, int value)
        {
            if (pcAutoRefreshingUi) return;
            Osc_Vars.ComTimeout = 4;
            // The value is cast to a single byte, so only its low 8 bits are sent.
            SendDeviceCommand(new UsbHid.USB.Classes.Messaging.CommandMessage(command, new byte[] { (byte)value }));
        }

        private void radioButtonVoltage_CheckedChanged(object sender, EventArgs e)
        {
            // This sends the checked button's position among V1 to V5, from 0 to 4; the event of
            // the button being unchecked sends nothing.
            if (((RadioButton)sender).Checked)
                SendSetting(0xFD, Array.IndexOf(new[] { radioButtonV1, radioButtonV2, radioButtonV3, radioButtonV4, radioButtonV5 }, sender));
        }

        private void radioButtonFrequency_CheckedChanged(object sender, EventArgs e)
        {
            // F1 to F4 follow the same scheme and send 0 to 3.
            if (((RadioButton)sender).Checked)
                SendSetting(0xFC, Array.IndexOf(new[] { radioButtonF1, radioButtonF2, radioButtonF3, radioButtonF4 }, sender));
        }

        /// <summary>
        /// SelRes runs opposite to the buttons: 0 is R2, 1 is R1 and 2 is R0.
        /// </summary>
        private void radioButtonResistor_CheckedChanged(object sender, EventArgs e)
        {
            if (((RadioButton)sender).Checked)
                SendSetting(0xFB, Array.IndexOf(new[] { radioButtonR2, radioButtonR1, radioButtonR0 }, sender));
        }

        /// <summary>
        /// With PC Auto on, Auto restarts and asks for the new probe mode itself.
        /// </summary>
        private void radioButtonProbe_CheckedChanged(object sender, EventArgs e)
        {
            // The guard is checked before RestartAutoForProbeChange, so mirroring never restarts
            // Auto, and when the restart takes the change nothing is sent here. Otherwise single,
            // dual and OPC send 0, 1 and 2.
            if (!((RadioButton)sender).Checked || pcAutoRefreshingUi || RestartAutoForProbeChange()) return;
            SendSetting(0xFF, Array.IndexOf(new[] { rb_single, rb_dual, rb_opc }, sender));
        }

        private void checkBoxScan_CheckedChanged(object sender, EventArgs e)
        {
            // One handler serves checkBoxScan and a second box: checkBoxScan sends 0xFE and any
            // other sender sends 0xF4, each with 1 for checked and 0 for unchecked.
            SendSetting(sender == checkBoxScan ? (byte)0xFE : (byte)0xF4, ((CheckBox)sender).Checked ? 1 : 0);
        }

        /// <summary>
        /// The device takes the enabled ranges inverted: a set bit is a range left out of the scan.
        /// </summary>
        private void checkBoxEnable_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox[] voltages = { checkBoxEN1, checkBoxEN2, checkBoxEN3, checkBoxEN4, checkBoxEN5 };
            // The group is chosen by whether the sender is one of the voltage boxes; any other
            // sender uses the frequency boxes.
            CheckBox[] boxes = Array.IndexOf(voltages, sender) >= 0 ? voltages : new[] { cbEnF1, cbEnF2, cbEnF3, cbEnF4 };
            int mask = 0;
            // Bit i is set for each unchecked box, so with EN1 and EN3 unchecked and the rest
            // checked the mask is 1 + 4 = 5.
            for (int i = 0; i < boxes.Length; i++) if (!boxes[i].Checked) mask |= 1 << i;
            SendSetting(boxes == voltages ? (byte)0xF9 : (byte)0xF5, mask);
        }


    }
}
