/*
 * Refreshes the instrument window from the shared Osc_Vars state and handles the chart cursor,
 * device timers, connection events and screenshots. DrawChart runs the main cycle in a fixed
 * order: it computes RLC values for one or two channels and runs a pass/fail impedance comparison
 * against the tolerance box. It then, only while ComTimeout is zero, mirrors the ranges, modes and
 * resistor the device reports into the radio buttons, and redraws the chart series from 512-sample
 * arrays. chart1_MouseMove places a crosshair in the same 0..4100 coordinate space and converts it
 * to a voltage and current readout. The device-check timer counts ComTimeout down, which lets
 * DrawChart resume overwriting the controls with device values.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using System.Numerics;
using System.Diagnostics;
using System.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Each step writes a progress number to error_code before it runs, so the catch block can
        /// report how far the cycle got. Later steps read values that calculate_RLC leaves in
        /// Osc_Vars, so the order of the regions matters.
        /// </summary>
        private void DrawChart()
        {
            
            // name_flag is set to 1 after the first match, so the header, title and convert button
            // are written once and not on every cycle. A product_id other than 220 or 221 leaves
            // them untouched.
            if (Osc_Vars.product_id==220 && Osc_Vars.name_flag == 0)
            {
                label_device_name.Text = "CYVIZO-CT220S";
                btn_convert.Visible = false;
                this.Text = "CYVIZO-CT220S Fault Locator- mireRa Electronics";
                Osc_Vars.name_flag = 1;
            }
            else if(Osc_Vars.product_id==221 && Osc_Vars.name_flag == 0)
            {
                btn_convert.Visible = true;
                label_device_name.Text = "CYVIZO-CT221L";
                this.Text = "CYVIZO-CT221L Fault Locator- mireRa Electronics";
                Osc_Vars.name_flag = 1;
            }
            

            // Pads the minor version to two digits: mcu_version 7 gives "V1.07" and 12 gives
            // "V1.12".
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
                // Every "." in the version text is replaced by the string held in ayirac.
                lbl_version.Text = lbl_version.Text.Replace(".", ayirac);
                error_code = 1;
                
                #region Source and Dual Mode Selection
                // With checkBoxDB ticked, single mode is forced and both dual flags are cleared.
                // The inner check makes this run only when single is not already selected.
                if (checkBoxDB.Checked)
                {
                    if (rb_single.Checked==false)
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
                    // The Visible test makes the second-channel labels change only on a
                    // transition, not on every cycle.
                    if (rb_dual.Checked == true)
                    {
                        error_code = 39;
                        if (labelRes2.Visible == false)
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
                        error_code = 41;
                        if (chart1.Series[1].Enabled==true)
                        {
                            error_code = 42;
                            chart1.Series[1].Enabled = false;
                            labelRes2.Visible = false;
                            labelCap2.Visible = false;
                            labelPh2.Visible = false;
                        }
                        
                    }
                }
                #endregion
                #region Calculate RLC for the first channel
                error_code = 2;
                // Channel 0 is calculated first because the comparison below reads the Vrms, Irms,
                // ch_status and sesFlag entries that calculate_RLC fills in.
                calculate_RLC(0);
                #endregion

                #region Tek Kanalda Git-Gel'de Scan Modda Cift kanal Hesaplamasý
                error_code = 3;
                label25.Text = Convert.ToString(Osc_Vars.Dual_Mode2);
                // Because && binds tighter than ||, the block runs in three cases: Dual_Mode2 is 1
                // and not (Scan is 1 with CH2VoltDiv at 31), both checkBoxDB and checkBoxAT are
                // ticked, or opc_flag equals opc_meas + 2.
                if (Osc_Vars.Dual_Mode2 == 1 && !(Osc_Vars.Scan == 1 && Osc_Vars.CH2VoltDiv == 31) || checkBoxDB.Checked == true && checkBoxAT.Checked==true || (Osc_Vars.opc_flag==Osc_Vars.opc_meas+2))      //Tek kanalda çalýþýrken git gel seçilirse ve Tek Kanalda Scan Aktifse Bu blok calistirilmiyor.
                {
                    error_code = 4;
                    calculate_RLC(1);
                    error_code = 5;
                    if (labelHar.Visible == false)
                        labelHar.Visible = true;
                    // The comparison ratios are refreshed only once sesTimeout has reached 5,
                    // which delays the check after a flag is raised.
                    if ((Osc_Vars.sesFlag[0] == 1 || Osc_Vars.sesFlag[1] == 1) && (sesTimeout >= 5))//calculate_RLC fonksiyonunda globalde 0 ve 1 olan deðiþkenler güncellendiði için, yukarýdaki iki fonksiyon calistiktan sonra bu blogu çalýþtýrýyorum..
                    {
                        // When both channels report status 1, the signal and voltage terms are set
                        // to a perfect 1 and only the current ratio is measured.
                        if ((Osc_Vars.ch_status[0] == 1) && (Osc_Vars.ch_status[1] == 1))
                        {
                            error_code = 5;
                            Osc_Vars.compare_result[0] = 1;
                            Osc_Vars.compare_result[4] = 1;
                            Osc_Vars.compare_result[2] = Osc_Vars.Irms[0] / Osc_Vars.Irms[1];
                            error_code = 6;
                        }
                        else
                        {
                            error_code = 7;
                            Osc_Vars.compare_result[0] = compare_signals(0);
                            // Each ratio is skipped when its divisor is zero, so that term keeps
                            // its value from the previous cycle.
                            if (Osc_Vars.Vrms[1] != 0)
                                Osc_Vars.compare_result[4] = Osc_Vars.Vrms[0] / Osc_Vars.Vrms[1];
                            if (Osc_Vars.Irms[1] != 0)
                                Osc_Vars.compare_result[2] = Osc_Vars.Irms[0] / Osc_Vars.Irms[1];
                            error_code = 8;
                        }
                        error_code = 9;
                        Osc_Vars.compare_result[1] = compare_signals(1);

                        // Folding a ratio above 1 to its reciprocal keeps each term in (0,1]
                        // whichever channel is larger. For example, 2.5 becomes 0.4, the same as
                        // 0.4 itself.
                        if (Osc_Vars.compare_result[2] > 1) Osc_Vars.compare_result[2] = 1 / Osc_Vars.compare_result[2];
                        if (Osc_Vars.compare_result[4] > 1) Osc_Vars.compare_result[4] = 1 / Osc_Vars.compare_result[4];

                        error_code = 10;
                    }

                    if (checkBoxDebug.Checked == true) // Debug Modda Göster
                    {
                        error_code = 1200;
                        label12.Text = "cmpFlag[0]: " + Convert.ToString(Osc_Vars.sesFlag[0]);
                        error_code = 1201;
                        label13.Text = "cmpFlag[1]: " + Convert.ToString(Osc_Vars.sesFlag[1]);
                    }

                    error_code = 1202;
                    // sesTimeout advances once per DrawChart call while either flag is set. The
                    // ratios update from 5 and the verdict below waits until 15.
                    if ((Osc_Vars.sesFlag[0] == 1 || Osc_Vars.sesFlag[1] == 1))
                        sesTimeout++;//Anlýk olarak test yapýlmasýn. (Kullanýcý bir hareket yaptýktan x saniye sonunda (sesTimout ifadesini x deðerine set ediyorum) deðerler kontrol edilsin.
                    if ((Osc_Vars.sesFlag[0] == 1 || Osc_Vars.sesFlag[1] == 1) && sesTimeout >= 15)
                    {
                        error_code = 1203;
                        // Four terms, each 1 at a perfect match, are subtracted from 4 and scaled
                        // to a percentage. For example, terms of 1, 0.95, 0.9 and 0.98 sum to
                        // 3.83, which gives 17. A negative result is clamped to 0 and then
                        // compared with the tolerance box.
                        Osc_Vars.compare_result[3] =
                            (4 - Osc_Vars.compare_result[0] - Osc_Vars.compare_result[1] - Osc_Vars.compare_result[2] -
                             Osc_Vars.compare_result[4])*100;
                        if (Osc_Vars.compare_result[3] < 0) Osc_Vars.compare_result[3] = 0;
                        error_code = 1204;
                        if (Osc_Vars.compare_result[3] <= Convert.ToDouble(numericUpDownTolerans.Value))
                        {
                            error_code = 1205;
                            panel1.BackColor = Color.Lime;
                            if (checkBoxDebug.Checked == true) label11.Text = "Passed";
                            error_code = 1206;
                            // Scores under 100 show one decimal, scores from 100 to 999 show none,
                            // and scores of 1000 or more show a placeholder instead of a number.
                            if (Osc_Vars.compare_result[3] < 100)
                            {
                                error_code = 1207;
                                labelHar.Text = "Impedance difference : %" + string.Format("{0:N1}", Osc_Vars.compare_result[3]);
                            }
                            else if (Osc_Vars.compare_result[3] >= 100 && Osc_Vars.compare_result[3]<1000)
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

                            #region Add Tested Marker
                            error_code = 1211;
                            
                            error_code = 1212;
                            // With checkBoxAT ticked, next_point_flag is set on a pass only. The
                            // failed branch below does not set it.
                            if (checkBoxAT.Checked)
                                Osc_Vars.next_point_flag = 1;

                            
                            error_code = 1213;

                            if (checkBoxAT.Checked)
                            {
                                // The marker string "1," records a pass. pdf_report_process gets
                                // the current database_test_count before it is incremented, so
                                // each report uses the index of the test it describes.
                                frm.add_tested_marker(Convert.ToString(xCoor), Convert.ToString(yCoor), "1,");
                                Osc_Vars.test_result = true;
                                error_code = 1214;
                                pdf_report_process(Osc_Vars.database_test_count);
                                error_code = 1215;
                                Osc_Vars.database_test_count++;
                                Osc_Vars.database_passed_count++;
                            }
                            #endregion
                        }
                        else
                        {
                            error_code = 1216;
                            // The failed branch formats the score the same way as the passed
                            // branch. It records "0," markers and counts toward
                            // database_failed_count instead of passed.
                            panel1.BackColor = Color.Red;
                            if (checkBoxDebug.Checked == true) label11.Text = "Failed";
                            error_code = 1217;
                            if (Osc_Vars.compare_result[3] < 100)
                            {
                                error_code = 1218;
                                labelHar.Text = "Impedance difference : %" + string.Format("{0:N1}", Osc_Vars.compare_result[3]);
                            }
                            else if (Osc_Vars.compare_result[3] >= 100 && Osc_Vars.compare_result[3]<1000)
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

                            #region Add Tested Marker Noktalarý
                            error_code = 1224;
                            if (cbAudio.Checked) hataSesi();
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
                            #endregion
                        }
                        // Clearing both flags and sesTimeout after a verdict means the next
                        // verdict needs a newly raised flag and another 15 cycles.
                        Osc_Vars.sesFlag[0] = 0;
                        Osc_Vars.sesFlag[1] = 0;
                        sesTimeout = 0;
                        
                    }
                    error_code = 11;
                }
                else
                {
                    // Outside the comparison cases, the impedance label is hidden. The Visible
                    // guard avoids touching it on every cycle.
                    if (labelHar.Visible == true)
                        labelHar.Visible = false;


                }
                #endregion


                #region Show Values on Main Panels
                show_values();
                #endregion

                #region Show Range and Frequency Values
                // While Scan is on, the voltage range buttons are locked. Testing
                // radioButtonV1.Enabled makes this run once per transition.
                if (Osc_Vars.Scan == 1)//Autorange açýkken, range deðiþimlerini kilitle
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
                    if (radioButtonV1.Enabled == false) radioButtonV1.Enabled = true;
                    if (radioButtonV2.Enabled == false) radioButtonV2.Enabled = true;
                    // V3 and V4 are re-enabled only when R0 is not selected, which keeps the R0
                    // rule further down in force.
                    if (radioButtonR0.Checked == false) radioButtonV3.Enabled = true;
                    if (radioButtonR0.Checked == false) radioButtonV4.Enabled = true;
                    if (radioButtonV5.Enabled == false) radioButtonV5.Enabled = true;
                }
                error_code = 12;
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
                    if (radioButtonF1.Enabled == false) radioButtonF1.Enabled = true;
                    if (radioButtonF2.Enabled == false) radioButtonF2.Enabled = true;
                    if (radioButtonF3.Enabled == false) radioButtonF3.Enabled = true;
                    if (radioButtonF4.Enabled == false) radioButtonF4.Enabled = true;
                }
                error_code = 13;
                // Either scan being on writes "Scan: ON" on its transition. "Scan: OFF" is written
                // only when both are off.
                if (Osc_Vars.ScanF == 0 && Osc_Vars.Scan == 0)
                {
                    toolStripStatusLabel_SC.Text = "Scan: OFF";
                }

                #endregion

                #region Control Devices
                error_code = 1300;
                // Device values overwrite the controls only while ComTimeout is zero. The
                // device-check timer counts it down, so a non-zero value holds off this sync.
                if (Osc_Vars.ComTimeout == 0)
                {
                    #region MMF Set et
                    error_code = 1301;
                    // Values above the box's Maximum are clamped to it, because assigning a larger
                    // Value to a NumericUpDown throws.
                    if ((decimal)Osc_Vars.tolerans > numericUpDownTolerans.Maximum)
                    {
                        numericUpDownTolerans.Value = numericUpDownTolerans.Maximum;
                    }
                    else
                    {
                        numericUpDownTolerans.Value = (decimal)Osc_Vars.tolerans;
                    }
                    #endregion
                    #region UP Chekboxlarýný sýrasýlý ile 31. tableki deðerleri ile iþaretle. ( (255-31).&1   //checked1 olarak,)
                    error_code = 13010;
                    // For CH2VoltDiv in 0..255, 255 minus the value is its bitwise inverse, so
                    // each box is ticked when the matching low bit of CH2VoltDiv is clear. For
                    // example, 31 gives 224 and leaves all five unticked, while 30 gives 225 and
                    // ticks only EN1.
                    checkBoxEN1.Checked = Convert.ToBoolean((255 - Osc_Vars.CH2VoltDiv) & 1);
                    error_code = 13011;
                    checkBoxEN2.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 1) & 1);
                    error_code = 13012;
                    checkBoxEN3.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 2) & 1);
                    error_code = 13013;
                    checkBoxEN4.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 3) & 1);
                    error_code = 13014;
                    checkBoxEN5.Checked = Convert.ToBoolean(((255 - Osc_Vars.CH2VoltDiv) >> 4) & 1);
                    error_code = 1302;

                    // This uses the same inverted-bit mapping for the four frequency enables,
                    // taken from the low four bits of TimeDiv2.
                    cbEnF1.Checked = Convert.ToBoolean((255 - Osc_Vars.TimeDiv2) & 1);
                    cbEnF2.Checked = Convert.ToBoolean(((255 - Osc_Vars.TimeDiv2) >> 1) & 1);
                    cbEnF3.Checked = Convert.ToBoolean(((255 - Osc_Vars.TimeDiv2) >> 2) & 1);
                    cbEnF4.Checked = Convert.ToBoolean(((255 - Osc_Vars.TimeDiv2) >> 3) & 1);
                    #endregion
                    #region V. Range Device dan Gelen Deðere Göre Buton Seçimi Ayarla
                    error_code = 1303;
                    // CH1VoltDiv values 0..4 select V1..V5. Values 2 and 3 are ignored while R0 is
                    // selected, and any other value leaves the current selection and status text
                    // as they are.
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
                    else if (Osc_Vars.CH1VoltDiv == 2 && !radioButtonR0.Checked)//R0 seçili deðil ise
                    {
                        radioButtonV3.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV3.Text;
                    }
                    else if (Osc_Vars.CH1VoltDiv == 3 && !radioButtonR0.Checked)
                    {
                        radioButtonV4.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV4.Text;
                    }
                    else if (Osc_Vars.CH1VoltDiv == 4)
                    {
                        radioButtonV5.Checked = true;
                        toolStripStatusLabel_V.Text = "V. Range: " + radioButtonV5.Text;
                    }
                    #endregion
                    #region R Dual Seçili ise ek kontrol yapýlacak..
                    error_code = 1304;
                    checkBoxScan.Checked = Convert.ToBoolean(Osc_Vars.Scan);
                    cbScanF.Checked = Convert.ToBoolean(Osc_Vars.ScanF);

                    // OPC mode is offered only while neither scan is active.
                    if (cbScanF.Checked || checkBoxScan.Checked)
                    {
                        rb_opc.Enabled = false;//dual scan aktif ise, opc mod devre dýþý býrakýlýyor..
                    }
                    else
                    {
                        rb_opc.Enabled = true;
                    }

                    error_code = 1305;
                    // The branches are tested in order, so a value of 1 in either field wins. For
                    // example, Dual_Mode2 2 with Dual_Mode 1 shows Dual, and a mix of 0 and 2
                    // falls through to OPC.
                    if (Osc_Vars.Dual_Mode2 == 1 || Osc_Vars.Dual_Mode == 1)
                    {
                        rb_dual.Checked = true;
                        toolStripStatusLabel_DM.Text = "Dual Mode";
                    }
                    else if (Osc_Vars.Dual_Mode2 == 0 && Osc_Vars.Dual_Mode == 0)
                    {
                        rb_single.Checked = true;
                        toolStripStatusLabel_DM.Text = pcAutoMode.Enabled ? "Single Mode - Auto" : "Single Mode";
                    }
                    else if (Osc_Vars.Dual_Mode2 == 2 || Osc_Vars.Dual_Mode == 2)
                    {
                        rb_opc.Checked = true;
                        toolStripStatusLabel_DM.Text = "OPC Mode";
                    }
                    #endregion
                    #region F. Range Device dan Gelen Deðere Göre Buton Seçimi Ayarla
                    error_code = 1306;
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
                    #endregion

                    #region R=0 checkbox seçili ise diðer V3 ve V4 butonlarýný devre dýþý býrak.
                    error_code = 1307;
                    // R0 excludes the V3 and V4 ranges: they are disabled, and a selection on
                    // either is moved to V1.
                    if (radioButtonR0.Checked)
                    {
                        if (radioButtonV3.Enabled) radioButtonV3.Enabled = false;
                        if (radioButtonV4.Enabled) radioButtonV4.Enabled = false;

                        if (radioButtonV3.Checked || radioButtonV4.Checked)
                            radioButtonV1.Checked = true;
                    }
                    #endregion

                    error_code = 1308;
                    
                    #region autorange flag cihazdan gelen deðere göre buton seçimine ayarlanýyor. //Scan modda devre dýþý býrakma
                    // Leaving R0 for R1 or R2 re-enables V3 and V4, but only while voltage scan is
                    // off, so the scan lock above is kept.
                    if (radioButtonR1.Checked || radioButtonR2.Checked)
                    {
                        if (checkBoxScan.Checked == false)
                        {
                            if (radioButtonV3.Enabled == false) radioButtonV3.Enabled = true;
                            if (radioButtonV4.Enabled == false) radioButtonV4.Enabled = true;
                        }
                    }
                    #endregion
                    
                    #region R0 Handling
                    error_code = 1309;
                    // This is the reverse of the rule above: ranges 2 and 3 disable R0 and move a
                    // selection on R0 to R1.
                    if (Osc_Vars.CH1VoltDiv == 2 || Osc_Vars.CH1VoltDiv == 3)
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
                    #endregion
                    error_code = 14;

                    #region Ana Direnç Seçim Butonlarýný iþaretle..
                    // The mapping is reversed: SelRes 0 selects R2, 1 selects R1 and 2 selects R0.
                    // Other values change nothing.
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
                    #endregion
                }

                #endregion

                #region Show Serial Number

                // The serial is shown only once both parts are positive. The checksum is appended
                // as two uppercase hex digits, so 10 becomes "0A".
                if (Osc_Vars.serial_nm > 0 && Osc_Vars.serial_cs > 0)
                    toolStripStatusLabel_SN.Text = "SN: " + Osc_Vars.company_id + Convert.ToString(Osc_Vars.HW_num) + Convert.ToString(Osc_Vars.product_id) + Convert.ToString(Osc_Vars.serial_nm) + Osc_Vars.serial_cs.ToString("X2");

                #endregion


                error_code = 15;
                // The data and cursor-sample series are rebuilt on every cycle. Series 12 and 13
                // are left alone because chart1_MouseMove draws them.
                chart1.Series[0].Points.Clear();
                chart1.Series[1].Points.Clear();
                chart1.Series[8].Points.Clear();
                chart1.Series[9].Points.Clear();
                chart1.Series[11].Points.Clear();

                #region XY veya XT Grafiðinde Göstermek Ýçin Gerekn Data control Ediliyor.
                // XT shows series 8 and 9 over time. XY shows series 0 and, in OPC mode, shows
                // series 1 only once opc_flag has reached opc_meas.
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
                        if (Osc_Vars.opc_flag >= Osc_Vars.opc_meas)
                            chart1.Series[1].Enabled = true;
                        else
                            chart1.Series[1].Enabled = false;
                    }

                    chart1.Series[8].Enabled = false;
                    chart1.Series[9].Enabled = false;
                    label17.Visible = false;
                    label22.Visible = false;
                }
                #endregion

                #region XY Grafiðinde Yatay ve Dikey Cizgilerin Koordinat Deðerlerini Bulmak Ýçin For Ýçinde Olmasý Gerekiyor.(512 Tabi)(DUAL YAPINCA ARAYA GÝRÝPLER)
                // A sample is plotted only when its values are above zero, so zero entries leave
                // gaps rather than points at the origin.
                for (uint a = 0; a < 512; a++)
                {
                    #region CH1 channel update for XY
                    if (Osc_Vars.CH1_Val[a] > 0 && Osc_Vars.CH2_Val[a] > 0 && rb_xy.Checked)
                        chart1.Series[0].Points.AddXY(Osc_Vars.CH1_Val[a], Osc_Vars.CH2_Val[a]);
                    #endregion

                    #region CH2 channel update for XY
                    if (Osc_Vars.CH21_Val[a] > 0 && Osc_Vars.CH22_Val[a] > 0 && rb_xy.Checked)
                        chart1.Series[1].Points.AddXY(Osc_Vars.CH21_Val[a], Osc_Vars.CH22_Val[a]);
                    #endregion

                    #region CH1 CH2 channel update for XT
                    if (Osc_Vars.CH1_Val[a] > 0 && rb_xt.Checked)
                    {
                        // In XT mode, the sample index is scaled by 8, so 512 samples span x =
                        // 0..4088, the same range the cursor uses.
                        chart1.Series[8].Points.AddXY(a * 8, Osc_Vars.CH1_Val[a]);
                        // The second channel's XT point is added under the first channel's
                        // non-zero test, so both traces keep the same x positions.
                        chart1.Series[9].Points.AddXY(a * 8, Osc_Vars.CH2_Val[a]);
                    }
                    #endregion


                    // The sample under the cursor is the one whose index equals cursor_x / 8. It
                    // is marked only while series 10 is enabled.
                    if (a == (Osc_Vars.cursor_x / 8) && chart1.Series[10].Enabled == true)
                    {
                        chart1.Series[11].Points.AddXY(Osc_Vars.cursor_x, Osc_Vars.CH1_Val[a]);
                        chart1.Series[11].Points.AddXY(Osc_Vars.cursor_x, Osc_Vars.CH2_Val[a]);
                        // A raw value is centred on 2048 and scaled by the range's table entry.
                        // For example, raw 3072 with an entry of 10 gives (1024 × 10) / 2048 =
                        // 5.00 V.
                        label17.Text = "V1= " + string.Format("{0:N2}", (Osc_Vars.CH1_Val[a] - 2048) * (signal_volt_table[Osc_Vars.CH1VoltDiv]) / 2048f) + "V";
                        // The centred voltage is divided by the selected resistor plus
                        // out_resistor. The labels below treat the result as mA.
                        double volt = ((Osc_Vars.CH2_Val[a] - 2048) * signal_volt_table[Osc_Vars.CH1VoltDiv]) / (resistor_table[Osc_Vars.SelRes] + Osc_Vars.out_resistor) / 2048f;
                        // The precision depends on magnitude: at least 10 gives one decimal, 1 to
                        // 10 gives two, and below 1 the value is multiplied by 1000 and shown as
                        // whole uA.
                        if ((Math.Abs(Math.Abs((double)(volt)))) >= 10)
                            label22.Text = "I1= " + string.Format("{0:N1}", volt) + "mA";
                        if ((Math.Abs(Math.Abs((double)(volt)))) >= 1 && (Math.Abs(Math.Abs((double)(volt)))) < 10)
                            label22.Text = "I1= " + string.Format("{0:N2}", volt) + "mA";
                        if ((Math.Abs(Math.Abs((double)(volt)))) < 1)
                            label22.Text = "I1= " + string.Format("{0:N0}", volt * 1000) + "uA";
                    }
                }
                #endregion
            }
            catch (Exception) // hata yönetimi
            {
                // The exception is not rethrown, so the rest of this cycle, including the chart
                // redraw, is skipped and the dialog shows the last step reached.
                MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
                if (MessageBox.Show("Error code: #" + Convert.ToString(error_code), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.OK)
                {
                }
            }
        }

        #region chart1_MouseMove
        /// <summary>
        /// Dragging with the left button moves the crosshair, but not while voltage scan is on.
        /// Coordinates are recalculated only when cursor_flag is 1; otherwise the stored values are
        /// redrawn.
        /// </summary>
        private void chart1_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && Osc_Vars.Scan == 0)
            {
                if (Osc_Vars.cursor_flag == 1)
                {
                    // Pixels are mapped onto 0..4100 with Y inverted so the top edge is the
                    // maximum. For example, e.X at half of chart_w gives 2050.
                    Osc_Vars.cursor_x = (e.X * 4100) / Osc_Vars.chart_w;
                    Osc_Vars.cursor_y = 4100 - (e.Y * 4100) / Osc_Vars.chart_h;
                }
                if (Osc_Vars.cursor_x > 4100)
                    Osc_Vars.cursor_x = 4100;
                if (Osc_Vars.cursor_x < 0)
                    Osc_Vars.cursor_x = 0;
                if (Osc_Vars.cursor_y > 4100)
                    Osc_Vars.cursor_y = 4100;
                if (Osc_Vars.cursor_y < 0)
                    Osc_Vars.cursor_y = 0;
                chart1.Series[12].Points.Clear();
                // Series 12 is the vertical line and series 13 the horizontal one. Each is drawn
                // across 0..4095.
                chart1.Series[12].Points.AddXY(Osc_Vars.cursor_x, 0);
                chart1.Series[12].Points.AddXY(Osc_Vars.cursor_x, 4095);
                chart1.Series[13].Points.Clear();
                chart1.Series[13].Points.AddXY(0, Osc_Vars.cursor_y);
                chart1.Series[13].Points.AddXY(4095, Osc_Vars.cursor_y);
                // The series Name doubles as the legend readout and changes on every move, so
                // these series are reached here by index. The conversions match the ones in
                // DrawChart's cursor readout.
                chart1.Series[12].Name = "Volt= " + string.Format("{0:N2}", (Osc_Vars.cursor_x - 2048) * (signal_volt_table[Osc_Vars.CH1VoltDiv]) / 2048f) + "V";
                double current = ((Osc_Vars.cursor_y - 2048) * signal_volt_table[Osc_Vars.CH1VoltDiv]) / (resistor_table[Osc_Vars.SelRes] + Osc_Vars.out_resistor) / 2048f;
                if ((Math.Abs(Math.Abs((double)(current)))) >= 10)
                    chart1.Series[13].Name = "Cur.= " + string.Format("{0:N1}", current) + "mA";
                if ((Math.Abs(Math.Abs((double)(current)))) >= 1 && (Math.Abs(Math.Abs((double)(current)))) < 10)
                    chart1.Series[13].Name = "Cur.= " + string.Format("{0:N2}", current) + "mA";
                if ((Math.Abs(Math.Abs((double)(current)))) < 1)
                    chart1.Series[13].Name = "Cur.= " + string.Format("{0:N0}", current * 1000) + "uA";
            }
        }
        #endregion

        #region Cihaz baðlý kontrolü yapan timer.
        /// <summary>
        /// Controls are disabled while disconnected and re-enabled on reconnect, so the interface
        /// reflects the link state without waiting for a draw cycle.
        /// </summary>
        private void timer_Device_Check_Tick(object sender, EventArgs e)
        {

            #region Main Control Deðiþkenlerinin bu alandan uptade edilmesi lazým. Yoksa Arayüz baðlantý kesilip gelince eski halinde kalýr.
            if (Osc_Vars.DeviceConnected == false)
            {
                tabControl1.Enabled = false;
                chart1.Enabled = false;
                panel1.BackColor = SystemColors.Control;
                button1.Enabled = false;
                

            }
            else
            {
                if (tabControl1.Enabled == false) tabControl1.Enabled = true;
                if (chart1.Enabled == false) chart1.Enabled = true;
                if (button1.Enabled == false) button1.Enabled = true;
            }

            // Counting ComTimeout down to zero lets DrawChart resume copying device-reported
            // settings into the controls.
            if (Osc_Vars.ComTimeout > 0) Osc_Vars.ComTimeout--;


            ThreadSafe(delegate
            {
            });
            RefreshPcAutoModeState();
            #endregion
            
        }

        #endregion

        #region Update Status Bar block, OnDeviceNotifyEvent eventi..
        /// <summary>
        /// On the first connected pass with a known serial, the update check runs once, and
        /// update_flag stops it repeating. On later passes, the "New Update Available" banner
        /// clears its flag unless tab 2 is open, so it shows for only one pass otherwise.
        /// </summary>
        private void UpdateStatusBar(object sender, EventArgs e)
        {
            if (Osc_Vars.DeviceConnected)
            {
                if (Osc_Vars.update_flag == false && Osc_Vars.serial_nm > 0)
                {
                    toolStripStatusLabel_Conn_Status.Text = "Checking updates...";
                    toolStripStatusLabel_Conn_Status.BackColor = Color.Yellow;
                    // This forces the yellow status text to paint before btn_update_Click runs on
                    // the same thread.
                    statusStrip.Update();
                    btn_update_Click(sender, e);
                    if (Osc_Vars.update_available_flag)
                    {
                        // When an update was found, the window switches to tab 2 so the update
                        // group is in view.
                        tabControl1.SelectedIndex = 2;
                        tabControl1.Update();
                    }
                    Osc_Vars.update_flag = true;
                }
                else
                {
                    if (Osc_Vars.update_available_flag == true)
                    {
                        toolStripStatusLabel_Conn_Status.Text = "New Update Available";
                        toolStripStatusLabel_Conn_Status.BackColor = Color.Lime;
                        gb_update.Visible = true;
                        if (tabControl1.SelectedIndex != 2)
                            Osc_Vars.update_available_flag = false;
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
        /// Any notify event whose product and vendor IDs match reruns Device.Connect and stores its
        /// result as the connection state. Exceptions are swallowed so a failing notification does
        /// not escape the handler.
        /// </summary>
        private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {

            try
            {
                if (e.Device.IdProduct == 0x5750 && e.Device.IdVendor == 0x483)
                {
                    Osc_Vars.DeviceConnected = Device.Connect();
                }
            }
            catch (Exception) // hata yönetimi
            {
            }
        }

        #endregion
        private void comboBox_Trig_SelectedIndexChanged(object sender, EventArgs e)
        {

        }


        private void timer1_Tick(object sender, EventArgs e)
        {
            // Each tick adds one to DataReceiveTimeOut.
            Osc_Vars.DataReceiveTimeOut++;
        }

        private void numericUpDown_Trig_Voltage_MouseDown_1(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// The chart is captured by copying screen pixels at the form's position plus the chart's
        /// offset, so whatever is on screen over that area ends up in the image.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Bitmap bmp;
            //Get a graphics object from the panel
            Graphics g = this.chart1.CreateGraphics();
            Size s = chart1.Size;
            s.Height += 8;
            s.Width += 8;


            //Create a bitmap object the size of the panel
            bmp = new Bitmap(s.Width, s.Height, g);

            //Create a graphics object from the bitmap object
            Graphics memoryGraphics = Graphics.FromImage(bmp);

            //Copy data from the panel into the bitmap item in memory
            memoryGraphics.CopyFromScreen(this.Location.X + chart1.Location.X + 4, this.Location.Y + chart1.Location.Y + 27, 0, 0, s);
            memoryGraphics.Dispose();
            g.Dispose();
            label4.Visible = false;
            label20.Visible = false;
            label21.Visible = false;

            //Show a save dialog box.
            SaveFileDialog dialog = new SaveFileDialog();
            // FilterIndex is 1-based and follows this filter order: 1 is JPEG, 2 is BMP, 3 is GIF
            // and 4 is PNG.
            dialog.Filter = "JPeg Image|*.jpg|Bitmap Image|*.bmp|Gif Image|*.gif|Png Image|*.png";
            dialog.Title = "Save an Image File";
            dialog.ShowDialog();
            // A cancelled dialog leaves FileName empty, so nothing is written. The bitmap is
            // disposed in both cases.
            if (dialog.FileName != "")
            {
                FileStream fs = (System.IO.FileStream)dialog.OpenFile();
                switch (dialog.FilterIndex)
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
            bmp.Dispose();
        }

        /// <summary>
        /// PointToScreen treats the bounds location as a client point of the control itself, which
        /// offsets it twice. Subtracting Location brings the origin back to the control's own
        /// screen corner before copying a region of its size to a PNG.
        /// </summary>
        private void capture(Control ctrl, string fileName)
        {


            Rectangle r = ctrl.Bounds;
            Point p = ctrl.PointToScreen(r.Location);

            Bitmap b = new Bitmap(r.Width, r.Height);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.CopyFromScreen(new Point(p.X - ctrl.Location.X, p.Y - ctrl.Location.Y),
                                 Point.Empty, r.Size);
            }

            b.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            b.Dispose();
        }

    }
}
