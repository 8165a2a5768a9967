/*
 * Turns each acquired frame of sample buffers into on-screen results. DrawChart runs calculate_RLC
 * to derive RMS voltage and current, phase, impedance parts and harmonics for each probe, and
 * judges a two-probe comparison against the tolerance after a settling count of draws. It then
 * writes the labels through show_values, syncs the range, frequency, resistor and mode controls
 * from device state, and replots the XY or time curves with the cursor readout. The mouse handlers
 * place a crosshair cursor on the chart's 0 to 4100 count scale, and its readouts use the same
 * volt and resistor tables as the measurements. A periodic device-check tick counts down
 * ComTimeout, which gates the control sync in DrawChart, and drives the connection and update
 * status text. State is shared through Osc_Vars: the sample arrays, sesFlag with sesTimeout for
 * the comparison, and ch_status with the measured values that the next draw compares against.
 */
using System;
using LibUsbDotNet.DeviceNotify;
using System.Drawing;
using System.Windows.Forms;
using System.Media;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs once per frame. Every step sets error_code first, so the catch at the end names the
        /// last step reached. The order matters: calculate_RLC must update Osc_Vars before
        /// show_values and the comparison read it, and the control sync only happens once
        /// ComTimeout has counted down to 0.
        /// </summary>
        private void DrawChart()
        {
            // name_flag makes this block run once, so the title and name label are not rewritten
            // after the first match. Product ids other than 220 and 221 leave them as they are.
            if (Osc_Vars.product_id == 220 && Osc_Vars.name_flag == 0)
            {
                label_device_name.Text = "CYVIZO-CT220S";
                btn_convert.Visible = false;
                this.Text = "CYVIZO-CT220S Fault Locator- mireRa Electronics";
                Osc_Vars.name_flag = 1;
            }
            else if (Osc_Vars.product_id == 221 && Osc_Vars.name_flag == 0)
            {
                btn_convert.Visible = true;
                label_device_name.Text = "CYVIZO-CT221L";
                this.Text = "CYVIZO-CT221L Fault Locator- mireRa Electronics";
                Osc_Vars.name_flag = 1;
            }

            // Versions below 10 get a padding zero, so version 5 reads V1.05 and version 12 reads
            // V1.12.
            if (Osc_Vars.mcu_version < 10)
            {
                lbl_version.Text = "Device Firmware V1.0" + Convert.ToString(Osc_Vars.mcu_version);
            }
            else
            {
                lbl_version.Text = "Device Firmware V1." + Convert.ToString(Osc_Vars.mcu_version);
            }

            try
            {
                // Each dot in the version text, including the one after V1, is replaced by the
                // string in ayirac.
                lbl_version.Text = lbl_version.Text.Replace(".", ayirac);
                error_code = 1;
                // Database mode forces single mode, clears Dual_Mode and Dual_Channel and keeps
                // series 1 shown while hiding the probe-2 labels; the single-radio check makes
                // this a one-time write.
                if (checkBoxDB.Checked)
                {
                    if (!(rb_single.Checked))
                    {
                        error_code = 36;
                        rb_single.Checked = true;
                        Osc_Vars.Dual_Mode = 0;
                        Osc_Vars.Dual_Channel = 0;
                        chart1.Series[1].Enabled = true;
                        labelRes2.Visible = false;
                        labelCap2.Visible = false;
                        labelPh2.Visible = false;
                    }
                }
                else
                {
                    // Outside database mode, the probe-2 labels and series 1 follow the mode
                    // radio. Dual mode shows them once, because the labelRes2 check skips repeated
                    // writes. Any other mode hides them whenever either is still visible.
                    if (rb_dual.Checked)
                    {
                        error_code = 39;
                        if (!(labelRes2.Visible))
                        {
                            error_code = 40;
                            chart1.Series[1].Enabled = true;
                            labelRes2.Visible = true;
                            labelCap2.Visible = true;
                            labelPh2.Visible = true;
                        }
                    }
                    else
                    {
                        // This branch also covers OPC mode. Series 1 turned off here may be turned
                        // back on by the chart setup further down.
                        error_code = 41;
                        if (chart1.Series[1].Enabled || labelRes2.Visible)
                        {
                            error_code = 42;
                            chart1.Series[1].Enabled = false;
                            labelRes2.Visible = false;
                            labelCap2.Visible = false;
                            labelPh2.Visible = false;
                        }
                    }

                }
                error_code = 2;
                // Probe 1 is measured on every draw, so its values and ch_status are always
                // current for the labels and the comparison.
                calculate_RLC(0);
                // When PC auto mode owns the comparison, channel 1 is computed here, and so it is
                // for the probe-2 labels in Dual with Compare off. The block below is skipped in
                // both cases, so calculate_RLC(1) runs at most once per draw.
                if ((PcAutoOwnsComparison && (pcAutoProbeMode == 1 || pcAutoOpc.HasReference)) ||
                    (!PcAutoOwnsComparison && !ComparisonEnabled && rb_dual.Checked && !checkBoxDB.Checked)) calculate_RLC(1);
                error_code = 3;
                label25.Text = Convert.ToString(Osc_Vars.Dual_Mode2);
                // Channel 1 is judged against channel 0 only when comparison is on and PC auto
                // mode does not own it. One of three triggers must also hold: Dual_Mode2 == 1
                // (except while scanning with CH2VoltDiv at 0x1F), database mode with auto test,
                // or opc_flag two past opc_meas. For a live dual comparison, compareLivePair must
                // also be set.
                if ((((Osc_Vars.Dual_Mode2 == 1 && ((Osc_Vars.Scan != 1) || (Osc_Vars.CH2VoltDiv != 0x1F))) || (checkBoxDB.Checked && checkBoxAT.Checked) || (Osc_Vars.opc_flag == (Osc_Vars.opc_meas + 2))) && (!IsLiveDualComparison || compareLivePair) && !PcAutoOwnsComparison && ComparisonEnabled))
                {
                    error_code = 4;
                    calculate_RLC(1);
                    error_code = 5;
                    // In a live dual comparison with a probe missing, the result is reset with the
                    // given text instead of being judged, and labelHar is kept visible.
                    if (IsLiveDualComparison && !BothLiveProbesLoaded)
                    {
                        ResetComparisonResult("Connect components to both channels");
                        labelHar.Visible = true;
                    }
                    else
                    {
                    if (!(labelHar.Visible)) labelHar.Visible = true;
                    // Results are computed only on draws that start with sesTimeout at 5 or more.
                    // Because calculate_RLC restarts that count on each change, the first frames
                    // after a new contact are not scored.
                    if (((Osc_Vars.sesFlag[0] == 1) | (Osc_Vars.sesFlag[1] == 1)) && (sesTimeout >= 5))
                    {
                        // Both probes read shorted, so their voltage swings are under 100 counts.
                        // Voltage shape and voltage ratio are set to a full match, and only the
                        // current ratio and current shape count.
                        if ((Osc_Vars.ch_status[0] == 1) & (Osc_Vars.ch_status[1] == 1))
                        {
                            error_code = 5;
                            Osc_Vars.compare_result[0] = 1;
                            Osc_Vars.compare_result[4] = 1;
                            Osc_Vars.compare_result[2] = CtMeasurementMath.NormalizedRatio(Osc_Vars.Irms[0], Osc_Vars.Irms[1]);
                            error_code = 6;
                        }
                        else
                        {
                            error_code = 7;
                            // compare_result[0] holds the voltage shape, [1] the current shape,
                            // [2] the current RMS ratio and [4] the voltage RMS ratio. [3] is the
                            // difference figure computed below.
                            Osc_Vars.compare_result[0] = compare_signals(0);
                            Osc_Vars.compare_result[4] = CtMeasurementMath.NormalizedRatio(Osc_Vars.Vrms[0], Osc_Vars.Vrms[1]);
                            Osc_Vars.compare_result[2] = CtMeasurementMath.NormalizedRatio(Osc_Vars.Irms[0], Osc_Vars.Irms[1]);
                            error_code = 8;
                        }
                        error_code = 9;
                        Osc_Vars.compare_result[1] = compare_signals(1);
                        // Ratios above 1 are inverted, so 1.25 becomes 0.8. Equal values read 1
                        // and the figure falls toward 0 whichever probe is larger.
                        if (Osc_Vars.compare_result[2] > 1) Osc_Vars.compare_result[2] = 1 / Osc_Vars.compare_result[2];
                        if (Osc_Vars.compare_result[4] > 1) Osc_Vars.compare_result[4] = 1 / Osc_Vars.compare_result[4];
                        error_code = 10;
                    }



                    if (checkBoxDebug.Checked)
                    {
                        error_code = 1200;
                        label12.Text = "cmpFlag[0]: " + Convert.ToString(Osc_Vars.sesFlag[0]);
                        error_code = 1201;
                        label13.Text = "cmpFlag[1]: " + Convert.ToString(Osc_Vars.sesFlag[1]);
                    }


                    error_code = 1202;
                    // sesTimeout advances once per draw while a flag is 1. The draw that raises it
                    // to 15 judges, using the results computed earlier in that same draw, provided
                    // no further change has restarted the count.
                    if ((Osc_Vars.sesFlag[0] == 1) | (Osc_Vars.sesFlag[1] == 1)) sesTimeout++;

                    if ((((Osc_Vars.sesFlag[0] == 1) | (Osc_Vars.sesFlag[1] == 1)) && (sesTimeout >= 15)))
                    {
                        error_code = 1203;
                        // The four similarities, each 1 for a perfect match, become a difference
                        // percentage. For example, 0.99, 0.98, 0.95 and 0.97 give (4 - 3.89) * 100
                        // = 11, which is then compared with numericUpDownTolerans. Negative totals
                        // are held at 0.
                        Osc_Vars.compare_result[3] = (4 - Osc_Vars.compare_result[0] - Osc_Vars.compare_result[1] - Osc_Vars.compare_result[2] - Osc_Vars.compare_result[4]) * 100;
                        if (Osc_Vars.compare_result[3] < 0) Osc_Vars.compare_result[3] = 0;
                        error_code = 1204;
                        // A difference at or below the tolerance passes. With auto test on, a pass
                        // sets next_point_flag, marks xCoor and yCoor with "1," on frm, and calls
                        // pdf_report_process with the current test count before advancing the test
                        // and pass counters.
                        if (Osc_Vars.compare_result[3] <= Convert.ToDouble(numericUpDownTolerans.Value))
                        {
                            error_code = 1205;
                            panel1.BackColor = Color.Lime;
                            if (checkBoxDebug.Checked) label11.Text = "Passed";
                            error_code = 1206;
                            // Below 100 the figure shows one decimal, from 100 up to 1000 none,
                            // and larger values show <<>>.
                            if (Osc_Vars.compare_result[3] < 100)
                            {
                                error_code = 1207;
                                labelHar.Text = "Impedance difference : %" + string.Format("{0:N1}", Osc_Vars.compare_result[3]);
                            }
                            else if ((Osc_Vars.compare_result[3] >= 100) && (Osc_Vars.compare_result[3] < 1000))
                            {
                                error_code = 1208;
                                labelHar.Text = "Impedance difference : %" + string.Format("{0:N0}", Osc_Vars.compare_result[3]);
                            }
                            else
                            {
                                error_code = 1209;
                                labelHar.Text = "Impedance difference : <<>>";
                            }
                            error_code = 1210;
                            if (cbAudio.Checked) onaySesi();
                            error_code = 1211;
                            error_code = 1212;

                            if (checkBoxAT.Checked) Osc_Vars.next_point_flag = 1;
                            error_code = 1213;


                            if (checkBoxAT.Checked)
                            {
                                frm.add_tested_marker(Convert.ToString(xCoor), Convert.ToString(yCoor), "1,");
                                Osc_Vars.test_result = true;
                                error_code = 1214;
                                pdf_report_process(Osc_Vars.database_test_count);
                                error_code = 1215;
                                Osc_Vars.database_test_count++;
                                Osc_Vars.database_passed_count++;
                            }



                        }

                        else
                        {
                            // A failure mirrors the pass branch with a red panel, the fail sound,
                            // marker "0," and the failed counter, but it does not set
                            // next_point_flag.
                            error_code = 1216;
                            panel1.BackColor = Color.Red;
                            if (checkBoxDebug.Checked) label11.Text = "Failed";
                            error_code = 1217;
                            if (Osc_Vars.compare_result[3] < 100)
                            {
                                error_code = 1218;
                                labelHar.Text = "Impedance difference : %" + string.Format("{0:N1}", Osc_Vars.compare_result[3]);
                            }
                            else if ((Osc_Vars.compare_result[3] >= 100) && (Osc_Vars.compare_result[3] < 1000))
                            {
                                error_code = 1219;
                                labelHar.Text = "Impedance difference : %" + string.Format("{0:N0}", Osc_Vars.compare_result[3]);
                            }
                            else
                            {
                                error_code = 1220;
                                labelHar.Text = "Impedance difference : <<>>";
                            }
                            error_code = 1221;
                            error_code = 1222;


                            error_code = 1224;
                            if ((cbAudio.Checked)) hataSesi();
                            error_code = 1225;
                            if (checkBoxAT.Checked)
                            {
                                frm.add_tested_marker(Convert.ToString(xCoor), Convert.ToString(yCoor), "0,");
                                Osc_Vars.test_result = false;
                                error_code = 1226;
                                pdf_report_process(Osc_Vars.database_test_count);
                                error_code = 1227;
                                Osc_Vars.database_test_count++;
                                Osc_Vars.database_failed_count++;
                            }

                        }
                        // Clearing both flags and the counter ends this contact's judgment, so one
                        // contact yields one verdict. The next verdict comes only after
                        // calculate_RLC raises a flag again, either on a change or from a reset to
                        // 2.
                        Osc_Vars.sesFlag[0] = 0;
                        Osc_Vars.sesFlag[1] = 0;
                        sesTimeout = 0;
                    }


                    error_code = 11;
                    }
                }
                else
                {
                    // With no comparison active, labelHar is hidden. It is left alone during a
                    // live dual comparison or when PC auto mode owns the comparison.
                    if (!IsLiveDualComparison && !PcAutoOwnsComparison && labelHar.Visible) labelHar.Visible = false;
                }

                show_values();
                // While the device scans voltage ranges the range radios are disabled, and the V1
                // check makes this a one-time write per scan. After a scan, V3 and V4 come back
                // only when R0 is not selected, which is the same rule the sync below applies.
                if (Osc_Vars.Scan == 1)
                {
                    if (radioButtonV1.Enabled == true)
                    {
                        radioButtonV1.Enabled = false;
                        radioButtonV2.Enabled = false;
                        radioButtonV3.Enabled = false;
                        radioButtonV4.Enabled = false;
                        radioButtonV5.Enabled = false;
                        toolStripStatusLabel_SC.Text = "Scan: ON";
                    }
                }
                else
                {
                    if(!(radioButtonV1.Enabled)) radioButtonV1.Enabled = true;
                    if (!(radioButtonV2.Enabled)) radioButtonV2.Enabled = true;
                    if ((!(radioButtonR0.Checked))&& (!(radioButtonV3.Enabled))) radioButtonV3.Enabled = true;
                    if ((!(radioButtonR0.Checked)) && (!(radioButtonV4.Enabled))) radioButtonV4.Enabled = true;
                    if (!(radioButtonV5.Enabled)) radioButtonV5.Enabled = true;
                }

                error_code = 12;
                // Frequency scanning handles the four frequency radios the same way. Either scan
                // sets the status to Scan: ON, and the status returns to Scan: OFF only when both
                // scans are 0.
                if (Osc_Vars.ScanF == 1)
                {
                    if (radioButtonF1.Enabled == true)
                    {
                        radioButtonF1.Enabled = false;
                        radioButtonF2.Enabled = false;
                        radioButtonF3.Enabled = false;
                        radioButtonF4.Enabled = false;
                        toolStripStatusLabel_SC.Text = "Scan: ON";
                    }
                }
                else
                {
                    if (!(radioButtonF1.Enabled)) radioButtonF1.Enabled = true;
                    if (!(radioButtonF2.Enabled)) radioButtonF2.Enabled = true;
                    if (!(radioButtonF3.Enabled)) radioButtonF3.Enabled = true;
                    if (!(radioButtonF4.Enabled)) radioButtonF4.Enabled = true;
                }
                error_code = 13;
                if ((Osc_Vars.ScanF == 0) & (Osc_Vars.Scan == 0))
                {
                    toolStripStatusLabel_SC.Text = "Scan: OFF";
                }

                error_code = 1300;
                // The control sync runs only once ComTimeout, counted down by
                // timer_Device_Check_Tick, reaches 0. pcAutoRefreshingUi is raised for the
                // duration, and the earlier value is put back in finally even if a step throws, so
                // a nested refresh keeps the outer state.
                if (Osc_Vars.ComTimeout == 0)
                {
                    bool restoreAutoRefresh = pcAutoRefreshingUi;
                    pcAutoRefreshingUi = true;
                    try
                    {
                    error_code = 1301;
                    ReflectDeviceTolerance();
                    error_code = 13010;
                    // Each enable box reads one bit of 255 - CH2VoltDiv, from bit 0 for EN1 up to
                    // bit 4 for EN5. CH2VoltDiv 0x1F gives 224, with all five bits clear, so every
                    // box is unchecked; 0x1E gives 225 and checks only EN1.
                    checkBoxEN1.Checked = Convert.ToBoolean((255 - Osc_Vars.CH2VoltDiv) & 0x1);
                    error_code = 13011;
                    checkBoxEN2.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 1) & 0x1);
                    error_code = 13012;
                    checkBoxEN3.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 2) & 0x1);
                    error_code = 13013;
                    checkBoxEN4.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 3) & 0x1);
                    error_code = 13014;
                    checkBoxEN5.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 4) & 0x1);
                    error_code = 1302;
                    // The four frequency boxes use bits 0 to 3 of 255 - TimeDiv2 in the same way.
                    cbEnF1.Checked = Convert.ToBoolean((255 - Osc_Vars.TimeDiv2) & 0x1);
                    cbEnF2.Checked = Convert.ToBoolean(((255 - Osc_Vars.TimeDiv2) >> 1) & 0x1);
                    cbEnF3.Checked = Convert.ToBoolean(((255 - Osc_Vars.TimeDiv2) >> 2) & 0x1);
                    cbEnF4.Checked = Convert.ToBoolean(((255 - Osc_Vars.TimeDiv2) >> 3) & 0x1);
                    error_code = 1303;
                    // CH1VoltDiv 0 to 4 selects V1 to V5 and updates the status text. Values 2 and
                    // 3 are skipped while R0 is selected, and any other value leaves the selection
                    // unchanged.
                    if (Osc_Vars.CH1VoltDiv == 0)
                    {
                        radioButtonV1.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV1.Text;
                    }
                    else if (Osc_Vars.CH1VoltDiv == 1)
                    {
                        radioButtonV2.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV2.Text;
                    }
                    else if ((Osc_Vars.CH1VoltDiv == 2) && (!(radioButtonR0.Checked)))
                    {
                        radioButtonV3.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV3.Text;
                    }
                    else if ((Osc_Vars.CH1VoltDiv == 3) && (!(radioButtonR0.Checked)))
                    {
                        radioButtonV4.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV4.Text;
                    }
                    else if (Osc_Vars.CH1VoltDiv == 4)
                    {
                        radioButtonV5.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV5.Text;
                    }
                    error_code = 1304;
                    checkBoxScan.Checked = Convert.ToBoolean(Osc_Vars.Scan);
                    cbScanF.Checked = Convert.ToBoolean(Osc_Vars.ScanF);
                    // OPC mode can't be chosen while either scan runs.
                    if ((cbScanF.Checked) || (checkBoxScan.Checked))
                    {
                        rb_opc.Enabled = false;
                    }
                    else
                    {
                        rb_opc.Enabled = true;
                    }
                    error_code = 1305;
                    // In PC auto mode the mode display is left to SetAutoProbeDisplay. Otherwise a
                    // 1 in either dual field means dual, both 0 means single, and a 2 in either
                    // means OPC. A 1 wins over a 2 because it is tested first.
                    if (pcAutoMode.Enabled) SetAutoProbeDisplay();
                    else if ((Osc_Vars.Dual_Mode2 == 1) || (Osc_Vars.Dual_Mode == 1))
                    {
                        rb_dual.Checked = true;
                        toolStripStatusLabel_DM.Text = "Dual Mode";
                    }
                    else if ((Osc_Vars.Dual_Mode2 == 0) & (Osc_Vars.Dual_Mode == 0))
                    {
                        rb_single.Checked = true;
                        toolStripStatusLabel_DM.Text = pcAutoMode.Enabled ? "Single Mode - Auto" : "Single Mode";
                    }
                    else if ((Osc_Vars.Dual_Mode2 == 2) || (Osc_Vars.Dual_Mode == 2))
                    {
                        rb_opc.Checked = true;
                        toolStripStatusLabel_DM.Text = "OPC Mode";
                    }
                    error_code = 1306;
                    // TimeDiv 0 to 3 selects F1 to F4, and any other value changes nothing.
                    if (Osc_Vars.TimeDiv == 0)
                    {
                        radioButtonF1.Checked = true;
                        toolStripStatusLabel_F.Text = "Frequency: " + radioButtonF1.Text;
                    }
                    else if (Osc_Vars.TimeDiv == 1)
                    {
                        radioButtonF2.Checked = true;
                        toolStripStatusLabel_F.Text = "Frequency: " + radioButtonF2.Text;
                    }
                    else if (Osc_Vars.TimeDiv == 2)
                    {
                        radioButtonF3.Checked = true;
                        toolStripStatusLabel_F.Text = "Frequency: " + radioButtonF3.Text;
                    }
                    else if (Osc_Vars.TimeDiv == 3)
                    {
                        radioButtonF4.Checked = true;
                        toolStripStatusLabel_F.Text = "Frequency: " + radioButtonF4.Text;
                    }
                    error_code = 1307;
                    // R0 rules out V3 and V4, so they are disabled and a selected one falls back
                    // to V1. R1 or R2 enables them again unless voltage scanning is on.
                    if (radioButtonR0.Checked)
                    {
                        if (radioButtonV3.Enabled == true) radioButtonV3.Enabled = false;
                        if (radioButtonV4.Enabled == true) radioButtonV4.Enabled = false;
                        if ((radioButtonV3.Checked) || (radioButtonV4.Checked)) radioButtonV1.Checked = true;
                    }
                    error_code = 1308;
                    if ((radioButtonR1.Checked || radioButtonR2.Checked) && !checkBoxScan.Checked)
                    {
                        if(radioButtonV3.Enabled == false) radioButtonV3.Enabled = true;
                        if(radioButtonV4.Enabled == false) radioButtonV4.Enabled = true;
                    }
                    error_code = 1309;
                    // The same rule from the other side: a device range of 2 or 3 disables R0 and
                    // moves a selected R0 to R1.
                    if ((Osc_Vars.CH1VoltDiv == 2) || ((Osc_Vars.CH1VoltDiv == 3)))
                    {
                        error_code = 1310;
                        radioButtonR0.Enabled = false;
                        if (radioButtonR0.Checked) radioButtonR1.Checked = true;
                        error_code = 1311;
                    }
                    else
                    {
                        radioButtonR0.Enabled = true;
                    }
                    error_code = 14;
                    // SelRes maps to the radios in reverse order: 0 is R2, 1 is R1 and 2 is R0.
                    // The same index selects from resistor_table in every current formula here.
                    if (Osc_Vars.SelRes == 0)
                    {
                        radioButtonR2.Checked = true;
                        toolStripStatusLabel_R.Text = "Resistor: " + radioButtonR2.Text;
                    }
                    else if (Osc_Vars.SelRes == 1)
                    {
                        radioButtonR1.Checked = true;
                        toolStripStatusLabel_R.Text = "Resistor: " + radioButtonR1.Text;
                    }
                    else if (Osc_Vars.SelRes == 2)
                    {
                        radioButtonR0.Checked = true;
                        toolStripStatusLabel_R.Text = "Resistor: " + radioButtonR0.Text;
                    }

                    } finally { pcAutoRefreshingUi = restoreAutoRefresh; }
                }


                // The serial label is built only when both serial parts are above 0. company_id,
                // HW_num, product_id and serial_nm run together, followed by serial_cs as two
                // upper-case hex digits, so 11 becomes 0B.
                if ((Osc_Vars.serial_nm > 0) && (Osc_Vars.serial_cs > 0)) toolStripStatusLabel_SN.Text = "SN: " + (Osc_Vars.company_id) + Convert.ToString(Osc_Vars.HW_num) + Convert.ToString(Osc_Vars.product_id) + Convert.ToString(Osc_Vars.serial_nm) + (Osc_Vars.serial_cs).ToString("X2");
                error_code = 15;
                // The plotted data series are emptied every draw and refilled from the buffers
                // below. The cursor lines in series 12 and 13 are not cleared here, because only
                // the mouse handlers redraw them.
                chart1.Series[0].Points.Clear();
                chart1.Series[1].Points.Clear();
                chart1.Series[8].Points.Clear();
                chart1.Series[9].Points.Clear();
                chart1.Series[11].Points.Clear();
                // XT mode swaps the XY curves (series 0 and 1) for the time curves (series 8 and
                // 9).
                if (rb_xt.Checked)
                {
                    chart1.Series[0].Enabled = false;
                    chart1.Series[1].Enabled = false;
                    chart1.Series[8].Enabled = true;
                    chart1.Series[9].Enabled = true;
                }
                else
                {
                    chart1.Series[0].Enabled = true;
                    if (rb_opc.Checked)
                    {
                        // In OPC mode the second curve shows only once a reference exists:
                        // pcAutoOpc.HasReference when PC auto owns it, otherwise opc_flag having
                        // reached opc_meas.
                        if (PcAutoOwnsOpcReference ? pcAutoOpc.HasReference : (Osc_Vars.opc_flag >= Osc_Vars.opc_meas)) chart1.Series[1].Enabled = true; else chart1.Series[1].Enabled = false;
                    }
                    // Dual and database mode show the second curve again after a visit to XT.
                    else if (rb_dual.Checked || checkBoxDB.Checked) chart1.Series[1].Enabled = true;
                    chart1.Series[8].Enabled = false;
                    chart1.Series[9].Enabled = false;
                    label17.Visible = false;
                    label22.Visible = false;
                }

                // Each frame has 512 samples per buffer. XY points are added only where both
                // coordinates are above 0, so zero samples are left out. In XT each sample sits at
                // x = i * 8, spreading the frame over 0 to 4088, which is the same scale the
                // cursor uses.
                for (uint i = 0; i < 512; i++)
                {
                    if ((Osc_Vars.CH1_Val[i] > 0) && (Osc_Vars.CH2_Val[i] > 0) && (rb_xy.Checked)) chart1.Series[0].Points.AddXY(Osc_Vars.CH1_Val[i], Osc_Vars.CH2_Val[i]);
                    if ((Osc_Vars.CH21_Val[i] > 0) && (Osc_Vars.CH22_Val[i] > 0) && (rb_xy.Checked)) chart1.Series[1].Points.AddXY(Osc_Vars.CH21_Val[i], Osc_Vars.CH22_Val[i]);
                    if (Osc_Vars.CH1_Val[i] > 0 && (rb_xt.Checked))
                    {
                        chart1.Series[8].Points.AddXY((i * 8), Osc_Vars.CH1_Val[i]);
                        chart1.Series[9].Points.AddXY((i * 8), Osc_Vars.CH2_Val[i]);
                    }
                    // The cursor reads the sample at index cursor_x / 8, the inverse of the i * 8
                    // spacing. Series 10 being enabled serves as the cursor-on test:
                    // chart1_MouseDown enables it and disable_cursor turns it off.
                    if (i == (Osc_Vars.cursor_x / 8))
                    {
                        if (chart1.Series[10].Enabled)
                        {
                            chart1.Series[11].Points.AddXY(Osc_Vars.cursor_x, Osc_Vars.CH1_Val[i]);
                            chart1.Series[11].Points.AddXY(Osc_Vars.cursor_x, Osc_Vars.CH2_Val[i]);
                            // Voltage counts are centred on 2048, and 2048 counts equal the
                            // signal_volt_table entry. With an entry of 10, a count of 3072 reads
                            // 1024 * 10 / 2048 = 5.00 V.
                            label17.Text = "V1= " + string.Format("{0:N2}", ((Osc_Vars.CH1_Val[i] - 2048) * signal_volt_table[Osc_Vars.CH1VoltDiv] / 2048))+ "V";
                            // Current divides that voltage by resistor_table[SelRes] plus
                            // out_resistor and is shown in mA. With 10 and 100, a count of 2560
                            // gives 0.025, which is below 1 and so shown as 25uA; 1 to 10 mA gets
                            // two decimals, and 10 mA or more gets one.
                            double calc_value = ((Osc_Vars.CH2_Val[i] - 2048) * signal_volt_table[Osc_Vars.CH1VoltDiv] / (resistor_table[Osc_Vars.SelRes] + Osc_Vars.out_resistor) / 2048);
                            if ((Math.Abs(calc_value) >= 10)) label22.Text = "I1= " + string.Format("{0:N1}", calc_value)+ "mA";
                            if ((Math.Abs(calc_value) >= 1)&&(Math.Abs(calc_value) <10)) label22.Text = "I1= " + string.Format("{0:N2}", calc_value) + "mA" ;
                            if ((Math.Abs(calc_value) < 1)) label22.Text = "I1= " + string.Format("{0:N0}", (calc_value * 1000)) +"uA";
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception in the draw lands here and shows only the last error_code set, in
                // a box centred on the form. The rest of the draw is skipped for this frame.
                MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
                if (MessageBox.Show("Error code: #" + Convert.ToString(error_code), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                }
            }
        }

        /// <summary>
        /// Only a left-button drag moves the cursor, and never while voltage scanning. Pixels map
        /// to the 0 to 4100 scale using the size saved by chart1_MouseDown, with y turned over so
        /// the top edge is 4100. On an 820-pixel-wide chart, x = 410 gives 2050.
        /// </summary>
        private void chart1_MouseMove(object sender, MouseEventArgs e)
        {
            if ((e.Button == MouseButtons.Left) && (Osc_Vars.Scan == 0))
            {
                if (Osc_Vars.cursor_flag == 1)
                {
                    Osc_Vars.cursor_x = e.X * 4100 / Osc_Vars.chart_w;
                    Osc_Vars.cursor_y = (4100 - e.Y * 4100 / Osc_Vars.chart_h);
                }
                // A drag past the chart's edges gives positions outside the scale, so both
                // coordinates are clamped to 0 to 4100.
                if (Osc_Vars.cursor_x > 4100) Osc_Vars.cursor_x = 4100;
                if (Osc_Vars.cursor_x < 0) Osc_Vars.cursor_x = 0;
                if (Osc_Vars.cursor_y > 4100) Osc_Vars.cursor_y = 4100;
                if (Osc_Vars.cursor_y < 0) Osc_Vars.cursor_y = 0;
                // Series 12 is the vertical line at cursor_x and series 13 the horizontal line at
                // cursor_y, each spanning 0 to 4095. Their names carry the readouts: voltage from
                // x and current from y, with the same scaling and unit steps as the XT readout in
                // DrawChart.
                chart1.Series[12].Points.Clear();
                chart1.Series[12].Points.AddXY(Osc_Vars.cursor_x, 0);
                chart1.Series[12].Points.AddXY(Osc_Vars.cursor_x, 4095);
                chart1.Series[13].Points.Clear();
                chart1.Series[13].Points.AddXY(0, Osc_Vars.cursor_y);
                chart1.Series[13].Points.AddXY(4095, Osc_Vars.cursor_y);
                chart1.Series[12].Name = "Volt= " + string.Format("{0:N2}", ((Osc_Vars.cursor_x - 2048) * signal_volt_table[Osc_Vars.CH1VoltDiv] / 2048)) + "V";
                double calc_value = ((Osc_Vars.cursor_y - 2048) * signal_volt_table[Osc_Vars.CH1VoltDiv]  / (resistor_table[Osc_Vars.SelRes] + Osc_Vars.out_resistor) / 2048);
                if ((Math.Abs(calc_value) >= 10)) chart1.Series[13].Name = "Cur.= " + string.Format("{0:N1}", (calc_value)) + "mA";
                if ((Math.Abs(calc_value) >= 1) && (Math.Abs(calc_value) < 10)) chart1.Series[13].Name = "Cur.= " + string.Format("{0:N2}", (calc_value)) + "mA";
                if ((Math.Abs(calc_value) < 1)) chart1.Series[13].Name = "Cur.= " + string.Format("{0:N0}", (calc_value * 1000)) +"uA";

            }
        }

        /// <summary>
        /// Each tick applies the USB state, refreshes the comparison feedback and counts ComTimeout
        /// down toward 0, never below it; DrawChart syncs the controls only at 0. The UI work runs
        /// through ThreadSafe, and RefreshPcAutoModeState runs after it.
        /// </summary>
        private void timer_Device_Check_Tick(object sender, EventArgs e)
        {
            ApplyUsbConnectionState();
            RefreshComparisonFeedback();
            if (Osc_Vars.ComTimeout > 0) Osc_Vars.ComTimeout--;
            ThreadSafe(delegate
            {
                UpdateDeviceConnectionDisplay();
                // The debug controls follow their checkboxes on every tick, and the debug text
                // shows ComTimeout divided by 4.
                checkBoxDebug.Visible = cbDebugF.Checked;
                label30.Visible = checkBoxDebugMode.Checked;
                rtbDebugMode.Visible = checkBoxDebugMode.Checked;
                btnClrDebug.Visible = checkBoxDebugMode.Checked;
                if (checkBoxDebugMode.Checked)
                {
                    rtbDebugMode.Text = "CYVIZO MODE\nconnection_ongoing: " + Convert.ToString(Osc_Vars.connection_ongoing) + "\nUsbConnectOngoing: " + Convert.ToString(UsbConnectOngoing) + "\nComTimeout: " + Convert.ToString(Osc_Vars.ComTimeout / 4);
                }
                

                // This unbraced if governs only the connected/disconnected block below, so the
                // status text is left untouched while a connection is in progress.
                if (Osc_Vars.connection_ongoing == 0) 
                if (IsUsbConnected)
                    {
                        // The update check needs a serial number, auto update on and no check
                        // already running. update_flag is set right after it whatever the result,
                        // so later ticks take the else branch. If an update is found at once, tab
                        // 2 is selected.
                        if (!(Osc_Vars.update_flag) && (Osc_Vars.serial_nm > 0) && (checkBoxAutoUpdate.Checked) && !updateChecking)
                        {
                            toolStripStatusLabel_Conn_Status.Text = "Checking updates...";
                            toolStripStatusLabel_Conn_Status.BackColor = Color.Yellow;
                            statusStrip.Update();
                            StartAutomaticUpdateCheck();
                            if(Osc_Vars.update_available_flag)
                            {
                                tabControl1.SelectedIndex = 2;
                                tabControl1.Update();
                            }
                            Osc_Vars.update_flag = true;
                        }
                        else
                        {
                            if (Osc_Vars.update_available_flag)
                            {
                                toolStripStatusLabel_Conn_Status.Text = "New Update Available";
                                toolStripStatusLabel_Conn_Status.BackColor = Color.Lime;
                                gb_update.Visible = true;
                                // The update notice stays while tab 2 is shown. Once another tab
                                // is selected, the flag is cleared here and the next pass shows
                                // Device Connected.
                                if (tabControl1.SelectedIndex != 2) Osc_Vars.update_available_flag = false;
                            }
                            else
                            {
                                toolStripStatusLabel_Conn_Status.Text = "Device Connected";
                                toolStripStatusLabel_Conn_Status.BackColor = SystemColors.Control;
                            }
                        }
                    }
                    else
                    {
                        toolStripStatusLabel_Conn_Status.Text = "Device Disconnected";
                    }

            });
            RefreshPcAutoModeState();
        }

        /// <summary>
        /// Applies the same status logic as the timer tick, but without the connection_ongoing
        /// check.
        /// </summary>
        private void UpdateStatusBar(object sender, EventArgs e)
        {
            if (IsUsbConnected)
            {
                if (!(Osc_Vars.update_flag) && (Osc_Vars.serial_nm > 0) && (checkBoxAutoUpdate.Checked) && !updateChecking)
                {
                    toolStripStatusLabel_Conn_Status.Text = "Checking updates...";
                    toolStripStatusLabel_Conn_Status.BackColor = Color.Yellow;
                    statusStrip.Update();
                    StartAutomaticUpdateCheck();
                    if (Osc_Vars.update_available_flag)
                    {
                        tabControl1.SelectedIndex = 2;
                        tabControl1.Update();
                    }
                    Osc_Vars.update_flag = true;
                }
                else
                {
                    if (Osc_Vars.update_available_flag)
                    {
                        toolStripStatusLabel_Conn_Status.Text = "New Update Available";
                        toolStripStatusLabel_Conn_Status.BackColor = Color.Lime;
                        gb_update.Visible = true;
                        if (tabControl1.SelectedIndex != 2) Osc_Vars.update_available_flag = false;
                    }
                    else
                    {
                        toolStripStatusLabel_Conn_Status.Text = "Device Connected";
                        toolStripStatusLabel_Conn_Status.BackColor = SystemColors.Control;
                    }
                }
            }
            else
            {
                toolStripStatusLabel_Conn_Status.Text = "Device Disconnected";
            }

        }

        /// <summary>
        /// Connects on a device notice only when the measurement isn't closing, a Device object
        /// exists, nothing is connected yet and the product and vendor ids match. Exceptions from
        /// the check or from ConnectDevice are caught and dropped.
        /// </summary>
        private void OnDeviceNotifyEvent(Object sender, DeviceNotifyEventArgs e)
        {
            try
            {
                if (!measurementClosing && Device != null && !IsUsbConnected && (e.Device.IdProduct == 22352) && (e.Device.IdVendor == 1155))
                {
                    ConnectDevice();
                }
            }
            catch (Exception exception)
            {
            }
        }

        private void comboBox_Trig_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Counts up once per tick and holds at 255.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (Osc_Vars.DataReceiveTimeOut < 255)
                Osc_Vars.DataReceiveTimeOut++;
        }

        private void numericUpDown_Trig_Voltage_MouseDown_1(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Captures the chart's area from the screen, so anything drawn over it at that moment is
        /// included. The capture is 8 pixels larger each way, and its screen position comes from
        /// the form and chart locations plus fixed offsets.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Bitmap bmp;
            Graphics graphics = chart1.CreateGraphics();
            Size size = chart1.Size;
            size.Height = size.Height + 8;
            size.Width = size.Width + 8;
            bmp = new Bitmap(size.Width, size.Height, graphics);

            Graphics memoryGraphics = Graphics.FromImage(bmp);
            memoryGraphics.CopyFromScreen(this.Location.X+chart1.Location.X+4, this.Location.Y+chart1.Location.Y+27,0, 0, size);
            memoryGraphics.Dispose();
            graphics.Dispose();
            // These labels are hidden only after the capture, so any that were visible still
            // appear in the saved image.
            label4.Visible = false;
            label20.Visible = false;
            label21.Visible = false;
            SaveFileDialog savedialog = new SaveFileDialog();
            savedialog.Filter = "JPeg Image|*.jpg|Bitmap Image|*.bmp|Gif Image|*.gif|Png Image|*.png";
            savedialog.Title = "Save an Image File";
            savedialog.ShowDialog();
            // A cancelled dialog leaves FileName empty, so nothing is written. FilterIndex is
            // 1-based and follows the order of the Filter string: JPEG, BMP, GIF, PNG.
            if (savedialog.FileName != "")
            {
                System.IO.FileStream fs =
                        (System.IO.FileStream)savedialog.OpenFile();
                switch (savedialog.FilterIndex)
                {
                    case 1:
                        bmp.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                        break;
                    case 2:
                        bmp.Save(fs, System.Drawing.Imaging.ImageFormat.Bmp);
                        break;
                    case 3:
                        bmp.Save(fs, System.Drawing.Imaging.ImageFormat.Gif);
                        break;
                    case 4:
                        bmp.Save(fs, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                }
                fs.Close();
            }
            // The bitmap is disposed whether or not a file was saved.
            bmp.Dispose();
        }
        
        /// <summary>
        /// Plays the pass (true) or fail sound without waiting for it. Tests replace it to hear
        /// which sound plays.
        /// </summary>
        private Action<bool> playSound = passed => (passed ? SystemSounds.Asterisk : SystemSounds.Hand).Play();

        /// <summary>
        /// Read live from the Compare box, so a change takes effect at the next draw.
        /// </summary>
        private bool ComparisonEnabled { get { return checkBoxCompare.Checked; } }

        // The pass sound.
        private void onaySesi() { playSound(true); }

        // The fail sound.
        private void hataSesi() { playSound(false); }

        /// <summary>
        /// Clears the shown result with comparison off. The reset leaves sesFlag at 2, so both
        /// probes are judged again once comparison is back on.
        /// </summary>
        private void HideComparisonFeedback()
        {
            ResetComparisonResult();
            labelHar.Visible = false;
        }

        /// <summary>
        /// Returns the current culture's decimal separator, for example a comma under German number
        /// formats.
        /// </summary>
        private string GetSeparator()
        {
            return System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        }

        /// <summary>
        /// The chart size is saved here for the pixel scaling in chart1_MouseMove, and cursor
        /// series 10 to 13 are enabled; the readout labels show only in XT mode. A right click
        /// still turns the cursor on, but the forwarded move ignores it, so the cursor stays where
        /// it was.
        /// </summary>
        private void chart1_MouseDown(object sender, MouseEventArgs e)
        {
            // A click turns the cursor on and places it; chart1_MouseMove then follows the drag.
            Osc_Vars.cursor_flag = 1;
            Osc_Vars.chart_w = chart1.Width;
            Osc_Vars.chart_h = chart1.Height;
            for (int i = 10; i < 14; i++) chart1.Series[i].Enabled = true;
            label17.Visible = label22.Visible = rb_xt.Checked;
            chart1_MouseMove(sender, e);
        }

        // A new voltage range rescales the readout, so the cursor is turned off.
        private void disable_cursor()
        {
            // Clearing cursor_flag stops drags from moving the cursor until chart1_MouseDown sets
            // it again. Series 10 to 13 are hidden and emptied.
            Osc_Vars.cursor_flag = 0;
            for (int i = 10; i < 14; i++) { chart1.Series[i].Enabled = false; chart1.Series[i].Points.Clear(); }
            label17.Visible = label22.Visible = false;
        }

        /// <summary>
        /// Measures one probe (channel 0: CH1_Val/CH2_Val, 1: CH21_Val/CH22_Val): Vrms in V, Irms
        /// in mA (scaled as the cursor readout), Phase in degrees (voltage against current, a
        /// capacitor near -90), the series Res in Ohm with Cap in F or End in H, Vmin/Vmax and THD
        /// ([2 * channel] voltage, [2 * channel + 1] current), the harmonics and ch_status (0 open,
        /// 1 short, 2 other load). A new contact raises sesFlag and restarts the comparison's waits;
        /// an open probe lowers both flags, so it is never judged.
        /// </summary>
        private void calculate_RLC(int channel)
        {
            // Buffers hold 512 counts centred on 2048. The minimums and maximums start at opposite
            // ends of the 0 to 4095 range, so the first sample replaces them.
            short[] v = channel == 0 ? Osc_Vars.CH1_Val : Osc_Vars.CH21_Val;
            short[] c = channel == 0 ? Osc_Vars.CH2_Val : Osc_Vars.CH22_Val;
            double vSum = 0, iSum = 0;
            short vMin = 4095, vMax = 0, iMin = 4095, iMax = 0;
            for (int i = 0; i < 512; i++)
            {
                vSum += (v[i] - 2048.0) * (v[i] - 2048.0);
                iSum += (c[i] - 2048.0) * (c[i] - 2048.0);
                vMin = Math.Min(vMin, v[i]); vMax = Math.Max(vMax, v[i]);
                iMin = Math.Min(iMin, c[i]); iMax = Math.Max(iMax, c[i]);
            }
            Osc_Vars.Vmin[2 * channel] = vMin; Osc_Vars.Vmax[2 * channel] = vMax;
            Osc_Vars.Vmin[2 * channel + 1] = iMin; Osc_Vars.Vmax[2 * channel + 1] = iMax;
            // RMS is taken around 2048, not around the mean. A sine with an amplitude of 1024
            // counts has an RMS of about 724 counts, which with a table entry of 10 gives 724 * 10
            // / 2048 ≈ 3.54 V. Irms adds the division by the resistor sum.
            double vrms = Math.Sqrt(vSum / 512) * signal_volt_table[Osc_Vars.CH1VoltDiv] / 2048;
            double irms = Math.Sqrt(iSum / 512) * signal_volt_table[Osc_Vars.CH1VoltDiv] / (resistor_table[Osc_Vars.SelRes] + Osc_Vars.out_resistor) / 2048;
            // The phase, voltage minus current with each taken from its fundamental, is folded
            // into the range above -180 up to 180. For example, 100 - (-170) = 270 becomes -90.
            double phase = harmonics(v, channel == 0 ? Osc_Vars.HormonicsV1 : Osc_Vars.HormonicsV2, out Osc_Vars.THD[2 * channel])
                - harmonics(c, channel == 0 ? Osc_Vars.HormonicsI1 : Osc_Vars.HormonicsI2, out Osc_Vars.THD[2 * channel + 1]);
            if (phase > 180) phase -= 360;
            if (phase <= -180) phase += 360;
            if (irms > 0)
            {
                // V / mA gives kOhm. The reactance gives C below 0 and L above.
                double z = vrms / irms * 1000, x = z * Math.Sin(phase * Math.PI / 180), w = 2 * Math.PI * signal_freq_table[Osc_Vars.TimeDiv];
                // Impedance is split into resistance and reactance. With 1 V, 1 mA and -90
                // degrees, z = 1000 Ohm, Res = 0 and x = -1000; at a table frequency of 1000 Hz, w
                // ≈ 6283 and Cap = 1 / (6283 * 1000) ≈ 159 nF. At most one of Cap and End is
                // non-zero.
                Osc_Vars.Res[channel] = z * Math.Cos(phase * Math.PI / 180);
                Osc_Vars.Cap[channel] = x < 0 ? -1 / (w * x) : 0;
                Osc_Vars.End[channel] = x > 0 ? x / w : 0;
            }
            else
            {
                // With no current, resistance is set to infinity and both reactive parts are
                // cleared.
                Osc_Vars.Res[channel] = double.PositiveInfinity;
                Osc_Vars.Cap[channel] = Osc_Vars.End[channel] = 0;
            }
            bool loaded = CtMeasurementMath.HasProbeLoad(v, c);
            // A loaded probe whose voltage swings under 100 counts while its current swings over
            // 2500 is marked shorted (1). Other loaded probes get 2, and an unloaded probe gets 0.
            byte status = (byte)(!loaded ? 0 : (vMax - vMin < 100 && iMax - iMin > 2500) ? 1 : 2);
            // Another contact: loaded or lifted, shorted, or an RMS off by more than a fifth.
            bool changed = status != Osc_Vars.ch_status[channel] || CtMeasurementMath.NormalizedRatio(vrms, Osc_Vars.Vrms[channel]) < 0.8
                || CtMeasurementMath.NormalizedRatio(irms, Osc_Vars.Irms[channel]) < 0.8;
            // An unloaded probe clears both flags. Otherwise a change raises this channel's flag
            // and restarts sesTimeout, while a flag of 2 left by a reset is raised to 1 without
            // restarting the wait.
            if (!loaded) Osc_Vars.sesFlag[0] = Osc_Vars.sesFlag[1] = 0;
            else if (changed || Osc_Vars.sesFlag[channel] == 2)
            {
                Osc_Vars.sesFlag[channel] = 1;
                if (changed) sesTimeout = 0;
            }
            // The new values are stored last, so the change test above always compares against the
            // previous frame.
            Osc_Vars.ch_status[channel] = status;
            Osc_Vars.Vrms[channel] = vrms;
            Osc_Vars.Irms[channel] = irms;
            Osc_Vars.Phase[channel] = phase;
        }

        /// <summary>
        /// Amplitudes in counts of harmonics 1 to 31 into h[1..31] (from the sine and cos tables,
        /// one period in 512 samples), THD in percent of the fundamental, and the phase of the
        /// fundamental in degrees.
        /// </summary>
        private double harmonics(short[] x, double[] h, out double thd)
        {
            // Each harmonic correlates the centred samples with the sine and cos tables at k times
            // the sample index. Because 512 is a power of two, & 511 wraps k * i like modulo 512,
            // so harmonic k runs through k table periods per frame.
            double phase = 0, sum = 0;
            for (int k = 1; k < 32; k++)
            {
                double s = 0, co = 0;
                for (int i = 0; i < 512; i++)
                {
                    s += (x[i] - 2048) * sine_table[(k * i) & 511];
                    co += (x[i] - 2048) * cos_table[(k * i) & 511];
                }
                // Each harmonic's amplitude is the length of the two sums. Only k = 1 sets the
                // phase, from Atan2(co, s); harmonics 2 to 31 add their squares to sum.
                h[k] = Math.Sqrt(s * s + co * co) / (256 * 2047.0);
                if (k == 1) phase = Math.Atan2(co, s) * 180 / Math.PI;
                else sum += h[k] * h[k];
            }
            // THD is the root of those squares divided by the fundamental, so h[1] = 1000 and h[3]
            // = 100 with the rest 0 give 10 percent. A zero fundamental returns 0 instead of
            // dividing.
            thd = h[1] > 0 ? Math.Sqrt(sum) / h[1] * 100 : 0;
            return phase;
        }

        /// <summary>
        /// How alike the probes' voltage (0) or current (1) curves are: their correlation, 1 for
        /// the same shape and falling toward 0. Two flat curves are alike, a flat and a moving one
        /// are not.
        /// </summary>
        private double compare_signals(int kind)
        {
            // Voltage compares CH1_Val with CH21_Val and current compares CH2_Val with CH22_Val,
            // all centred on 2048 rather than on their means.
            short[] a = kind == 0 ? Osc_Vars.CH1_Val : Osc_Vars.CH2_Val;
            short[] b = kind == 0 ? Osc_Vars.CH21_Val : Osc_Vars.CH22_Val;
            double ab = 0, aa = 0, bb = 0;
            for (int i = 0; i < 512; i++)
            {
                double x = a[i] - 2048.0, y = b[i] - 2048.0;
                ab += x * y; aa += x * x; bb += y * y;
            }
            // A buffer that is all 2048 has no energy. Otherwise the result is the cosine of the
            // two sample vectors, so a copy at half size still scores 1, while negative values
            // such as an inverted copy are held at 0.
            if (aa == 0 || bb == 0) return aa == bb ? 1 : 0;
            return Math.Max(0, ab / Math.Sqrt(aa * bb));
        }

        private void show_values()
        {
            show_channel(0, labelRes, labelCap, labelPh);
            // DrawChart shows the probe-2 labels in dual mode only.
            if (rb_dual.Checked && !checkBoxDB.Checked) show_channel(1, labelRes2, labelCap2, labelPh2);
        }

        /// <summary>
        /// Open or shorted probes get fixed text and no C, L or phase values, so their stored
        /// values are not formatted.
        /// </summary>
        private void show_channel(int channel, Label res, Label cap, Label ph)
        {
            string n = Convert.ToString(channel + 1);
            double phase = Osc_Vars.Phase[channel];
            if (Osc_Vars.ch_status[channel] != 2)
            {
                res.Text = "R" + n + "= " + (Osc_Vars.ch_status[channel] == 1 ? "Short" : "Open");
                cap.Text = "C" + n + "= -";
                ph.Text = "Ph" + n + "= -";
                return;
            }
            // Resistance and reactance use si for the prefix and unit, and the phase keeps one
            // decimal with a degree sign.
            res.Text = "R" + n + "= " + si(Osc_Vars.Res[channel], "\u03a9");
            // Within 5 degrees of 0 the load reads as a plain resistor.
            if (phase < -5) cap.Text = "C" + n + "= " + si(Osc_Vars.Cap[channel], "F");
            else if (phase > 5) cap.Text = "L" + n + "= " + si(Osc_Vars.End[channel], "H");
            else cap.Text = "C" + n + "= -";
            ph.Text = "Ph" + n + "= " + string.Format("{0:N1}", phase) + "\u00b0";
        }

        // 1500 with "Ohm" gives "1.50kOhm"; three digits as the cursor readout shows them.
        private static string si(double value, string unit)
        {
            // p starts at the mega index and steps down while the value is below the next
            // threshold. The 0.9995 factor gives values that would round up to 1000 the larger
            // prefix: 0.9996 stays at p = 4 and shows 1.00, while 0.99949 drops to milli and shows
            // 999m.
            string[] prefixes = { "p", "n", "u", "m", "", "k", "M" };
            int p = 6;
            while (p > 0 && Math.Abs(value) < 0.9995 * Math.Pow(1000, p - 4)) p--;
            // Anything smaller than 1e-12 in size, zero included, is shown without a prefix as
            // 0.00. A value of 159e-9 takes p = 1 and shows 159n.
            if (Math.Abs(value) < 1e-12) p = 4;
            double x = value / Math.Pow(1000, p - 4);
            // Values below 9.995 get two decimals, below 99.95 one, and larger values none, so
            // each prefix shows three significant digits: 1.50k, 15.0k, 150k.
            return string.Format(Math.Abs(x) < 9.995 ? "{0:N2}" : Math.Abs(x) < 99.95 ? "{0:N1}" : "{0:N0}", x) + prefixes[p] + unit;
        }
    }
}
