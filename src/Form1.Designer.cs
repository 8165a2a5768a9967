using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace PC_Scope
{
    partial class Form1
    {
        private CheckBox checkBoxCompare;
        private CheckBox checkBoxAutoUpdate;
        private CheckBox checkBoxDebugMode;
        private CheckBox cbDebugF;
        private RichTextBox rtbDebugMode;
        private Button btnClrDebug;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            chart1 = new Chart();
            panel1 = new Panel();
            tabControl1 = new TabControl();
            tabPage_Scope_Setting = new TabPage();
            tabPage_compare = new TabPage();
            tabPage_About = new TabPage();
            tabPage_Debug = new TabPage();
            groupBox1 = new GroupBox();
            groupBox2 = new GroupBox();
            groupBox3 = new GroupBox();
            groupBox4 = new GroupBox();
            groupBox5 = new GroupBox();
            groupBox8 = new GroupBox();
            gBEnF = new GroupBox();
            groupBoxDB = new GroupBox();
            gb_update = new GroupBox();
            statusStrip = new StatusStrip();
            timer1 = new Timer(components);
            timer_Device_Check = new Timer(components);
            timer_Numeric = new Timer(components);

            // chart1: series 0/1 the XY curves of probe 1 and 2, 8/9 the XT traces, 10 the cursor
            // switch, 11 the cursor's sample points, 12/13 the crosshair lines (legend readout).
            ChartArea area = new ChartArea { Name = "ChartArea1", BackColor = Color.Black };
            area.AxisX.MajorGrid.LineColor = Color.DimGray;
            area.AxisY.MajorGrid.LineColor = Color.DimGray;
            chart1.ChartAreas.Add(area);
            chart1.Legends.Add(new Legend("Legend1"));
            Color[] colors = { Color.Lime, Color.Yellow, Color.Cyan, Color.Magenta, Color.Orange, Color.White, Color.Pink, Color.Gold,
                Color.Lime, Color.Yellow, Color.Transparent, Color.Red, Color.Red, Color.Red };
            string[] names = { "CH1", "CH2", "S2", "S3", "S4", "S5", "S6", "S7", "V", "I", "Cursor", "Sample", "Volt", "Cur." };
            for (int i = 0; i < 14; i++)
                chart1.Series.Add(new Series(names[i])
                {
                    ChartArea = "ChartArea1", Legend = "Legend1", Color = colors[i], BorderWidth = 2,
                    ChartType = i == 11 ? SeriesChartType.Point : SeriesChartType.Line,
                    Enabled = i == 0, IsVisibleInLegend = i == 0 || i == 1 || i >= 12
                });
            chart1.Location = new Point(4, 4);
            chart1.Size = new Size(660, 660);
            chart1.Name = "chart1";
            chart1.MouseMove += new MouseEventHandler(chart1_MouseMove);
            chart1.MouseDown += new MouseEventHandler(chart1_MouseDown);
            panel1.Location = new Point(0, 0);
            panel1.Size = new Size(668, 668);
            panel1.Name = "panel1";

            label4 = new Label { Location = new Point(10, 640), AutoSize = true, BackColor = Color.Black, ForeColor = Color.White };
            label20 = new Label { Location = new Point(250, 640), AutoSize = true, BackColor = Color.Black, ForeColor = Color.White };
            label21 = new Label { Location = new Point(500, 640), AutoSize = true, BackColor = Color.Black, ForeColor = Color.White };
            label17 = new Label { Location = new Point(10, 10), AutoSize = true, BackColor = Color.Black, ForeColor = Color.Lime, Visible = false };
            label22 = new Label { Location = new Point(10, 30), AutoSize = true, BackColor = Color.Black, ForeColor = Color.Yellow, Visible = false };
            chart1.Controls.AddRange(new Control[] { label4, label20, label21, label17, label22 });

            labelHar = new Label { Name = "labelHar", Location = new Point(672, 560), Size = new Size(310, 22), Visible = false };
            labelRes = new Label { Name = "labelRes", Location = new Point(672, 585), Size = new Size(150, 20) };
            labelCap = new Label { Name = "labelCap", Location = new Point(672, 605), Size = new Size(150, 20) };
            labelPh = new Label { Name = "labelPh", Location = new Point(672, 625), Size = new Size(150, 20) };
            labelRes2 = new Label { Name = "labelRes2", Location = new Point(830, 585), Size = new Size(150, 20), Visible = false };
            labelCap2 = new Label { Name = "labelCap2", Location = new Point(830, 605), Size = new Size(150, 20), Visible = false };
            labelPh2 = new Label { Name = "labelPh2", Location = new Point(830, 625), Size = new Size(150, 20), Visible = false };

            // Scope settings: voltage, frequency, resistor, probe mode, display and scan groups.
            radioButtonV1 = Radio("V1", "2.5 V", 20); radioButtonV2 = Radio("V2", "5 V", 40); radioButtonV3 = Radio("V3", "10 V", 60);
            radioButtonV4 = Radio("V4", "20 V", 80); radioButtonV5 = Radio("V5", "1 V", 100);
            Group(groupBox1, "Voltage", 6, 6, 90, 126, radioButtonV1, radioButtonV2, radioButtonV3, radioButtonV4, radioButtonV5);
            radioButtonF1 = Radio("F1", "10 Hz", 20); radioButtonF2 = Radio("F2", "100 Hz", 40); radioButtonF3 = Radio("F3", "500 Hz", 60);
            radioButtonF4 = Radio("F4", "2 kHz", 80);
            Group(groupBox4, "Frequency", 100, 6, 90, 106, radioButtonF1, radioButtonF2, radioButtonF3, radioButtonF4);
            radioButtonR2 = Radio("R2", "10 K", 20); radioButtonR1 = Radio("R1", "1 K", 40); radioButtonR0 = Radio("R0", "48 R", 60);
            Group(groupBox5, "Resistor", 194, 6, 95, 90, radioButtonR2, radioButtonR1, radioButtonR0);
            rb_single = Radio("single", "Single", 20); rb_dual = Radio("dual", "Dual", 40); rb_opc = Radio("opc", "OPC", 60);
            Group(groupBox3, "Probe", 6, 136, 90, 90, rb_single, rb_dual, rb_opc);
            rb_xy = Radio("xy", "XY", 20); rb_xt = Radio("xt", "XT", 40);
            rb_xy.Checked = true;
            Group(groupBox2, "Display", 100, 136, 90, 70, rb_xy, rb_xt);
            checkBoxScan = Check("checkBoxScan", "Scan", 20); checkBoxEN1 = Check("checkBoxEN1", "V1", 40); checkBoxEN2 = Check("checkBoxEN2", "V2", 60);
            checkBoxEN3 = Check("checkBoxEN3", "V3", 80); checkBoxEN4 = Check("checkBoxEN4", "V4", 100); checkBoxEN5 = Check("checkBoxEN5", "V5", 120);
            Group(groupBox8, "Voltage Scan", 6, 270, 90, 146, checkBoxScan, checkBoxEN1, checkBoxEN2, checkBoxEN3, checkBoxEN4, checkBoxEN5);
            cbScanF = Check("cbScanF", "Scan", 20); cbEnF1 = Check("cbEnF1", "F1", 40); cbEnF2 = Check("cbEnF2", "F2", 60);
            cbEnF3 = Check("cbEnF3", "F3", 80); cbEnF4 = Check("cbEnF4", "F4", 100);
            Group(gBEnF, "Frequency Scan", 100, 270, 90, 126, cbScanF, cbEnF1, cbEnF2, cbEnF3, cbEnF4);
            foreach (RadioButton button in new[] { radioButtonV1, radioButtonV2, radioButtonV3, radioButtonV4, radioButtonV5 })
                button.CheckedChanged += new System.EventHandler(radioButtonVoltage_CheckedChanged);
            foreach (RadioButton button in new[] { radioButtonF1, radioButtonF2, radioButtonF3, radioButtonF4 })
                button.CheckedChanged += new System.EventHandler(radioButtonFrequency_CheckedChanged);
            foreach (RadioButton button in new[] { radioButtonR2, radioButtonR1, radioButtonR0 })
                button.CheckedChanged += new System.EventHandler(radioButtonResistor_CheckedChanged);
            foreach (RadioButton button in new[] { rb_single, rb_dual, rb_opc })
                button.CheckedChanged += new System.EventHandler(radioButtonProbe_CheckedChanged);
            checkBoxScan.CheckedChanged += new System.EventHandler(checkBoxScan_CheckedChanged);
            cbScanF.CheckedChanged += new System.EventHandler(checkBoxScan_CheckedChanged);
            foreach (CheckBox box in new[] { checkBoxEN1, checkBoxEN2, checkBoxEN3, checkBoxEN4, checkBoxEN5, cbEnF1, cbEnF2, cbEnF3, cbEnF4 })
                box.CheckedChanged += new System.EventHandler(checkBoxEnable_CheckedChanged);
            button1 = new Button { Name = "button1", Text = "Save Image", Location = new Point(194, 270), Size = new Size(95, 28) };
            button1.Click += new System.EventHandler(button1_Click);
            btn_convert = new Button { Name = "btn_convert", Text = "Convert", Location = new Point(194, 304), Size = new Size(95, 28), Visible = false };
            tabPage_Scope_Setting.Controls.AddRange(new Control[] { groupBox1, groupBox4, groupBox5, groupBox3, groupBox2, groupBox8, gBEnF, button1, btn_convert });

            // Compare and database.
            checkBoxCompare = Check("checkBoxCompare", "Compare", 20);
            label10 = new Label { Text = "Tolerance %", Location = new Point(6, 45), AutoSize = true };
            numericUpDownTolerans = new NumericUpDown { Name = "numericUpDownTolerans", Location = new Point(90, 42), Size = new Size(60, 22), Maximum = 100, Value = 10 };
            cbAudio = Check("cbAudio", "Audio", 70);
            checkBoxDB = Check("checkBoxDB", "Database Mode", 95);
            checkBoxAT = Check("checkBoxAT", "Auto Test", 120);
            checkBoxDB.Width = checkBoxAT.Width = 140;
            listView2 = new ListView { Name = "listView2", Location = new Point(6, 150), Size = new Size(280, 250), View = View.Details, FullRowSelect = true };
            checkBoxCompare.CheckedChanged += new System.EventHandler(Preferences_Changed);
            cbAudio.CheckedChanged += new System.EventHandler(Preferences_Changed);
            numericUpDownTolerans.ValueChanged += new System.EventHandler(Preferences_Changed);
            Group(groupBoxDB, "Compare", 0, 0, 292, 410, checkBoxCompare, label10, numericUpDownTolerans, cbAudio, checkBoxDB, checkBoxAT, listView2);
            tabPage_compare.Controls.Add(groupBoxDB);

            // About: versions, update check and the debug-mode display.
            label_device_name = new Label { Name = "label_device_name", Text = "CYVIZO", Location = new Point(6, 10), Size = new Size(280, 22) };
            label19 = new Label { Name = "label19", Text = "PC Software Version 1.22", Location = new Point(6, 35), Size = new Size(280, 20) };
            lbl_version = new Label { Name = "lbl_version", Text = "Device Firmware", Location = new Point(6, 58), Size = new Size(280, 20) };
            checkBoxAutoUpdate = new CheckBox { Name = "checkBoxAutoUpdate", Text = "Check updates automatically", Location = new Point(6, 82), Size = new Size(280, 22), Checked = true };
            checkBoxAutoUpdate.CheckedChanged += new System.EventHandler(Preferences_Changed);
            btn_update = new Button { Name = "btn_update", Text = "What's New / Check Updates", Location = new Point(6, 20), Size = new Size(268, 26) };
            btn_update.Click += new System.EventHandler(Software_Update_Check);
            label38 = new Label { Name = "label38", Location = new Point(6, 50), Size = new Size(268, 36) };
            btn_dw_pc = new Button { Name = "btn_dw_pc", Text = "Download PC Software", Location = new Point(6, 90), Size = new Size(268, 26), Visible = false };
            btn_dw_fr = new Button { Name = "btn_dw_fr", Text = "Download Firmware", Location = new Point(6, 120), Size = new Size(268, 26), Visible = false };
            btn_visit = new Button { Name = "btn_visit", Text = "Visit Website", Location = new Point(6, 150), Size = new Size(268, 26), Visible = false };
            btn_dw_pc.Click += new System.EventHandler(btn_dw_pc_Click);
            btn_dw_fr.Click += new System.EventHandler(btn_dw_fr_Click);
            btn_visit.Click += new System.EventHandler(btn_visit_Click);
            Group(gb_update, "Updates", 6, 110, 280, 185, btn_update, label38, btn_dw_pc, btn_dw_fr, btn_visit);
            cbDebugF = new CheckBox { Name = "cbDebugF", Text = "Debug", Location = new Point(6, 300), AutoSize = true };
            checkBoxDebugMode = new CheckBox { Name = "checkBoxDebugMode", Text = "Debug mode", Location = new Point(90, 300), AutoSize = true };
            label30 = new Label { Name = "label30", Text = "Debug", Location = new Point(6, 325), AutoSize = true, Visible = false };
            rtbDebugMode = new RichTextBox { Name = "rtbDebugMode", Location = new Point(6, 345), Size = new Size(280, 90), Visible = false };
            btnClrDebug = new Button { Name = "btnClrDebug", Text = "Clear", Location = new Point(6, 440), Size = new Size(80, 24), Visible = false };
            btnClrDebug.Click += new System.EventHandler(btnClrDebug_Click);
            tabPage_About.Controls.AddRange(new Control[] { label_device_name, label19, lbl_version, checkBoxAutoUpdate, gb_update, cbDebugF, checkBoxDebugMode, label30, rtbDebugMode, btnClrDebug });

            // Debug tab (removed at run time by Form1_Load).
            checkBoxDebug = new CheckBox { Name = "checkBoxDebug", Text = "Debug", Location = new Point(6, 6), AutoSize = true };
            label11 = new Label { Location = new Point(6, 30), AutoSize = true };
            label12 = new Label { Location = new Point(6, 50), AutoSize = true };
            label13 = new Label { Location = new Point(6, 70), AutoSize = true };
            label25 = new Label { Location = new Point(6, 90), AutoSize = true };
            tabPage_Debug.Controls.AddRange(new Control[] { checkBoxDebug, label11, label12, label13, label25 });

            tabPage_Scope_Setting.Text = "Scope Setting";
            tabPage_compare.Text = "Compare";
            tabPage_About.Text = "About";
            tabPage_Debug.Text = "Debug";
            tabControl1.TabPages.AddRange(new TabPage[] { tabPage_Scope_Setting, tabPage_compare, tabPage_About, tabPage_Debug });
            tabControl1.Location = new Point(672, 4);
            tabControl1.Size = new Size(310, 550);
            tabControl1.Name = "tabControl1";

            toolStripStatusLabel_Conn_Status = new ToolStripStatusLabel("Device Disconnected");
            toolStripStatusLabel_V = new ToolStripStatusLabel("V. Range:");
            toolStripStatusLabel_F = new ToolStripStatusLabel("Frequency:");
            toolStripStatusLabel_R = new ToolStripStatusLabel("Resistor:");
            toolStripStatusLabel_DM = new ToolStripStatusLabel("Single Mode");
            toolStripStatusLabel_SC = new ToolStripStatusLabel("Scan: OFF");
            toolStripStatusLabel_SN = new ToolStripStatusLabel("SN:");
            statusStrip.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel_Conn_Status, toolStripStatusLabel_V, toolStripStatusLabel_F,
                toolStripStatusLabel_R, toolStripStatusLabel_DM, toolStripStatusLabel_SC, toolStripStatusLabel_SN });
            statusStrip.Name = "statusStrip";

            timer1.Interval = 10;
            timer1.Tick += new System.EventHandler(timer1_Tick);
            timer_Device_Check.Interval = 250;
            timer_Device_Check.Tick += new System.EventHandler(timer_Device_Check_Tick);
            timer_Numeric.Interval = 100;

            Controls.Add(chart1);
            Controls.Add(panel1);
            Controls.Add(labelHar);
            Controls.AddRange(new Control[] { labelRes, labelCap, labelPh, labelRes2, labelCap2, labelPh2 });
            Controls.Add(tabControl1);
            Controls.Add(statusStrip);
            ClientSize = new Size(984, 696);
            Name = "Form1";
            Text = "PC_Scope";
            Load += new System.EventHandler(Form1_Load);
            FormClosing += new FormClosingEventHandler(Form1_FormClosing);
        }

        private static RadioButton Radio(string name, string text, int y)
        {
            return new RadioButton { Name = "radioButton" + name, Text = text, Location = new Point(8, y), Size = new Size(78, 20) };
        }

        private static CheckBox Check(string name, string text, int y)
        {
            return new CheckBox { Name = name, Text = text, Location = new Point(8, y), Size = new Size(78, 20) };
        }

        private static void Group(GroupBox box, string text, int x, int y, int width, int height, params Control[] controls)
        {
            box.Text = text;
            box.Location = new Point(x, y);
            box.Size = new Size(width, height);
            box.Controls.AddRange(controls);
        }

        #endregion
    }
}
