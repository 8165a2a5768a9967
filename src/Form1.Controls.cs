/*
 * Adds run-time controls and per-form state for PC Auto mode, the Compare group and database curve
 * editing, and holds the lookup tables and control fields the form shares. While PC Auto commands
 * are pending, each frame's settings go to ProgressAutoQueue, which sends the queue's next command
 * over USB and tells the caller whether to skip measuring. CaptureDatabaseCurveFrame keeps the
 * latest settled single-probe frame, and DatabaseCurveEditable checks it against the current
 * epoch, product and time to enable Edit Curve, whose click copies that frame into the selected
 * list item's Tag. pdf_report_process appends each verdict to reportEntries and rewrites the whole
 * PDF report from that list.
 */
using System;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using UsbHid;
using UsbHid.USB.Classes.Messaging;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        public UsbHidDevice Device;
        String ayirac;

        private CheckBox checkBoxPcAuto;
        private Label labelPcAuto;
        private Button buttonPcAutoRestart;
        private bool pcAutoRefreshingUi;
        /// <summary>
        /// The settings last passed to ProgressAutoQueue; they are stored on every busy frame that
        /// neither fails nor hits a send error.
        /// </summary>
        private CtAutoSettings pcAutoLastSettings;

        /// <summary>
        /// Must run after InitializeComponent, which creates components and tabPage_Scope_Setting
        /// used here; the group box is a local, so afterwards it is reachable only through its Name
        /// or the tab's Controls, while the checkbox, label and button stay in fields.
        /// </summary>
        private void CreatePcAutoModeControls()
        {
            GroupBox groupBoxPcAuto = new GroupBox();
            groupBoxPcAuto.Name = "groupBoxPcAuto";
            groupBoxPcAuto.Text = "PC Auto";
            // At x 194 the group lines up under the Resistor group, which spans y 6 to 96; its
            // height of 163 ends it at 266, just above the Save Image button at y 270.
            groupBoxPcAuto.Location = new System.Drawing.Point(194, 103);
            groupBoxPcAuto.Size = new System.Drawing.Size(95, 163);
            groupBoxPcAuto.Font = new System.Drawing.Font("Arial Narrow", 9.75F);

            checkBoxPcAuto = new CheckBox();
            checkBoxPcAuto.Name = "checkBoxPcAuto";
            checkBoxPcAuto.Text = "Auto Mode";
            checkBoxPcAuto.Location = new System.Drawing.Point(6, 20);
            checkBoxPcAuto.Size = new System.Drawing.Size(86, 24);
            // The handler is attached before the state refresh at the end, so Checked changes made
            // from then on reach checkBoxPcAuto_CheckedChanged.
            checkBoxPcAuto.CheckedChanged += new EventHandler(checkBoxPcAuto_CheckedChanged);

            labelPcAuto = new Label();
            labelPcAuto.Name = "labelPcAuto";
            labelPcAuto.Location = new System.Drawing.Point(6, 49);
            // The label is 68 high, so from y 49 it ends at 117 and leaves room for wrapped text
            // between the checkbox, which ends at 44, and the Restart button.
            labelPcAuto.Size = new System.Drawing.Size(83, 68);
            labelPcAuto.Text = "Connect CT220S / CT221L";

            buttonPcAutoRestart = new Button();
            buttonPcAutoRestart.Name = "buttonPcAutoRestart";
            buttonPcAutoRestart.Text = "Restart";
            // The button starts 9 pixels under the label's bottom and ends at 152, inside the
            // 163-high group.
            buttonPcAutoRestart.Location = new System.Drawing.Point(6, 126);
            buttonPcAutoRestart.Size = new System.Drawing.Size(83, 26);
            // The handler calls StartPcAutoMode without looking at the checkbox, so every click
            // reaches it whatever Auto Mode shows.
            buttonPcAutoRestart.Click += delegate
            {
                StartPcAutoMode();
            };

            groupBoxPcAuto.Controls.Add(checkBoxPcAuto);
            groupBoxPcAuto.Controls.Add(labelPcAuto);
            groupBoxPcAuto.Controls.Add(buttonPcAutoRestart);
            tabPage_Scope_Setting.Controls.Add(groupBoxPcAuto);
            // Moves the group to the top of the tab's z-order, so it draws above any designer
            // control it overlaps.
            groupBoxPcAuto.BringToFront();

            // Passing components adds the tooltip to the form's container, so the Dispose override
            // releases it together with the form.
            ToolTip pcAutoTip = new ToolTip(components);
            pcAutoTip.SetToolTip(checkBoxPcAuto, "PC-controlled voltage, frequency and resistor selection. Requires Single probe, Scan off and Database Mode off.");
            pcAutoTip.SetToolTip(buttonPcAutoRestart, "Start a new range search from 20 V / 2 kHz / 10 K.");
            // The state is refreshed right away, so the checkbox starts disabled when no device is
            // connected.
            RefreshPcAutoModeState();
        }

        /// <summary>
        /// Returns true when the caller should not measure this frame: after a stop, or while the
        /// queue is still busy after this step. It returns false when the queue was idle on entry
        /// or has just finished, so the frame that completes the queue is measured at once.
        /// </summary>
        private bool ProgressAutoQueue(CtAutoSettings current)
        {
            // While commands are pending, frames are used only to confirm and advance the
            // queue. Measuring during a range change or settling would evaluate a curve taken
            // at the wrong settings.
            if (!pcAutoQueue.Busy) return false;
            // Next gets this frame's settings and MeasurementNow; a null result means nothing is
            // sent this frame, but the settings are still recorded below.
            CtAutoCommand command = pcAutoQueue.Next(current, MeasurementNow);
            // Failed is checked before the returned command is used, so nothing is sent
            // after the queue has given up.
            if (pcAutoQueue.Failed) { StopPcAutoMode("No range confirmation"); return true; }
            if (command != null)
            {
                // ComTimeout is set before each send.
                Osc_Vars.ComTimeout = 1;
                // The command travels as its Code with a one-byte payload holding Value; a false
                // result from SendDeviceCommand stops auto mode and skips measuring.
                if (!SendDeviceCommand(new CommandMessage(command.Code, new byte[] { command.Value })))
                { StopPcAutoMode("USB command failed"); return true; }
            }
            // The settings are recorded even while busy, so the next idle frame compares
            // against the confirmed range and does not reset the search.
            pcAutoLastSettings = current;
            // Busy is read again after Next, because Next may have emptied the queue on this
            // frame.
            return pcAutoQueue.Busy;
        }

        /// <summary>
        /// Each of the 512 entries is one step of a full period, with amplitude ±2047. Index 128 is
        /// the peak and index 256 crosses zero.
        /// </summary>
        private short[] sine_table = new short[512]
        {
            0,  25,  50,  75,  100, 126, 151, 176, 201, 226, 251, 
            275, 300, 325, 350, 375, 399, 424, 449, 473, 497, 522, 
            546, 570, 594, 618, 642, 666, 690, 713, 737, 760, 783, 
            807, 830, 852, 875, 898, 920, 943, 965, 987, 1009,1031,
            1052,1074,1095,1116,1137,1158, 1179,1199,1219,1239,1259,
            1279,1299,1318,1337,1356,1375, 1393, 1411, 1430, 1447, 
            1465, 1483, 1500, 1517, 1533, 1550, 1566, 1582, 1598, 
            1614, 1629, 1644, 1659, 1674, 1688, 1702, 1716, 1729, 
            1743, 1756, 1769, 1781, 1793, 1805, 1817, 1828, 1840, 
            1850, 1861, 1871, 1881, 1891, 1901, 1910, 1919, 1927, 
            1936, 1944, 1951, 1959, 1966, 1973, 1979, 1986, 1992, 
            1997, 2003, 2008, 2012, 2017, 2021, 2025, 2028, 2032, 
            2035, 2037, 2039, 2041, 2043, 2045, 2046, 2046, 2047,
            2047, 2047, 2046, 2046, 2045, 2043, 2041, 2039, 2037, 
            2035, 2032, 2028, 2025, 2021, 2017, 2012, 2008, 2003, 
            1997, 1992, 1986, 1979, 1973, 1966, 1959, 1951, 1944, 
            1936, 1927, 1919, 1910, 1901, 1891, 1881, 1871, 1861, 
            1850, 1840, 1828, 1817, 1805, 1793, 1781, 1769, 1756, 1743,
            1729, 1716, 1702, 1688, 1674, 1659, 1644, 1629, 1614, 1598, 
            1582, 1566, 1550, 1533, 1517, 1500, 1483, 1465, 1447, 1430,
            1411, 1393, 1375, 1356, 1337, 1318, 1299, 1279, 1259, 1239,
            1219, 1199, 1179, 1158, 1137, 1116, 1095, 1074, 1052, 1031, 
            1009, 987, 965, 943, 920, 898, 875, 852, 830, 807, 783, 760,
            737, 713, 690, 666, 642, 618, 594, 570, 546, 522, 497, 473,
            449, 424, 399, 375, 350, 325, 300, 275, 251, 226, 201, 176, 
            151, 126, 100, 75,  50,  25,  0,   -25, -50, -75, -100, -126,
            -151, -176, -201, -226, -251, -275, -300, -325, -350, -375,
            -399, -424, -449, -473, -497, -522, -546, -570, -594, -618,
            -642, -666, -690, -713, -737, -760, -783, -807, -830, -852, 
            -875, -898, -920, -943, -965, -987, -1009,-1031,-1052,-1074, 
            -1095,-1116,-1137,-1158,-1179,-1199,-1219,-1239,-1259,-1279, 
            -1299,-1318,-1337,-1356,-1375,-1393,-1411,-1430,-1447,-1465,
            -1483,-1500,-1517,-1533,-1550,-1566,-1582,-1598,-1614,-1629, 
            -1644,-1659,-1674,-1688,-1702,-1716,-1729,-1743,-1756,-1769, 
            -1781,-1793,-1805,-1817,-1828,-1840,-1850,-1861,-1871,-1881,
            -1891,-1901,-1910,-1919,-1927,-1936,-1944,-1951,-1959,-1966, 
            -1973,-1979,-1986,-1992,-1997,-2003,-2008,-2012,-2017,-2021, 
            -2025,-2028,-2032,-2035,-2037,-2039,-2041,-2043,-2045,-2046, 
            -2046,-2047,-2047,-2047,-2046,-2046,-2045,-2043,-2041,-2039, 
            -2037,-2035,-2032,-2028,-2025,-2021,-2017,-2012,-2008,-2003, 
            -1997,-1992,-1986,-1979,-1973,-1966,-1959,-1951,-1944,-1936, 
            -1927,-1919,-1910,-1901,-1891,-1881,-1871,-1861,-1850,-1840, 
            -1828,-1817,-1805,-1793,-1781,-1769,-1756,-1743,-1729,-1716, 
            -1702,-1688,-1674,-1659,-1644,-1629,-1614,-1598,-1582,-1566, 
            -1550,-1533,-1517,-1500,-1483,-1465,-1447,-1430,-1411,-1393,
             -1375,-1356,-1337,-1318,-1299,-1279,-1259,-1239,-1219,-1199, 
             -1179,-1158,-1137,-1116,-1095,-1074,-1052,-1031,-1009, -987, 
             -965, -943, -920, -898, -875, -852, -830, -807, -783, -760,
             -737, -713, -690, -666, -642, -618, -594, -570, -546, -522, 
             -497, -473, -449, -424, -399, -375, -350, -325, -300, -275, 
             -251, -226, -201, -176, -151, -126, -100,  -75,  -50,  -25
        };
        /// <summary>
        /// This is the sine table shifted a quarter period, 128 entries: it starts at the peak and
        /// reaches zero at index 128.
        /// </summary>
        private short[] cos_table = new short[512]
        {
            2047, 2047, 2046, 2046, 2045, 2043, 2041, 2039, 2037, 2035, 
            2032, 2028, 2025, 2021, 2017, 2012, 2008, 2003, 1997, 1992, 
            1986, 1979, 1973, 1966, 1959, 1951, 1944, 1936, 1927, 1919, 
            1910, 1901, 1891, 1881, 1871, 1861, 1850, 1840, 1828, 1817, 
            1805, 1793, 1781, 1769, 1756, 1743, 1729, 1716, 1702, 1688, 
            1674, 1659, 1644, 1629, 1614, 1598, 1582, 1566, 1550, 1533, 
            1517, 1500, 1483, 1465, 1447, 1430, 1411, 1393, 1375, 1356, 
            1337, 1318, 1299, 1279, 1259, 1239, 1219, 1199, 1179, 1158, 
            1137, 1116, 1095, 1074, 1052, 1031, 1009, 987,  965,  943, 
             920,  898,  875,  852,  830,  807,  783,  760,  737,  713, 
             690,  666,  642,  618,  594,  570,  546,  522,  497,  473, 
             449,  424,  399,  375,  350,  325,  300,  275,  251,  226, 
             201,  176,  151,  126,  100,  75,   50,   25,    0,  -25,  -50, 
              -75, -100, -126, -151, -176, -201, -226, -251, -275, -300, 
             -325, -350, -375, -399, -424, -449, -473, -497, -522, -546, 
             -570, -594, -618, -642, -666, -690, -713, -737, -760, -783, 
             -807, -830, -852, -875, -898, -920, -943, -965, -987, -1009, 
             -1031,-1052,-1074,-1095,-1116,-1137,-1158,-1179,-1199,-1219, 
             -1239,-1259,-1279,-1299,-1318,-1337,-1356,-1375,-1393,-1411, 
             -1430,-1447,-1465,-1483,-1500,-1517,-1533,-1550,-1566,-1582, 
             -1598,-1614,-1629,-1644,-1659,-1674,-1688,-1702,-1716,-1729, 
             -1743,-1756,-1769,-1781,-1793,-1805,-1817,-1828,-1840,-1850, 
             -1861,-1871,-1881,-1891,-1901,-1910,-1919,-1927,-1936,-1944, 
             -1951,-1959,-1966,-1973,-1979,-1986,-1992,-1997,-2003,-2008, 
             -2012,-2017,-2021,-2025,-2028,-2032,-2035,-2037,-2039,-2041, 
             -2043,-2045,-2046,-2046,-2047,-2047,-2047,-2046,-2046,-2045, 
             -2043,-2041,-2039,-2037,-2035,-2032,-2028,-2025,-2021,-2017, 
             -2012,-2008,-2003,-1997,-1992,-1986,-1979,-1973,-1966,-1959, 
             -1951,-1944,-1936,-1927,-1919,-1910,-1901,-1891,-1881,-1871, 
             -1861,-1850,-1840,-1828,-1817,-1805,-1793,-1781,-1769,-1756, 
             -1743,-1729,-1716,-1702,-1688,-1674,-1659,-1644,-1629,-1614, 
             -1598,-1582,-1566,-1550,-1533,-1517,-1500,-1483,-1465,-1447, 
             -1430,-1411,-1393,-1375,-1356,-1337,-1318,-1299,-1279,-1259, 
             -1239,-1219,-1199,-1179,-1158,-1137,-1116,-1095,-1074,-1052, 
             -1031, -1009,-987, -965, -943, -920, -898, -875, -852, -830, 
             -807, -783, -760, -737, -713, -690, -666, -642, -618, -594, 
             -570, -546, -522, -497, -473, -449, -424, -399, -375, -350, 
             -325, -300, -275, -251, -226, -201, -176, -151, -126, -100, 
              -75,  -50,  -25,   0,    25,   50,   75,  100,  126,  151, 
              176,  201,  226,  251,  275,  300,  325,  350,  375,  399, 
              424,  449,  473,  497,  522,  546,  570,  594,  618,  642, 
              666,  690,  713,  737,  760,  783,  807,  830,  852,  875, 
              898,  920,  943,  965,  987,  1009, 1031, 1052, 1074, 1095, 
             1116, 1137, 1158, 1179, 1199, 1219, 1239, 1259, 1279, 1299, 
             1318, 1337, 1356, 1375, 1393, 1411, 1430, 1447, 1465, 1483, 
             1500, 1517, 1533, 1550, 1566, 1582, 1598, 1614, 1629, 1644, 
             1659, 1674, 1688, 1702, 1716, 1729, 1743, 1756, 1769, 1781, 
             1793, 1805, 1817, 1828, 1840, 1850, 1861, 1871, 1881, 1891, 
             1901, 1910, 1919, 1927, 1936, 1944, 1951, 1959, 1966, 1973, 
             1979, 1986, 1992, 1997, 2003, 2008, 2012, 2017, 2021, 2025, 
             2028, 2032, 2035, 2037, 2039, 2041, 2043, 2045, 2046, 2046, 2047
        };
        
        //frequency array for ct220
        private double[] signal_freq_table_220 = new double[] { 10, 100, 500, 2000 };
        /// <summary>
        /// The first four entries match signal_freq_table_220. Index i here lines up with the label
        /// at index i in signal_frequency_table.
        /// </summary>
        private double[] signal_freq_table = new double[] { 10, 100, 500, 2000, 20, 30, 40, 50, 60, 70, 80, 90, 200, 300, 400, 600, 700, 800, 900, 1000 };
        private double[] signal_volt_table = new double[] { 3.125, 6.25, 12.5, 25, 1.25 };
        private double[] resistor_table = new double[] { 10.00, 1.0, 0.0481 };

        /// <summary>
        /// This must stay the same length and order as signal_freq_table, since both are read with
        /// the same index.
        /// </summary>
        private String[] signal_frequency_table = new String[] { "10 Hz", "100 Hz", "500 Hz", "2 kHz", "20 Hz", "30 Hz", "40 Hz", "50 Hz", "60 Hz", "70 Hz", "80 Hz", "90 Hz", "200 Hz", "300 Hz", "400 Hz", "600 Hz", "700 Hz", "800 Hz", "900 Hz", "1 kHz" };
        static byte sesTimeout = 0;
        static short adc1;
        static double sayi3;
        int xCoor, yCoor;
        int selectedIndex;
        int index_current;
        bool privateDrag = false;

        /// <summary>
        /// Control fields; InitializeComponent creates and places the ones the form shows at start,
        /// so code that reads them must run after it.
        /// </summary>
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private System.Windows.Forms.Timer timer_Device_Check;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage_Scope_Setting;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_V;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_F;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_R;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_DM;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_SC;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_SN;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_Conn_Status;
        private System.Windows.Forms.TabPage tabPage_About;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label_device_name;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Timer timer_Numeric;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.RadioButton radioButtonV4;
        private System.Windows.Forms.RadioButton radioButtonV3;
        private System.Windows.Forms.RadioButton radioButtonV2;
        private System.Windows.Forms.RadioButton radioButtonV1;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.RadioButton radioButtonF4;
        private System.Windows.Forms.RadioButton radioButtonF3;
        private System.Windows.Forms.RadioButton radioButtonF2;
        private System.Windows.Forms.RadioButton radioButtonF1;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.RadioButton radioButtonR2;
        private System.Windows.Forms.RadioButton radioButtonR1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioButtonR0;
        private System.Windows.Forms.TabPage tabPage_compare;
        private System.Windows.Forms.GroupBox groupBoxDB;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.Button btnLoad;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.NumericUpDown numericUpDownTolerans;
        private System.Windows.Forms.CheckBox checkBoxDB;
        private System.Windows.Forms.CheckBox checkBoxAT;
        public System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnImg;
        private System.Windows.Forms.NumericUpDown numericUpDownInc;
        private System.Windows.Forms.CheckBox checkBoxInc;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Button btnDWN;
        private System.Windows.Forms.Button btnUP;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.GroupBox groupBox8;
        private System.Windows.Forms.CheckBox checkBoxEN4;
        private System.Windows.Forms.CheckBox checkBoxEN3;
        private System.Windows.Forms.CheckBox checkBoxEN2;
        private System.Windows.Forms.CheckBox checkBoxEN1;
        private System.Windows.Forms.CheckBox checkBoxScan;
        private System.Windows.Forms.GroupBox gBEnF;
        private System.Windows.Forms.CheckBox cbEnF4;
        private System.Windows.Forms.CheckBox cbEnF3;
        private System.Windows.Forms.CheckBox cbEnF2;
        private System.Windows.Forms.CheckBox cbEnF1;
        private System.Windows.Forms.CheckBox cbScanF;
        protected internal System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.CheckBox cbAudio;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelRes;
        private System.Windows.Forms.Label labelCap;
        private System.Windows.Forms.Label labelCap2;
        private System.Windows.Forms.Label labelRes2;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.Label lbl_version;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label29;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.Label label31;
        private System.Windows.Forms.TabPage tabPage_Debug;
        private System.Windows.Forms.CheckBox checkBoxDebug;
        private System.Windows.Forms.ListBox listBox3;
        private System.Windows.Forms.ListBox listBox2;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.ListBox listBox4;
        private System.Windows.Forms.ListBox listBox5;
        private System.Windows.Forms.Label label33;
        private System.Windows.Forms.Label label32;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button btn_convert;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.RadioButton rb_xt;
        private System.Windows.Forms.RadioButton rb_xy;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.RadioButton radioButtonV5;
        private System.Windows.Forms.CheckBox checkBoxEN5;
        private System.Windows.Forms.Label labelPh;
        private System.Windows.Forms.Label labelPh2;
        private System.Windows.Forms.Button btn_report;
        private System.Windows.Forms.Label labelID;
        private System.Windows.Forms.Button btnR;
        private System.Windows.Forms.Button btnF;
        private System.Windows.Forms.Label labelHar;
        private System.Windows.Forms.PictureBox pBLogo;
        private System.Windows.Forms.ListView listView2;
        protected System.Windows.Forms.ColumnHeader columnHeader4;
        internal System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.Button btn_update;
        private System.Windows.Forms.RichTextBox richTextBox2;
        private System.Windows.Forms.Label label_DV;
        private System.Windows.Forms.Label label_PC;
        private System.Windows.Forms.Button btn_dw_pc;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btn_dw_fr;
        private System.Windows.Forms.Label label38;
        private System.Windows.Forms.Button btn_visit;
        private System.Windows.Forms.GroupBox gb_update;
        private System.Windows.Forms.RadioButton rb_opc;
        private System.Windows.Forms.RadioButton rb_dual;
        private System.Windows.Forms.RadioButton rb_single;

        /// <summary>
        /// Null until LayoutDatabasePanel creates it, which is why UpdateDatabaseCurveEditButton
        /// returns early on null.
        /// </summary>
        private Button buttonDatabaseCurveEdit;
        /// <summary>
        /// Replaced by a new object on every capture rather than changed in place; readers copy the
        /// reference into a local first, so their checks and their use see the same frame.
        /// </summary>
        private DatabaseCurveFrame databaseCurveFrame;
        /// <summary>
        /// Each row holds five strings: test label, verdict, impedance difference text, probe 1's
        /// values and time. pdf_report_process adds rows and every save redraws all of them.
        /// </summary>
        private readonly System.Collections.Generic.List<string[]> reportEntries = new System.Collections.Generic.List<string[]>();
        /// <summary>
        /// Fixed file in the user's Documents folder; each successful save overwrites it with the
        /// full list.
        /// </summary>
        private string reportPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Database Test Report.pdf");

        /// <summary>
        /// Basic Mode groups Compare, tolerance and audio controls below PC Auto. The Compare tab
        /// keeps the database controls and the Edit Curve button.
        /// </summary>
        private void LayoutDatabasePanel()
        {
            // A new Compare group is built for the Scope Setting tab, while groupBoxDB stays on
            // the Compare tab.
            GroupBox groupBoxCompare = new GroupBox();
            groupBoxCompare.Name = "groupBoxCompare";
            groupBoxCompare.Text = "Compare";
            // y 338 puts the group 6 pixels under the Convert button, which starts at 304 and is
            // 28 high, ending at 332.
            groupBoxCompare.Location = new System.Drawing.Point(194, 338);
            groupBoxCompare.Size = new System.Drawing.Size(95, 125);
            groupBoxCompare.Font = new System.Drawing.Font("Arial Narrow", 9.75F);
            // These controls sit in groupBoxDB after InitializeComponent; adding them to the new
            // group moves them out, since a control has one parent, and the locations set here are
            // relative to the new group. The tolerance box moves from beside its label to below it
            // to fit the 95-pixel width.
            checkBoxCompare.Location = new System.Drawing.Point(6, 20);
            label10.Location = new System.Drawing.Point(6, 45);
            numericUpDownTolerans.Location = new System.Drawing.Point(6, 65);
            cbAudio.Location = new System.Drawing.Point(6, 95);
            groupBoxCompare.Controls.AddRange(new Control[] { checkBoxCompare, label10, numericUpDownTolerans, cbAudio });
            tabPage_Scope_Setting.Controls.Add(groupBoxCompare);

            // With the compare controls moved out, this group keeps only database controls, so its
            // title changes from Compare.
            groupBoxDB.Text = "Database";
            checkBoxDB.Location = new System.Drawing.Point(8, 20);
            checkBoxAT.Location = new System.Drawing.Point(8, 45);
            // The list moves up from 150 to 75 and grows from 250 to 325 high, so its bottom stays
            // at 400 inside the 410-high group.
            listView2.Location = new System.Drawing.Point(6, 75);
            listView2.Height = 325;
            buttonDatabaseCurveEdit = new Button();
            buttonDatabaseCurveEdit.Name = "buttonDatabaseCurveEdit";
            buttonDatabaseCurveEdit.Text = "Edit Curve";
            // x 156 puts the button on the right of the group, level with Database Mode at y 20;
            // with its 130 width it ends at 286, inside the 292-wide group.
            buttonDatabaseCurveEdit.Location = new System.Drawing.Point(156, 20);
            buttonDatabaseCurveEdit.Size = new System.Drawing.Size(130, 26);
            buttonDatabaseCurveEdit.Click += new EventHandler(buttonDatabaseCurveEdit_Click);
            groupBoxDB.Controls.Add(buttonDatabaseCurveEdit);
            // Only selection changes are hooked here; a frame ageing past 1.5 s, a new epoch or a
            // disconnect raises no event in this method, so the button can stay enabled until
            // UpdateDatabaseCurveEditButton is called again.
            listView2.SelectedIndexChanged += delegate { UpdateDatabaseCurveEditButton(); };
            // Sets the starting state: while no frame has been captured, databaseCurveFrame is
            // null and the button is disabled.
            UpdateDatabaseCurveEditButton();
        }

        /// <summary>
        /// Keeps the last settled single-probe curve for Edit Curve, with the settings, epoch,
        /// product and time it was taken at.
        /// </summary>
        private void CaptureDatabaseCurveFrame()
        {
            CtFrameSettings settings = CurrentFrameSettings();
            // Only a single-probe frame (Probe 0, Dual_Channel 0) whose channel 0 is ready at
            // MeasurementNow is kept; any other frame returns early and leaves the previous
            // capture in place.
            if (settings.Probe != 0 || Osc_Vars.Dual_Channel != 0 || !dualFrames.IsChannelReady(0, MeasurementNow)) return;
            // Epoch, Product and Time are what DatabaseCurveEditable later compares, to reject a
            // frame taken before a settings change, on another product, or more than 1.5 s
            // earlier.
            DatabaseCurveFrame frame = new DatabaseCurveFrame { Settings = settings, Epoch = dualFrames.Epoch, Product = Osc_Vars.product_id, Time = MeasurementNow };
            // The samples are copied, CH1_Val into Voltage and CH2_Val into Current, so later
            // frames writing those buffers do not change the kept curve.
            Array.Copy(Osc_Vars.CH1_Val, frame.Voltage, 512);
            Array.Copy(Osc_Vars.CH2_Val, frame.Current, 512);
            // The field is set only after both copies finish, so a reader never sees a half-filled
            // frame.
            databaseCurveFrame = frame;
        }

        /// <summary>
        /// Edit Curve needs a connected device, Database Mode, one selected point and a fresh frame:
        /// one taken since the last settings change, from this product, at most 1.5 s ago.
        /// </summary>
        private bool DatabaseCurveEditable()
        {
            DatabaseCurveFrame frame = databaseCurveFrame;
            // The && chain stops at frame != null, so the later checks never read a null frame.
            // Example: a frame taken at 10.0 s with the current epoch and product is editable
            // until 11.5 s, while one from an older epoch fails even 0.1 s after it was taken.
            return IsUsbConnected && checkBoxDB.Checked && listView2.SelectedItems.Count == 1 && frame != null &&
                frame.Epoch == dualFrames.Epoch && frame.Product == Osc_Vars.product_id &&
                (MeasurementNow - frame.Time).TotalMilliseconds <= 1500;
        }

        private void UpdateDatabaseCurveEditButton()
        {
            // Called before LayoutDatabasePanel has created the button.
            if (buttonDatabaseCurveEdit == null) return;
            buttonDatabaseCurveEdit.Enabled = DatabaseCurveEditable();
        }

        /// <summary>
        /// Writes the captured frame into the selected point only: the voltage, frequency and
        /// resistor ids, then the 512 voltage and the 512 current samples.
        /// </summary>
        private void buttonDatabaseCurveEdit_Click(object sender, EventArgs e)
        {
            // The conditions are checked again at click time, since the button's Enabled state is
            // refreshed only on selection changes.
            if (!DatabaseCurveEditable()) return;
            DatabaseCurveFrame frame = databaseCurveFrame;
            // Data is one comma-separated line: three setting values, then the voltage samples,
            // then the current samples; with 512 of each that is 1027 fields.
            DatabaseCurveEditPlan plan = new DatabaseCurveEditPlan { Item = listView2.SelectedItems[0], Name = listView2.SelectedItems[0].Text,
                Data = frame.Settings.Voltage + "," + frame.Settings.Frequency + "," + frame.Settings.Resistor + "," +
                    string.Join(",", frame.Voltage) + "," + string.Join(",", frame.Current) };
            // Only the selected item's Tag receives the new line; its text and the other items are
            // left unchanged.
            plan.Item.Tag = plan.Data;
        }

        /// <summary>
        /// Adds entry index (test number, result, impedance difference, probe 1's values, time) to
        /// the report and saves it. A saved PdfDocument cannot be changed, so every entry is drawn
        /// again into a new document; each page takes the entries that fit above its bottom margin.
        /// </summary>
        private void pdf_report_process(int index)
        {
            // The texts are read from the labels at call time, so they must already show the
            // result being reported; the verdict is exactly Passed or Failed, which the drawing
            // below compares to pick its color.
            reportEntries.Add(new string[] { "Test " + (index + 1), Osc_Vars.test_result ? "Passed" : "Failed", labelHar.Text,
                labelRes.Text + "    " + labelCap.Text + "    " + labelPh.Text, DateTime.Now.ToString() });
            // The form's pdf field is replaced by a fresh document on every call, so a report is
            // always rebuilt from reportEntries alone.
            pdf = new PdfDocument();
            XGraphics gfx = null;
            foreach (string[] entry in reportEntries)
            {
                // A new page starts for the first entry or once ofset exceeds the page height
                // minus 60. With a page 842 points high the limit is 782: entries go at 90, 125
                // and so on up to 755, twenty per page, and the next ofset, 790, starts a new
                // page.
                if (gfx == null || ofset > pdfPage.Height.Point - 60)
                {
                    // The previous page's graphics are disposed before the next page is opened, so
                    // one XGraphics is open at a time.
                    if (gfx != null) gfx.Dispose();
                    // pdfPage is a form field reassigned for each new page; the height check above
                    // reads the current one.
                    pdfPage = pdf.AddPage();
                    gfx = XGraphics.FromPdfPage(pdfPage);
                    gfx.DrawString("Database Auto Test Report", font_baslik, XBrushes.Black, 50, 50);
                    // ofset restarts at 90, 40 points below the title drawn at 50.
                    ofset = 90;
                }
                gfx.DrawString(entry[0], font, XBrushes.Black, 50, ofset);
                // Green marks Passed and red everything else, so any verdict text other than
                // Passed is drawn red.
                gfx.DrawString(entry[1], font, entry[1] == "Passed" ? XBrushes.Green : XBrushes.Red, 120, ofset);
                gfx.DrawString(entry[2], font3, XBrushes.Black, 200, ofset);
                gfx.DrawString(entry[3], font2, XBrushes.Black, 50, ofset + 15);
                // The time goes on the first line at x 420, in gray.
                gfx.DrawString(entry[4], font4, XBrushes.Gray, 420, ofset);
                ofset += 35;
            }
            // gfx cannot be null here: the list holds at least the entry added above, so the loop
            // opened a page.
            gfx.Dispose();
            // A report that cannot be written now, such as one open in a viewer that locks it,
            // keeps its entries for the next verdict's save, and the verdict still counts once.
            try { pdf.Save(reportPath); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { CtUsbDiagnostics.Record("Database test report not saved: " + ex.Message); }
        }
    }
}
