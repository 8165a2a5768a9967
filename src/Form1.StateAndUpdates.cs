/*
 * Holds the shared oscilloscope state (PcScopeClass and a few static buffers) and runs the
 * software and firmware update check for products 220 and 221. An automatic check waits for the
 * first live frame, while the button handler checks on demand and then shows release notes.
 * CheckSoftwareUpdatesAsync records the device identity, fetches the feed off the UI thread and
 * drops the result if the device changed meanwhile. It then hands the result to
 * ApplyUpdateSnapshot, which sets the download buttons and status label. CtUsbDiagnostics appends
 * timestamped lines to a log file that rolls over at 1 MiB.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sizes the PcScopeClass arrays when each instance is constructed: with 128, Vmin and Vmax
        /// get 128/32 = 4 entries and each sample buffer gets 128*4+100 = 612 entries, so changing
        /// it later does not resize existing instances.
        /// </summary>
        private static uint length = 128;
        private static double THD_total = 0;
        /// <summary>
        /// Static four-entry array, separate from the per-instance THD array inside PcScopeClass.
        /// </summary>
        private static double[] THD = new double[4]; // THD 1-2-3-4

        public static bool form_flag;

        /// <summary>
        /// One stored curve: 512 voltage and 512 current samples plus its settings, epoch, product
        /// byte and time; the arrays are readonly references, but their contents can be written.
        /// </summary>
        private sealed class DatabaseCurveFrame
        {
            internal readonly short[] Voltage = new short[512];
            internal readonly short[] Current = new short[512];
            internal CtFrameSettings Settings;
            internal int Epoch;
            internal byte Product;
            internal DateTime Time;
        }

        /// <summary>
        /// Pairs a list view row with the data and name strings meant for it.
        /// </summary>
        private sealed class DatabaseCurveEditPlan
        {
            internal ListViewItem Item;
            internal string Data;
            internal string Name;
        }

        /// <summary>
        /// Mutable, public state bag shared by the form's code; no field is synchronized, so each
        /// writer must keep to one thread.
        /// </summary>
        public class PcScopeClass
        {
            // boxes indexes
            public byte Raw_Data_Index;

            public byte Dual_Channel; // board index
            public byte Dual_Mode; // mode index            
            public byte Dual_Mode2; // mode2 index            
            public ushort TestNumber;
            public ushort TestID;
            public byte Scan; // board packet index            
            public byte ScanF; // sample frequency index            

            public byte SelRes;
            // buttons indexes
            public byte Dual_btn_Channel; // board buttons index            
            public byte Scan_btn_Channel; // board buttons2 index            

            public bool CH1_Enable;
            public bool CH2_Enable;

            public byte CH1VoltDiv;
            public byte TimeDiv;
            public byte TimeDiv2;
            public byte CH2VoltDiv;

            public byte ComTimeout;

            public byte product_id;
            public byte packet;
            public byte dataBit;

            public string company_id = "R";
            public int serial_nm;
            public byte serial_cs;

            public byte fps;
            public byte HW_num;
            public byte OV_sense;
            public byte OV_sense_flag;

            /// <summary>
            /// Four entries at the default length, one per region.
            /// </summary>
            public short[] Vmin = new short[length / 32]; // four regions
            public short[] Vmax = new short[length / 32];
            /// <summary>
            /// Each channel buffer is 612 shorts at the default length, 100 more than four times
            /// length.
            /// </summary>
            public short[] CH1_Val = new short[length * 4 + 100];
            public short[] CH2_Val = new short[length * 4 + 100];
            public short[] CH21_Val = new short[length * 4 + 100];
            public short[] CH22_Val = new short[length * 4 + 100];

            public double out_resistor;


            public double[] Vrms = new double[2];

            //Two SLT
            public double[] Irms = new double[2];
            public double[] End = new double[2];
            public double[] Cap = new double[2];
            public double[] Res = new double[2];
            public double[] THD = new double[4]; // THD 1-2-3-4

            public double[] HormonicsV1 = new double[32];
            public double[] HormonicsI1 = new double[32];
            public double[] HormonicsV2 = new double[32];
            public double[] HormonicsI2 = new double[32];

            public double[] Phase = new double[2];
            public double[] compare_result = new double[5];
            public byte[] sesFlag = new byte[2];
            public byte[] compare_result_count = new byte[2];

            public byte tolerans;
            public byte[] ch_status = new byte[2];
            public byte DataReceiveTimeOut;
            // experimental - freeze
            public byte SelectedChannel;
            public bool UpdateBoxes;
            public bool StartTransmit;

            public byte test1;

            public short[] adc_ofset1 = new short[4];

            public byte[] freq_id = new byte[4];
            public byte Delay_10ms_Timer;
            public bool Delay_10ms_Flag;
            public bool Chart_Mouse_Down;
            public bool PC_Changed;
            // connection flags
            public bool DataInterrupted;
            public byte DataIntTimer;
            public bool BlockTransmit;
            public bool BlockReceive;

            public byte connection;
            public byte connection_ongoing;

            public bool SendCommandFlag; // for 'clk' between microcontroller and pc            

            // stabilize time axis
            public int timer_up;

            // micro version
            public byte mcu_version;
            public byte next_point_flag;
            public byte name_flag;

            public int chart_w;
            public int chart_h;

            public int cursor_x;
            public int cursor_y;
            public byte timer_cursor;
            public byte cursor_flag;

            public int database_test_count;
            public int database_failed_count;
            public int database_passed_count;

            public bool test_result;
            public bool report_flag;
            public bool update_flag;
            public bool update_available_flag;

            public byte opc_flag;
            public byte opc_meas;
        }

        /// <summary>
        /// Plain holder of location fields; each property reads and writes its own backing field
        /// with no checks.
        /// </summary>
        public class LocationDetails_IpStack
        {
            private string _query;
            private string _countryCode;
            private string _country;
            private string _city;
            private string _region_name;
            private string _timezone;
            private string _zip;
            private double _lat;
            private double _lon;

            public string query { get => _query; set => _query = value; }
            public string countryCode { get => _countryCode; set => _countryCode = value; }
            public string country { get => _country; set => _country = value; }
            public string city { get => _city; set => _city = value; }
            public string region_name { get => _region_name; set => _region_name = value; }
            public string timezone { get => _timezone; set => _timezone = value; }
            public string zip { get => _zip; set => _zip = value; }
            public double lat { get => _lat; set => _lat = value; }
            public double lon { get => _lon; set => _lon = value; }
        }

        private delegate void SetTextCallback(string text);

        /// <summary>
        /// Automatic entry point; any exception from the check is logged here, since an async void
        /// method has no caller to receive it.
        /// </summary>
        public async void Software_Update_Check(object sender)
        {
            try { await CheckSoftwareUpdatesAsync(true).ConfigureAwait(true); }
            catch (Exception ex) { CtUsbDiagnostics.Record("Automatic update check failed: " + ex.GetType().Name + " " + ex.Message); }
        }
        /// <summary>
        /// Manual handler; release notes open after the check returns, also when the check left
        /// early at its guard.
        /// </summary>
        private async void Software_Update_Check(object sender, EventArgs e)
        {
            try
            {
                await CheckSoftwareUpdatesAsync(false).ConfigureAwait(true);
                if (!IsDisposed && !measurementClosing) ShowUpdateReleaseNotes();
            }
            catch (Exception ex) { CtUsbDiagnostics.Record("Manual update check failed: " + ex.GetType().Name + " " + ex.Message); }
        }

        private async Task CheckSoftwareUpdatesAsync(bool automatic)
        {
            // Leaves without touching the UI when a check is already running, the form is closing,
            // no device is connected or identified, or the product id is neither 220 nor 221.
            if (updateChecking || measurementClosing || !IsUsbConnected ||
                !hasDeviceHeader || (Osc_Vars.product_id != 220 && Osc_Vars.product_id != 221)) return;

            updateChecking = true;
            // These copies are compared after the await to tell whether the same device is still
            // attached.
            int generation = updateConnectionGeneration, serial = Osc_Vars.serial_nm;
            byte product = Osc_Vars.product_id, micro = Osc_Vars.mcu_version;
            // The firmware version is built as 1.x from the device's mcu_version byte, e.g. byte 7
            // gives 1.7.
            Version pcVersion = Ct22xUpdates.ParseVersion(label19.Text), microVersion = new Version(1, micro);
            string serialText = toolStripStatusLabel_SN.Text, pcText = label19.Text, firmwareText = lbl_version.Text;
            btn_update.Enabled = false;
            gb_update.Visible = true;
            label38.Visible = true;
            label38.ForeColor = SystemColors.ControlText;
            label38.Text = "Checking updates...";
            btn_dw_fr.Visible = btn_dw_pc.Visible = btn_visit.Visible = false;
            Osc_Vars.update_available_flag = false;
            // The OR adds TLS 1.2 while keeping any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Ct22xUpdateSnapshot snapshot = null;
            // The report starts only for a known serial, runs beside the fetch and is not awaited;
            // the model text depends on the product id.
            if (serial > 0) updateNotificationTask = Task.Run(() => NotifyExistingUpdateCheck(serialText,
                product == 220 ? " - CT220S" : " - CT221L", pcText, firmwareText, automatic));
            try
            {
                Func<Ct22xUpdateSnapshot> fetch = () => Ct22xUpdates.Fetch(product, updateTextReader);
                // The fetch runs on a worker thread; ConfigureAwait(true) resumes on the UI thread
                // so the controls below may be touched.
                snapshot = await Task.Run(fetch).ConfigureAwait(true);
                // A result for a closed form, a new connection or a different product, serial or
                // firmware is dropped without being shown.
                if (IsDisposed || measurementClosing || !IsUsbConnected ||
                    generation != updateConnectionGeneration || product != Osc_Vars.product_id ||
                    serial != Osc_Vars.serial_nm || micro != Osc_Vars.mcu_version) return;
                ApplyUpdateSnapshot(snapshot, pcVersion, microVersion);
                // update_flag is set only once a snapshot has been applied.
                Osc_Vars.update_flag = true;
            }
            finally
            {
                // Runs on the early return and on a failed fetch alike, so later checks are never
                // blocked; the exception still reaches the caller, which logs it.
                updateChecking = false;
                if (!IsDisposed && !measurementClosing) btn_update.Enabled = true;
            }
        }

        /// <summary>
        /// True only while a check is running.
        /// </summary>
        private bool updateChecking;
        /// <summary>
        /// Keeps a single release-notes window for reuse.
        /// </summary>
        private Ct22xReleaseNotesForm updateNotesWindow;
        /// <summary>
        /// Each check with a serial replaces this with its new report task.
        /// </summary>
        private Task updateNotificationTask;

        /// <summary>
        /// The check reports the serial and firmware as the window shows them, and DrawChart
        /// writes those, so it waits for the session's first curve.
        /// </summary>
        private async void StartAutomaticUpdateCheck()
        {
            while (!hasLiveFrame && IsUsbConnected && !measurementClosing) await Task.Delay(50);
            // Passing only the sender selects the automatic overload; if the loop ended on
            // disconnect or close, the check's own guard returns at once.
            if (checkBoxAutoUpdate.Checked) Software_Update_Check(this);
        }

        /// <summary>
        /// Reports the check to the vendor's server. It runs off the UI thread, and a report that
        /// fails is only logged.
        /// </summary>
        private void NotifyExistingUpdateCheck(string serial, string model, string pc, string firmware, bool automatic)
        {
            // Strips "SN:" from the serial and leading spaces and dashes from the model, so " - X"
            // becomes "X"; both version texts are parsed and reformatted.
            string url = Ct22xUpdates.VendorSite + "update/report?serial=" + Uri.EscapeDataString(serial.Replace("SN:", "").Trim()) +
                "&model=" + Uri.EscapeDataString(model.TrimStart(' ', '-')) + "&pc=" + Ct22xUpdates.Format(Ct22xUpdates.ParseVersion(pc)) +
                "&firmware=" + Ct22xUpdates.Format(Ct22xUpdates.ParseVersion(firmware)) + "&automatic=" + (automatic ? "true" : "false");
            // The response is not used; only the request matters.
            try { updateTextReader(url); }
            catch (Exception ex) { CtUsbDiagnostics.Record("Update check report failed: " + ex.Message); }
        }

        /// <summary>
        /// Offers a download for each version newer than the installed one. The website is offered
        /// too, and also when a feed could not be read.
        /// </summary>
        private void ApplyUpdateSnapshot(Ct22xUpdateSnapshot snapshot, Version pc, Version firmware)
        {
            // A PC download needs a parsed installed version; if the label text did not parse, no
            // PC download is offered.
            bool newPc = snapshot.Pc != null && pc != null && snapshot.Pc.Version > pc;
            // Example: firmware byte 5 gives 1.5 installed, so a feed version of 1.6 sets
            // newFirmware.
            bool newFirmware = snapshot.Firmware != null && snapshot.Firmware.Version > firmware;
            // Either feed missing counts as a failed check, even when the other showed a newer
            // version.
            bool failed = snapshot.Pc == null || snapshot.Firmware == null;
            Osc_Vars.update_available_flag = newPc || newFirmware;
            // The device-check tick looks for the flag as soon as the check starts, before this
            // background check ends, so the About tab is shown here.
            if (Osc_Vars.update_available_flag) tabControl1.SelectedIndex = 2;
            // The URLs ride in the button Tags for the click handlers; null when nothing newer
            // exists.
            btn_dw_pc.Tag = newPc ? snapshot.Pc.DownloadUrl : null;
            btn_dw_fr.Tag = newFirmware ? snapshot.Firmware.DownloadUrl : null;
            btn_dw_pc.Visible = newPc;
            btn_dw_fr.Visible = newFirmware;
            btn_visit.Visible = Osc_Vars.update_available_flag || failed;
            gb_update.Visible = true;
            // An available update takes the green text over a failure's red text.
            label38.ForeColor = Osc_Vars.update_available_flag ? Color.Green : failed ? Color.Red : SystemColors.ControlText;
            label38.Text = Osc_Vars.update_available_flag ? "New Update Available" :
                failed ? "Could not check for updates. Please try again later." : "PC software and firmware are up to date.";
        }

        private void ShowUpdateReleaseNotes()
        {
            // An open window is brought to the front and reloaded instead of opened twice.
            if (updateNotesWindow != null && !updateNotesWindow.IsDisposed)
            {
                updateNotesWindow.Activate();
                updateNotesWindow.RefreshReleaseHistory();
                return;
            }
            // The new window gets the product, both installed versions and the same text reader
            // used by the check.
            updateNotesWindow = new Ct22xReleaseNotesForm(Osc_Vars.product_id, Ct22xUpdates.ParseVersion(label19.Text),
                new Version(1, Osc_Vars.mcu_version), updateTextReader);
            updateNotesWindow.Show(this);
        }

        /// <summary>
        /// Tag as string yields null when no URL was stored; the buttons are hidden in that case.
        /// </summary>
        private void btn_dw_pc_Click(object sender, EventArgs e) { OpenUpdateLink(btn_dw_pc.Tag as string); }
        private void btn_dw_fr_Click(object sender, EventArgs e) { OpenUpdateLink(btn_dw_fr.Tag as string); }
        private void btn_visit_Click(object sender, EventArgs e) { OpenUpdateLink(Ct22xUpdates.VendorSite); }

        private void OpenUpdateLink(string url)
        {
            // With shell execute, the URL opens in the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { MessageBox.Show(this, "The link could not be opened. Please try again.", "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
    }

    internal static class CtUsbDiagnostics
    {
        /// <summary>
        /// Serializes writers, since Record is called from the UI thread and from the background
        /// report task.
        /// </summary>
        private static readonly object Sync = new object();
        internal static void Record(string message)
        {
            // Any failure is written to debug output only, so logging never throws to its caller.
            try
            {
                lock (Sync)
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CT22X_USB.log");
                    // Above 1048576 bytes the log is copied over the .previous file and emptied;
                    // the size is checked before appending, so the file can pass the limit by one
                    // entry.
                    if (File.Exists(path) && new FileInfo(path).Length > 1048576L)
                    {
                        File.Copy(path, path + ".previous", true);
                        File.WriteAllText(path, string.Empty);
                    }
                    // Each line starts with a round-trip UTC timestamp.
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception ex) { Debug.WriteLine("CT USB log unavailable: " + ex.Message); }
        }
        internal static void Startup()
        {
            string windows = Environment.OSVersion.VersionString;
            try
            {
                // Reads the Windows name, build and update revision from the registry; a missing
                // key keeps the OSVersion string, and a missing value becomes an empty string.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (key != null) windows = Convert.ToString(key.GetValue("ProductName")) + " build " +
                        Convert.ToString(key.GetValue("CurrentBuildNumber")) + "." + Convert.ToString(key.GetValue("UBR"));
            }
            catch { }
            // Writes one start line with the Windows description and the CLR version.
            Record("START V1.22; " + windows + "; CLR " + Environment.Version);
        }
    }
}
