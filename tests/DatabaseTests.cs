/*
 * Drives the form through Database Mode. With a Ct22xDevice feeding both probes, each
 * automatic-test verdict must add one marker to the Form2 board and one row to the PDF report. A
 * second test checks where the report's page break falls using hand-filled rows, and a third walks
 * the curve-edit button through its enable rules. The device-backed tests start the device first
 * and give the form its loopback port. Close runs in finally, so the board, form and device are
 * released even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Ct22xStandIn;
using PdfSharp.Pdf.IO;
using UsbHid.USB.Classes.Messaging;
using Xunit;

namespace PC_Scope.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Points the form's reportPath at a new temp PDF and returns that path, so the test opens
        /// and deletes exactly the file the form wrote. The GUID in N format is 32 hex digits with
        /// no dashes, so parallel or repeated runs never share a file.
        /// </summary>
        private static string ReportPath(Form1 form)
        {
            string path = Path.Combine(Path.GetTempPath(), "db-report-" + Guid.NewGuid().ToString("N") + ".pdf");
            Ui.Set(form, "reportPath", path);
            return path;
        }

        private static void Close(Form1 form, Ct22xDevice device)
        {
            // The board in frm is disposed on its own, because closing it by hand only hides it,
            // as the first test shows. Device is null for tests that run without one.
            Ui.Run(() => { Ui.Get<Form2>(form, "frm").Dispose(); form.Close(); });
            if (device != null) device.Stop();
        }

        [Fact]
        public void EachAutoTestVerdictAddsAMarkerAndAReportEntry()
        {
            // The same 1k resistor on both probes should give a Passed verdict. Probe 1 is later
            // changed to 2.2k to get a Failed one.
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Probe1 = "R:1k", Probe2 = "R:1k" });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<bool>(form, "hasDeviceHeader")));
                string path = Ui.Run(() => ReportPath(form));
                Form1.PcScopeClass vars = Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars");
                Form2 board = Ui.Get<Form2>(form, "frm");
                List<string[]> entries = Ui.Get<List<string[]>>(form, "reportEntries");
                // Compare and dual are needed so both probes' curves are read. Audio is off so the
                // verdicts make no sound.
                Ui.Run(() =>
                {
                    Ui.Get<CheckBox>(form, "checkBoxCompare").Checked = true;
                    Ui.Get<CheckBox>(form, "cbAudio").Checked = false;
                    Ui.Get<RadioButton>(form, "rb_dual").Checked = true;
                });
                // Probe 2's curve, written whole (its last sample too), is the reference that Database Mode keeps.
                Assert.True(Ui.WaitFor(() => vars.CH21_Val[511] != 0 && CtMeasurementMath.HasProbeLoad(vars.CH21_Val, vars.CH22_Val)));
                // Switched on only after the wait above, so Database Mode keeps a finished
                // reference curve and not one still being written.
                Ui.Run(() =>
                {
                    Ui.Get<CheckBox>(form, "checkBoxDB").Checked = true;
                    Ui.Get<CheckBox>(form, "checkBoxAT").Checked = true;
                });
                // Exactly one marker must appear; a count above one would mean the verdict was
                // repeated.
                Assert.True(Ui.WaitFor(() => board.tested_markers.Count == 1, 15000));
                Ui.Run(() =>
                {
                    Assert.True(board.Visible);
                    // The marker ends in 1 for this pass, and the failing verdict below gives
                    // "0,0,0,". A report row holds the test number and the verdict in its first
                    // two columns.
                    Assert.Equal("0,0,1,", board.tested_markers[0]);
                    Assert.Equal(new[] { "Test 1", "Passed" }, new[] { entries[0][0], entries[0][1] });
                    // Closing the board by hand only hides it; the next marker shows it again.
                    board.Close();
                    Assert.False(board.Visible);
                });

                // By the time of the first verdict the report already exists, with one page.
                Assert.Equal(1, PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount);
                // The report is open in a viewer that locks it: the verdict still comes once.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // 2.2k against the kept 1k reference changes the impedance, so the next
                    // verdict fails.
                    device.SetProbe(1, "R:2.2k");
                    Assert.True(Ui.WaitFor(() => board.tested_markers.Count == 2, 15000));
                    System.Threading.Thread.Sleep(1500);
                }
                Ui.Run(() =>
                {
                    Assert.True(board.Visible);
                    Assert.Equal("0,0,0,", board.tested_markers[1]);
                    Assert.Equal(new[] { "Test 2", "Failed" }, new[] { entries[1][0], entries[1][1] });
                    // Two tests, one passed and one failed: the locked report caused no repeated
                    // or lost verdict.
                    Assert.Equal(new[] { 2, 1, 1 }, new[] { vars.database_test_count, vars.database_passed_count, vars.database_failed_count });
                });
                File.Delete(path);
            }
            finally { Close(form, device); }
        }

        [Theory]
        [InlineData(20, 1)]
        [InlineData(21, 2)]
        public void ReportStartsAPageForTheEntryThatNoLongerFits(int count, int pages)
        {
            Form1 form = Ui.OpenForm();
            try
            {
                string path = Ui.Run(() =>
                {
                    string report = ReportPath(form);
                    List<string[]> entries = Ui.Get<List<string[]>>(form, "reportEntries");
                    // Each row has five columns: name, verdict and three empty fields.
                    for (int i = 0; i < count - 1; i++) entries.Add(new[] { "Test " + (i + 1), "Passed", "", "", "" });
                    Ui.Call(form, "pdf_report_process", count - 1);
                    return report;
                });
                Assert.Equal(pages, PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount);
                File.Delete(path);
            }
            finally { Close(form, null); }
        }

        [Fact]
        public void EditCurveNeedsDeviceDatabaseModeOnePointAndAFreshFrame()
        {
            // Only probe 1 is loaded; the rules below concern the captured frame, not a second
            // probe.
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Probe1 = "R:1k" });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            try
            {
                Button edit = Ui.Get<Button>(form, "buttonDatabaseCurveEdit");
                ListView points = Ui.Get<ListView>(form, "listView2");
                CheckBox database = Ui.Get<CheckBox>(form, "checkBoxDB");
                Ui.Run(() =>
                {
                    // The points are picked on the Compare tab.
                    Ui.Get<TabControl>(form, "tabControl1").SelectedIndex = 1;
                    // Two points, so the test can check both the one-selected case and the
                    // two-selected case.
                    points.Items.AddRange(new[] { new ListViewItem("P1"), new ListViewItem("P2") });
                });
                // The rules are only meaningful once the form has captured a frame in
                // databaseCurveFrame.
                Assert.True(Ui.WaitFor(() => Ui.Get<object>(form, "databaseCurveFrame") != null));
                // Each check calls UpdateDatabaseCurveEditButton first, so Enabled reflects the
                // current selection, mode and clock rather than the last refresh.
                Func<bool> enabled = () => { Ui.Call(form, "UpdateDatabaseCurveEditButton"); return edit.Enabled; };

                // One point selected but Database Mode off gives disabled. Turning it on gives
                // enabled, a second selection disables it again, and deselecting P1 restores it.
                Ui.Run(() => points.Items[1].Selected = true);
                Assert.False(Ui.Run(enabled));
                Ui.Run(() => database.Checked = true);
                Assert.True(Ui.WaitFor(enabled));
                Ui.Run(() => points.Items[0].Selected = true);
                Assert.False(Ui.Run(enabled));
                Ui.Run(() => points.Items[0].Selected = false);
                Assert.True(Ui.Run(enabled));

                // The click stores the curve only in the selected item's Tag; the unselected P1
                // keeps a null Tag.
                string data = Ui.Run(() =>
                {
                    edit.PerformClick();
                    Assert.Null(points.Items[0].Tag);
                    return (string)points.Items[1].Tag;
                });
                // 1027 comma-separated fields: the device's voltage, frequency and resistor ids,
                // then 1024 more.
                Assert.StartsWith(device.VoltageId + "," + device.FrequencyId + "," + device.ResistorId + ",", data);
                Assert.Equal(3 + 1024, data.Split(',').Length);

                // A frame from before the clock moved 2 s on is stale.
                Ui.Run(() =>
                {
                    // measurementTime is replaced by a clock 2 s ahead, and afterwards put back to
                    // the real clock so the later checks are not stuck stale.
                    DateTime now = DateTime.UtcNow.AddSeconds(2);
                    Ui.Set(form, "measurementTime", (Func<DateTime>)(() => now));
                    Assert.False(enabled());
                    Ui.Set(form, "measurementTime", (Func<DateTime>)(() => DateTime.UtcNow));
                });
                Assert.True(Ui.WaitFor(enabled));
                // A settings change makes the captured frame stale at once.
                Ui.Run(() =>
                {
                    // The button turns off within this same call, before any new frame can arrive.
                    // The wait after it shows that a fresh frame turns it back on.
                    Ui.Call(form, "SendDeviceCommand", new CommandMessage(0xFC, new byte[] { 2 }));
                    Assert.False(edit.Enabled);
                });
                Assert.True(Ui.WaitFor(enabled));
                device.Unplug();
                // With the device gone, the button must turn off without any selection change.
                Assert.True(Ui.WaitFor(() => !edit.Enabled));
            }
            finally { Close(form, device); }
        }
    }
}
