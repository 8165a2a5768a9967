/*
 * Tests how the form turns probe curves into component values and compare verdicts. Two tests read
 * components from a Ct22xDevice. The rest fill Osc_Vars' sample arrays with Fill's sines and call
 * DrawChart, calculate_RLC, show_values or compare_signals directly, so the inputs are exact and
 * no device timing is involved. playSound is replaced by a delegate that records each sound
 * request, so audio can be checked by counting entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Ct22xStandIn;
using UsbHid.USB.Classes.Messaging;
using Xunit;

namespace PC_Scope.Tests
{
    public class MeasurementTests
    {
        [Fact]
        public void ProbeOneReadsTheComponentsValue()
        {
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Probe1 = "C:1u" });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            try
            {
                Form1.PcScopeClass vars = Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars");
                // Built with string.Format, so the expected text uses the same current-culture
                // number format as the form's labels.
                string uF = string.Format("C1= {0:N2}uF", 1.0), kOhm = string.Format("R1= {0:N2}k\u03a9", 1.0);
                Assert.True(Ui.WaitFor(() => Ui.Get<Label>(form, "labelCap").Text == uF));
                Ui.Run(() =>
                {
                    // 1 µF is accepted within ±2%. A capacitor's phase must lie near -90°, while
                    // the 1k resistor below must lie near 0°.
                    Assert.InRange(vars.Cap[0], 0.98e-6, 1.02e-6);
                    Assert.InRange(vars.Phase[0], -91.0, -89.0);
                    Assert.StartsWith("Ph1= -9", Ui.Get<Label>(form, "labelPh").Text);
                });
                device.SetProbe(1, "R:1k");
                Assert.True(Ui.WaitFor(() => Ui.Get<Label>(form, "labelRes").Text == kOhm));
                Ui.Run(() => Assert.InRange(vars.Phase[0], -1.0, 1.0));
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        [Fact]
        public void DualProbesWithTheSameComponentPass()
        {
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Probe1 = "R:1k", Probe2 = "R:1k" });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            List<bool> sounds = new List<bool>();
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<bool>(form, "hasDeviceHeader")));
                Ui.Run(() =>
                {
                    // Set before Compare and audio are switched on, so the first verdict's sound
                    // is already recorded.
                    Ui.Set(form, "playSound", (Action<bool>)(s => sounds.Add(s)));
                    Ui.Get<CheckBox>(form, "checkBoxCompare").Checked = true;
                    Ui.Get<CheckBox>(form, "cbAudio").Checked = true;
                    Ui.Call(form, "SendDeviceCommand", new CommandMessage(0xFF, new byte[] { 1 }));
                });
                Panel panel = Ui.Get<Panel>(form, "panel1");
                Label result = Ui.Get<Label>(form, "labelHar");
                Assert.True(Ui.WaitFor(() => panel.BackColor == Color.Lime, 15000));
                Assert.StartsWith("Impedance difference : %", Ui.Run(() => result.Text));
                Assert.Equal(new[] { true }, Ui.Run(() => sounds.ToArray()));

                // With probe 2 open, the comparison gives way to a prompt asking for components on
                // both channels.
                device.SetProbe(2, "open");
                Assert.True(Ui.WaitFor(() => result.Text == "Connect components to both channels"));
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        // A sine of the given amplitude (counts) and phase (degrees) around 2048, one period.
        private static void Fill(short[] samples, double amplitude, double degrees)
        {
            // Index 128 with 0° gives sin(π/2) = 1, so 2048 + amplitude. Amplitude 2047 therefore
            // spans 1 to 4095, amplitude 0 is a flat 2048, and 180° inverts the wave.
            for (int i = 0; i < 512; i++)
                samples[i] = (short)Math.Round(2048 + amplitude * Math.Sin(2 * Math.PI * i / 512 + degrees * Math.PI / 180));
        }

        // A live dual pair of resistor curves (voltage amplitude v, current amplitude i per probe),
        // drawn `draws` times as DrawChart does on each taken pair. Runs on the UI thread.
        private static void Draw(Form1 form, double v1, double i1, double v2, double i2, int draws)
        {
            // These fields and compareLivePair are set again on every call, so DrawChart treats
            // the arrays as a fresh live dual pair to compare.
            Form1.PcScopeClass vars = Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars");
            Fill(vars.CH1_Val, v1, 0); Fill(vars.CH2_Val, i1, 0);
            Fill(vars.CH21_Val, v2, 0); Fill(vars.CH22_Val, i2, 0);
            vars.Dual_Mode = vars.Dual_Mode2 = 1;
            vars.SelRes = 1; vars.TimeDiv = 1; vars.out_resistor = 0.01;
            vars.ComTimeout = 1;
            Ui.Set(form, "compareLivePair", true);
            Ui.Get<CheckBox>(form, "checkBoxCompare").Checked = true;
            for (int n = 0; n < draws; n++) Ui.Call(form, "DrawChart");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerdictComesOnTheFifteenthDrawOnceAndSoundsOnlyWithAudio(bool audio)
        {
            Form1 form = Ui.OpenForm();
            try
            {
                List<bool> sounds = new List<bool>();
                Color[] colors = Ui.Run(() =>
                {
                    Ui.Set(form, "playSound", (Action<bool>)(s => sounds.Add(s)));
                    Ui.Get<CheckBox>(form, "cbAudio").Checked = audio;
                    Panel panel = Ui.Get<Panel>(form, "panel1");
                    // After 14 draws the panel still has its default color, and the 15th draw
                    // turns it Lime. The 30 draws after that must not add a second sound.
                    Draw(form, 1000, 1000, 1000, 1000, 14);
                    Color waiting = panel.BackColor;
                    Draw(form, 1000, 1000, 1000, 1000, 1);
                    Color judged = panel.BackColor;
                    Draw(form, 1000, 1000, 1000, 1000, 30);
                    return new[] { waiting, judged };
                });
                Assert.Equal(SystemColors.Control, colors[0]);
                Assert.Equal(Color.Lime, colors[1]);
                Assert.Equal(audio ? new[] { true } : new bool[0], sounds.ToArray());
            }
            finally { Ui.Run(() => form.Close()); }
        }

        [Fact]
        public void UnlikePairFailsTheSameWhicheverProbeIsLarger()
        {
            Form1 form = Ui.OpenForm();
            try
            {
                double[] scores = Ui.Run(() =>
                {
                    Form1.PcScopeClass vars = Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars");
                    // Probe 1 sees 1000 over 1000 and probe 2 1200 over 600, twice the ratio.
                    // Swapping the probes must give the same score to six decimal places.
                    Draw(form, 1000, 1000, 1200, 600, 15);
                    double first = vars.compare_result[3];
                    Draw(form, 1200, 600, 1000, 1000, 15);
                    Assert.Equal(Color.Red, Ui.Get<Panel>(form, "panel1").BackColor);
                    Assert.StartsWith("Impedance difference : %5", Ui.Get<Label>(form, "labelHar").Text);
                    return new[] { first, vars.compare_result[3] };
                });
                Assert.InRange(scores[0], 50, 65);
                Assert.Equal(scores[0], scores[1], 6);
            }
            finally { Ui.Run(() => form.Close()); }
        }

        [Fact]
        public void DualKeepsTheProbeTwoCurveAfterXt()
        {
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Probe1 = "C:1u", Probe2 = "R:1k" });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            try
            {
                // Series 1 carries probe 2's curve.
                Series probe2 = Ui.Run(() => Ui.Get<Chart>(form, "chart1").Series[1]);
                Assert.True(Ui.WaitFor(() => Ui.Get<bool>(form, "hasDeviceHeader")));
                Ui.Run(() => { Ui.Get<CheckBox>(form, "checkBoxCompare").Checked = false; Ui.Get<RadioButton>(form, "rb_dual").Checked = true; });
                Assert.True(Ui.WaitFor(() => probe2.Points.Count > 100), "no probe-2 curve in dual");
                string kOhm = string.Format("R2= {0:N2}k\u03a9", 1.0);
                Assert.True(Ui.WaitFor(() => Ui.Get<Label>(form, "labelRes2").Text == kOhm), "probe-2 values not read with Compare off");
                // XT disables probe 2's series and empties it. Going back to XY must bring the
                // curve back rather than leave it lost.
                Ui.Run(() => Ui.Get<RadioButton>(form, "rb_xt").Checked = true);
                Assert.True(Ui.WaitFor(() => !probe2.Enabled && probe2.Points.Count == 0));
                Ui.Run(() => Ui.Get<RadioButton>(form, "rb_xy").Checked = true);
                Assert.True(Ui.WaitFor(() => probe2.Enabled && probe2.Points.Count > 100), "probe-2 curve lost after XT");
                Ui.Run(() => Ui.Get<RadioButton>(form, "rb_xt").Checked = true);
                Assert.True(Ui.WaitFor(() => !probe2.Enabled));
                // Single mode must hide the probe-2 value labels.
                Ui.Run(() => Ui.Get<RadioButton>(form, "rb_single").Checked = true);
                Assert.True(Ui.WaitFor(() => !Ui.Get<Label>(form, "labelRes2").Visible), "probe-2 labels left in single");
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        [Fact]
        public void ZeroRmsCurvesGiveOpenShortAndNoNaN()
        {
            Form1 form = Ui.OpenForm();
            try
            {
                Ui.Run(() =>
                {
                    Form1.PcScopeClass vars = Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars");
                    Ui.Get<RadioButton>(form, "rb_dual").Checked = true;
                    // A flat channel has zero RMS. On probe 1 that is the current, so no current
                    // flows; on probe 2 it is the voltage, so no voltage appears.
                    Fill(vars.CH1_Val, 2047, 0); Fill(vars.CH2_Val, 0, 0);     // probe 1 open: no current
                    Fill(vars.CH21_Val, 0, 0); Fill(vars.CH22_Val, 2047, 0);   // probe 2 short: no voltage
                    Ui.Call(form, "calculate_RLC", 1);
                    Ui.Call(form, "calculate_RLC", 0);
                    Ui.Call(form, "show_values");
                    Assert.Equal("R1= Open", Ui.Get<Label>(form, "labelRes").Text);
                    Assert.Equal("R2= Short", Ui.Get<Label>(form, "labelRes2").Text);
                    // Both flags stay 0 for the open and short cases.
                    Assert.Equal(new byte[] { 0, 0 }, vars.sesFlag);
                    // Every result here is an exact number, so none of these cases may give NaN.
                    Assert.Equal(0.0, (double)Ui.Call(form, "compare_signals", 0));
                    Assert.Equal(0.0, (double)Ui.Call(form, "compare_signals", 1));
                    // With probe 2's current flat as well, both of its channels are flat and the
                    // result is 1.0.
                    Fill(vars.CH22_Val, 0, 0);
                    Assert.Equal(1.0, (double)Ui.Call(form, "compare_signals", 1));
                    // Probe 2's voltage is now an inverted 500-count sine, yet compare_signals
                    // with 0 still gives 0.0.
                    Fill(vars.CH21_Val, 500, 180);
                    Assert.Equal(0.0, (double)Ui.Call(form, "compare_signals", 0));
                });
            }
            finally { Ui.Run(() => form.Close()); }
        }
    }
}
