/*
 * Exercises the PC-side Auto mode of Form1 against a device reached over a local port, and the
 * analysis classes behind it. The end-to-end tests share three helpers. Open starts a device with
 * the given probe components and a form connected to its port. StartAuto picks a probe mode and
 * the compare choice, then checks Auto. Status reads the Auto label. Every such test closes the
 * form and stops the device in finally, so a failed assertion leaves neither running. The last
 * tests build curves with Trace and feed them straight to the settings, command queue, OPC capture
 * and scan history classes, with no form at all.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ct22xStandIn;
using Xunit;

namespace PC_Scope.Tests
{
    public class PcAutoTests
    {
        /// <summary>A stand-in device with probe 1 and 2 set, and a form linked to it showing a live curve.</summary>
        static Form1 Open(out Ct22xDevice device, string probe1, string probe2 = "open")
        {
            // Components are given as strings such as "R:1k" or "open". Probe 2 defaults to open,
            // so single-probe tests see nothing on it.
            device = Ui.StartDevice(new Ct22xOptions { Probe1 = probe1, Probe2 = probe2 });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            // The Auto checkbox becomes enabled only once the form is linked to the device.
            // Asserting it here makes a connection problem fail at this point rather than in a
            // later step.
            Assert.True(Ui.WaitFor(() => Ui.Get<CheckBox>(form, "checkBoxPcAuto").Enabled));
            return form;
        }

        /// <summary>
        /// Tests compare this label with exact strings, so any rewording of the form's status texts
        /// breaks them.
        /// </summary>
        static string Status(Form1 form) { return Ui.Run(() => Ui.Get<Label>(form, "labelPcAuto").Text); }

        /// <summary>
        /// Auto is checked last, so when it starts the probe mode and compare choice are already
        /// set.
        /// </summary>
        static void StartAuto(Form1 form, string probeButton, bool compare)
        {
            Ui.Run(() =>
            {
                Ui.Get<RadioButton>(form, probeButton).Checked = true;
                Ui.Get<CheckBox>(form, "checkBoxCompare").Checked = compare;
                Ui.Get<CheckBox>(form, "checkBoxPcAuto").Checked = true;
            });
        }

        [Fact]
        public void SingleProbeSearchLocksAResistorAtOneKilohmAnd100Hz()
        {
            Ct22xDevice device;
            Form1 form = Open(out device, "R:1k");
            try
            {
                // The stand-in starts at 1 kOhm / 100 Hz: the search first sends the start range.
                StartAuto(form, "rb_single", false);
                // Device ids here are not search ordinals: resistor id 0 with frequency id 3 is
                // what FromDevice(3, 3, 0) maps to the start range in the settings test below.
                Assert.True(Ui.WaitFor(() => device.ResistorId == 0 && device.FrequencyId == 3));
                Assert.True(Ui.WaitFor(() => Status(form) == "Resistor locked", 20000));
                // For a 1 kOhm resistor the search settles on resistor id 1 and frequency id 1.
                Assert.Equal(1, device.ResistorId);
                Assert.Equal(1, device.FrequencyId);
                // The lock is also shown by the label turning dark green.
                Assert.Equal(Color.DarkGreen, Ui.Run(() => Ui.Get<Label>(form, "labelPcAuto").ForeColor));
                // A coil that reads as open through 48 Ohm at 2 kHz keeps its lock.
                device.SetProbe(1, "L:1");
                // Probe 1 is swapped to a coil while Auto keeps running, so the search has to
                // leave the resistor lock and settle again, here on frequency id 3 and voltage id
                // 1.
                Assert.True(Ui.WaitFor(() => Status(form) == "Inductor locked" && device.FrequencyId == 3 && device.VoltageId == 1, 20000));
                // The status must stay "Inductor locked" for the whole wait. A search that keeps
                // retuning on the coil's open-looking reading fails this assertion.
                Assert.False(Ui.WaitFor(() => Status(form) != "Inductor locked", 4000), "inductor lock lost");
                // Losing the device ends Auto.
                device.Unplug();
                // Auto has to turn itself off when the device goes; nothing in the test unchecks
                // it.
                Assert.True(Ui.WaitFor(() => !Ui.Get<CheckBox>(form, "checkBoxPcAuto").Checked));
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        [Fact]
        public void TwoProbesWithTheSameComponentGiveOneLatchedPass()
        {
            Ct22xDevice device;
            Form1 form = Open(out device, "R:1k", "R:1k");
            int passes = 0, fails = 0;
            try
            {
                Ui.Run(() =>
                {
                    // playSound is replaced by a counter, so each pass or fail result is counted
                    // instead of played. Audio is turned on so the sound path runs at all.
                    Ui.Set(form, "playSound", (Action<bool>)(passed => { if (passed) passes++; else fails++; }));
                    Ui.Get<CheckBox>(form, "cbAudio").Checked = true;
                });
                StartAuto(form, "rb_dual", true);
                // Dual mode with compare puts the device in probe mode 1.
                Assert.True(Ui.WaitFor(() => device.ProbeMode == 1));
                // A lime panel is the pass colour for two matching components; the red panel in
                // the next test is the fail colour.
                Assert.True(Ui.WaitFor(() => Ui.Get<Panel>(form, "panel1").BackColor == Color.Lime, 30000));
                // Waiting a further second lets more curves arrive. The counts must still be one
                // pass and no fail, which shows the result is latched rather than reported for
                // every curve.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(new[] { 1, 0 }, Ui.Run(() => new[] { passes, fails }));
                Ui.Run(() =>
                {
                    // In compare the harmonic label is reused for the impedance difference, and
                    // the status bar names the dual Auto mode.
                    Assert.StartsWith("Impedance difference : %", Ui.Get<Label>(form, "labelHar").Text);
                    Assert.Equal("Dual Mode - Auto", Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_DM").Text);
                });
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        [Fact]
        public void OneProbeComparisonTakesAReferenceThenScoresTheTestComponent()
        {
            Ct22xDevice device;
            Form1 form = Open(out device, "R:1k");
            Func<string> har = () => Ui.Get<Label>(form, "labelHar").Text;
            try
            {
                // Choosing OPC by hand first puts the device in probe mode 2, its own comparison
                // mode.
                Ui.Run(() => Ui.Get<RadioButton>(form, "rb_opc").Checked = true);
                Assert.True(Ui.WaitFor(() => device.ProbeMode == 2));
                StartAuto(form, "rb_opc", true);
                // Auto runs OPC itself on the single-probe stream.
                Assert.True(Ui.WaitFor(() => device.ProbeMode == 0));
                // The reference is taken from the 1 kOhm resistor on probe 1, and the form then
                // asks for the probe to be lifted.
                Assert.True(Ui.WaitFor(() => har() == "Reference ready; lift probe", 20000));
                device.SetProbe(1, "open");
                // An open reading after the capture is taken as the lift, which moves the flow on
                // to waiting for the test component.
                Assert.True(Ui.WaitFor(() => har() == "Connect test component"));
                device.SetProbe(1, "R:2.2k");
                // A 2.2 kOhm part against the 1 kOhm reference is a fail, so the panel turns red.
                Assert.True(Ui.WaitFor(() => Ui.Get<Panel>(form, "panel1").BackColor == Color.Red));
                Assert.StartsWith("Impedance difference : %", Ui.Run(har));
                // Turning Auto off hands OPC back to the device.
                Ui.Run(() => Ui.Get<CheckBox>(form, "checkBoxPcAuto").Checked = false);
                Assert.True(Ui.WaitFor(() => device.ProbeMode == 2));
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        [Fact]
        public void UnavailableReasonsComeInOrderAndStopAuto()
        {
            // No device address is given, so the connection reason is the last one left once the
            // mode checkboxes are cleared.
            Form1 form = Ui.OpenForm();
            try
            {
                Ui.Run(() =>
                {
                    Ui.Get<CheckBox>(form, "checkBoxAT").Checked = true;
                    Ui.Get<CheckBox>(form, "checkBoxDB").Checked = true;
                    // Reasons have a fixed priority: Database Auto Test first, then Database Mode,
                    // then the missing device. A reason shows only when every one before it is
                    // clear.
                    Assert.Equal("Database Auto Test is on", Ui.Call(form, "PcAutoUnavailableReason"));
                    Ui.Get<CheckBox>(form, "checkBoxAT").Checked = false;
                    Assert.Equal("Database Mode is on", Ui.Call(form, "PcAutoUnavailableReason"));
                    Ui.Get<CheckBox>(form, "checkBoxDB").Checked = false;
                    Assert.Equal("Connect CT220S / CT221L", Ui.Call(form, "PcAutoUnavailableReason"));
                });
            }
            finally { Ui.Run(() => form.Close()); }

            Ct22xDevice device;
            // With probe 1 open, a running Auto reports "Open circuit" rather than a lock.
            form = Open(out device, "open");
            try
            {
                StartAuto(form, "rb_single", false);
                Assert.True(Ui.WaitFor(() => Status(form) == "Open circuit", 20000));
                Ui.Run(() => Ui.Get<CheckBox>(form, "checkBoxDB").Checked = true);
                // Turning Database Mode on while Auto runs must uncheck Auto and leave that reason
                // in its status label.
                Assert.True(Ui.WaitFor(() => Status(form) == "Database Mode is on" && !Ui.Get<CheckBox>(form, "checkBoxPcAuto").Checked));
                Ui.Run(() => Ui.Get<CheckBox>(form, "checkBoxDB").Checked = false);
                // Once the blocking mode is cleared, Auto can be started again on the same form.
                StartAuto(form, "rb_single", false);
                Assert.True(Ui.WaitFor(() => Status(form) == "Open circuit", 20000));
                // The device leaving the probe mode Auto set stops it.
                Ui.Run(() => Ui.Call(form, "SendDeviceCommand", new UsbHid.USB.Classes.Messaging.CommandMessage(0xFF, new byte[] { 1 })));
                Assert.True(Ui.WaitFor(() => Status(form) == "Probe mode changed" && !Ui.Get<CheckBox>(form, "checkBoxPcAuto").Checked));
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        /// <summary>One curve of the stand-in's component at the given ordinals, 10 Ohm output resistance.</summary>
        static CtAutoTrace Trace(string component, int v, int f, int r, DateTime time)
        {
            // amp is the signal voltage for voltage ordinal v. rt is the resistor in ohms plus the
            // 10 Ohm output resistance, so a 1 kOhm range gives rt = 1010.
            Component c = Component.Parse(component);
            double amp = Ct22xDevice.SignalVolts[CtAutoSettings.VoltageIds[v]], rt = Ct22xDevice.ResistorKOhm[CtAutoSettings.ResistorIds[r]] * 1000 + 10;
            short[] volts = new short[512], amps = new short[512];
            // 512 samples cover one full period, with phase 2πk/512.
            for (int k = 0; k < 512; k++)
            {
                double vv, a;
                c.Eval(amp, 2 * Math.PI * k / 512, Ct22xDevice.FrequencyHz[f], rt, out vv, out a);
                // Both channels are centred on 2048, and a full-scale swing of amp maps to ±2048.
                // Current is multiplied by rt so that a short, drawing amp/rt, reaches full scale.
                // Values are clamped to 0..4095: a voltage equal to amp gives 4096 and is stored
                // as 4095.
                amps[k] = (short)Math.Max(0, Math.Min(4095, Math.Round(2048 + a * rt / amp * 2048)));
                volts[k] = (short)Math.Max(0, Math.Min(4095, Math.Round(2048 + vv / amp * 2048)));
            }
            // The range passed in is Target(v, f, r), the same one the search would send, so the
            // sample's scaling matches the curve.
            return new CtAutoTrace(volts, amps, CtAutoSettings.Target(v, f, r), 10, time, 0);
        }

        /// <summary>
        /// Each row gives a component, the voltage, frequency and resistor ordinals, and the flags
        /// expected from the analysis. The same part can read differently by range: a 10 Ohm
        /// resistor on the range used for "open" reads as Short, and a 20 nF capacitor at ordinals
        /// 2, 0, 2 reads as Open with a capacitive signal.
        /// </summary>
        [Theory]
        [InlineData("open", 4, 3, 2, "Open")]
        [InlineData("short", 2, 0, 0, "Short")]
        [InlineData("R:1k", 4, 1, 1, "Resistive GoodCurve")]
        [InlineData("R:10", 4, 3, 2, "Short")]
        [InlineData("C:100u", 2, 0, 0, "Capacitive HasCapacitiveSignal")]
        [InlineData("C:20n", 2, 0, 2, "Open HasCapacitiveSignal")]
        [InlineData("L:10m", 2, 3, 0, "Inductive")]
        [InlineData("D", 2, 1, 2, "Diode GoodCurve")]
        [InlineData("Z:5.1", 2, 1, 2, "Diode Zener GoodCurve")]
        public void AnalyzeReadsTheComponentFromItsCurve(string component, int v, int f, int r, string expected)
        {
            CtAutoSample s = Trace(component, v, f, r, DateTime.UtcNow).Sample;
            // Flags are joined in this fixed order with empty ones dropped, so an expected string
            // must list its flags in the same order.
            string flags = string.Join(" ", new[] { s.Open ? "Open" : "", s.Short ? "Short" : "", s.Diode ? "Diode" : "", s.Zener ? "Zener" : "",
                s.Resistive ? "Resistive" : "", s.Capacitive ? "Capacitive" : "", s.HasCapacitiveSignal ? "HasCapacitiveSignal" : "",
                s.Inductive ? "Inductive" : "", s.GoodCurve ? "GoodCurve" : "" }.Where(x => x != ""));
            Assert.Equal(expected, flags);
            // The resistance must be within 1% of 1 kOhm. The phase must be within 0.05 rad of
            // -π/2 for a capacitor and +π/2 for an inductor.
            if (s.Resistive) Assert.InRange(s.Resistance, 990, 1010);
            if (s.Capacitive) Assert.InRange(s.Phase, -Math.PI / 2 - 0.05, -Math.PI / 2 + 0.05);
            if (s.Inductive) Assert.InRange(s.Phase, Math.PI / 2 - 0.05, Math.PI / 2 + 0.05);
        }

        [Fact]
        public void SettingsMapDeviceIdsAndKeepResistor0BelowVoltage3()
        {
            // FromDevice takes device ids in the order voltage, frequency, resistor.
            CtAutoSettings start = CtAutoSettings.FromDevice(3, 3, 0);
            Assert.True(start.Same(CtAutoSettings.StartRange));
            // Several device ids can map to ordinal 0: voltage 4, frequency 0 and resistor 2 all
            // give ordinal 0.
            CtAutoSettings low = CtAutoSettings.FromDevice(4, 0, 2);
            Assert.Equal(new[] { 0, 0, 0 }, new[] { low.Voltage, low.Frequency, low.Resistor });
            // An id beyond the table gives null rather than a clamped range: voltage 5, frequency
            // 4 or resistor 3.
            Assert.Null(CtAutoSettings.FromDevice(5, 0, 0));
            Assert.Null(CtAutoSettings.FromDevice(0, 4, 0));
            Assert.Null(CtAutoSettings.FromDevice(0, 0, 3));
            // Target keeps resistor 0 below voltage 3. Voltage 4 with resistor 0 is pulled down to
            // 2, while voltage 4 with resistor 1 stays at 4.
            Assert.Equal(2, CtAutoSettings.Target(4, 3, 0).Voltage);
            Assert.Equal(4, CtAutoSettings.Target(4, 3, 1).Voltage);
            // A range read from the device may hold resistor 0 above voltage 2: with the voltage
            // already there, the queue sets the resistor instead of resending the voltage.
            CtAutoCommandQueue queue = new CtAutoCommandQueue();
            queue.Begin(CtAutoSettings.FromDevice(3, 0, 2));
            CtAutoCommand command = queue.Next(start, DateTime.UtcNow);
            // The first command toward the start range has code 0xFB and value 2. Both bytes are
            // widened to int before comparing.
            Assert.Equal(new[] { 0xFB, 2 }, new[] { command.Code, command.Value }.Select(b => (int)b));
        }

        [Fact]
        public void OpcCaptureTakesTheTwelfthGoodCurveThenFollowsLiftAndTouch()
        {
            // Update takes three flags and a time. In this test a false second flag stands for a
            // clipped curve and a false third flag for a lifted probe.
            CtOpcAutoCapture opc = new CtOpcAutoCapture();
            DateTime t = new DateTime(2026, 1, 1);
            // Eleven good curves raise no event; the reference is taken only on the twelfth.
            for (int i = 0; i < 11; i++) Assert.Equal(CtOpcAutoEvent.None, opc.Update(true, true, true, t));
            // A clipped curve starts the count again.
            opc.Update(true, false, true, t);
            for (int i = 0; i < 11; i++) opc.Update(true, true, true, t);
            // After the clipped curve reset the count, the same eleven curves reach Flag 11 again.
            Assert.Equal(11, opc.Flag);
            Assert.Equal(CtOpcAutoEvent.Capture, opc.Update(true, true, true, t));
            Assert.True(opc.HasReference);
            Assert.Equal(12, opc.Flag);
            // A lift counts after 200 ms.
            opc.Update(true, true, false, t);
            opc.Update(true, true, false, t.AddMilliseconds(150));
            Assert.Equal(12, opc.Flag);
            opc.Update(true, true, false, t.AddMilliseconds(250));
            Assert.Equal(13, opc.Flag);
            opc.Update(true, true, true, t.AddMilliseconds(300));
            // Touching the probe again counts as the next step, 14.
            Assert.Equal(14, opc.Flag);
            opc.Update(true, true, false, t.AddMilliseconds(400));
            // The second lift starts at 400 ms. At 600 ms, exactly 200 ms later, it counts: the
            // reference is dropped and Flag returns to 0.
            Assert.Equal(CtOpcAutoEvent.Cleared, opc.Update(true, true, false, t.AddMilliseconds(600)));
            Assert.False(opc.HasReference);
            Assert.Equal(0, opc.Flag);
        }

        [Fact]
        public void ScanHistoryScoresProbe1AgainstProbe2OnOtherRangesWhileProbe2IsThere()
        {
            CtAutoScanHistory history = new CtAutoScanHistory();
            DateTime t = new DateTime(2026, 1, 1);
            // a is 1 kOhm on probe 1's range (ordinals 4, 1, 1), and empty is an open probe on the
            // same range.
            CtAutoTrace a = Trace("R:1k", 4, 1, 1, t), empty = Trace("open", 4, 1, 1, t);
            double score;
            string source;
            // An unknown probe-2 trace is no evidence.
            history.ObserveB(empty);
            Assert.False(history.HasB(t));
            // 10 kOhm on probe 1's range, and better scaled on the 10 kOhm range.
            history.ObserveB(Trace("R:10k", 4, 1, 1, t));
            history.ObserveB(Trace("R:10k", 4, 1, 2, t));
            // The live probe-2 curve is empty, so the score comes from history. A 1 kOhm against
            // 10 kOhm pair scores between 89.5 and 90.5, and the source is tagged "[scan]".
            Assert.True(history.Fallback(a, empty, t.AddSeconds(2), out score, out source));
            Assert.Equal("R / R [scan]", source);
            Assert.InRange(score, 89.5, 90.5);
            // A capacitor against the remembered resistor scores the full 100.
            Assert.True(history.Fallback(Trace("C:100u", 2, 0, 0, t), empty, t, out score, out source));
            Assert.Equal(100, score);
            // It holds 5 s after probe 2 was last seen, and a coherent weak signal counts.
            Assert.False(history.HasB(t.AddSeconds(5.1)));
            history.ObserveB(Trace("R:4.7k", 2, 1, 0, t.AddSeconds(4)));
            // A weak 4.7 kOhm reading at 4 s renews the window until at least 9 s.
            Assert.True(history.HasB(t.AddSeconds(9)));
            // Probe 2 gone from the range it was just seen on was lifted: everything goes.
            history.ObserveB(Trace("open", 2, 1, 0, t.AddSeconds(4)));
            // An open reading on the very range where probe 2 was just seen clears the whole
            // history, not only that range.
            Assert.False(history.HasB(t.AddSeconds(4)));
        }
    }
}
