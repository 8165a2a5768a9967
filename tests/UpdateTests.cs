/*
 * Tests the update check. The form reads every address through the replaceable updateTextReader
 * field. Reader serves fixed texts from a dictionary and throws WebException for any other
 * address, as an unreachable server would. A connection fetches the PC and firmware version feeds,
 * sends a report and shows download buttons for newer versions. The update button repeats the
 * check and fills a release notes window from the history files. The asked queue records every
 * requested address, so tests can check the reports that were sent.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Ct22xStandIn;
using Xunit;

namespace PC_Scope.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Every feed, history and download address in these tests is built from this base.
        /// </summary>
        private const string Site = "https://www.vendor.example/download/";

        /// <summary>A reader of the given files by address: any other address fails as an unreachable server does.</summary>
        private static Func<string, string> Reader(ConcurrentDictionary<string, string> files, ConcurrentQueue<string> asked = null)
        {
            return url =>
            {
                asked?.Enqueue(url);
                string text;
                // A null address is treated as unreachable too.
                if (url != null && files.TryGetValue(url, out text)) return text;
                throw new WebException("unreachable");
            };
        }

        private static ConcurrentDictionary<string, string> Feeds(string pc, string firmware)
        {
            ConcurrentDictionary<string, string> files = new ConcurrentDictionary<string, string>();
            // A null feed is left out, so reading it fails like a server that cannot be reached.
            if (pc != null) files[Site + "update/pc_ct22x.txt"] = pc;
            if (firmware != null) files[Site + "update/firmware_ct221l.txt"] = firmware;
            return files;
        }

        private static string Text(Form form, string name) { return Ui.Get<Control>(form, name).Text; }

        [Fact]
        public void ConnectingOffersNewerVersionsAndWhatsNewShowsThem()
        {
            ConcurrentDictionary<string, string> files = Feeds("version=1.23\nurl=" + Site + "PC_CT22X_V1.23.zip", "version=1.15\nurl=" + Site + "fw.zip");
            files[Site + "manuals/History_software_pc_ct22x.txt"] = "PC_CT22X_V1.23\n- Newer.\n\nPC_CT22X_V1.22\n- Installed.";
            files[Site + "manuals/History_firmware_ct221l.txt"] = "CT221L_V1.15\n- Newer.\n\nCT221L_V1.14\n- Installed.";
            ConcurrentQueue<string> asked = new ConcurrentQueue<string>();
            // Product 221 and firmware 14 show up as model CT221L and firmware 1.14, and serial
            // 4660 appears in the report.
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Product = 221, Firmware = 14, Serial = 4660 });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port, f => Ui.Set(f, "updateTextReader", Reader(files, asked)));
            try
            {
                // The About tab is shown, so the notice stays in the status bar.
                Assert.True(Ui.WaitFor(() => Text(form, "label38") == "New Update Available"));
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_Conn_Status").Text == "New Update Available"));
                Ui.Run(() =>
                {
                    Assert.True(Ui.Get<Button>(form, "btn_dw_pc").Visible && Ui.Get<Button>(form, "btn_dw_fr").Visible);
                    Assert.Equal(Site + "PC_CT22X_V1.23.zip", Ui.Get<Button>(form, "btn_dw_pc").Tag);
                });
                // The report made on connecting names the serial, model, PC and firmware versions,
                // and ends with automatic=true. The one made after the button click ends with
                // automatic=false.
                Assert.True(Ui.WaitFor(() => asked.Any(u => u.StartsWith("https://www.vendor.example/update/report?serial=") &&
                    u.Contains("4660") && u.EndsWith("&model=CT221L&pc=1.22&firmware=1.14&automatic=true"))));

                Ui.Run(() => Ui.Get<Button>(form, "btn_update").PerformClick());
                Func<Form> notes = () => Ui.Get<Form>(form, "updateNotesWindow");
                Assert.True(Ui.WaitFor(() => notes() != null && Text(notes(), "summary").Contains("available 1.23")));
                Form window = Ui.Run(notes);
                Ui.Run(() =>
                {
                    Assert.Equal("PC: installed 1.22 | available 1.23\r\nFirmware: installed 1.14 | available 1.15", Text(window, "summary"));
                    // The history has the installed entry, so the built-in notes are left out.
                    Assert.Contains("PC_CT22X_V1.23  (available)", Text(window, "pcText"));
                    Assert.Contains("PC_CT22X_V1.22  (installed)", Text(window, "pcText"));
                    Assert.DoesNotContain("Installed PC build", Text(window, "pcText"));
                    Assert.StartsWith("CT221L_V1.15  (available)", Text(window, "firmwareText"));
                    Assert.True(Ui.Get<Button>(window, "pcDownload").Enabled && Ui.Get<Button>(window, "firmwareDownload").Enabled);
                });
                Assert.Contains(asked, u => u.EndsWith("&automatic=false"));

                // A second click checks again and reloads the open window instead of opening another.
                files[Site + "update/pc_ct22x.txt"] = "version=1.22";
                Ui.Run(() => Ui.Get<Button>(form, "btn_update").PerformClick());
                Assert.True(Ui.WaitFor(() => Text(window, "summary").StartsWith("PC: installed 1.22 | available 1.22")));
                Ui.Run(() =>
                {
                    // The window that is already open is reused and reloaded rather than a second
                    // one opened.
                    Assert.Same(window, notes());
                    Assert.False(Ui.Get<Button>(window, "pcDownload").Enabled);
                    Assert.False(Ui.Get<Button>(form, "btn_dw_pc").Visible);
                    Assert.True(Ui.Get<Button>(form, "btn_dw_fr").Visible);
                });
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }

        [Theory]
        // Versions compare as numbers: firmware 1.10 is newer than 1.07.
        [InlineData("version=1.22", "version=1.10", "New Update Available", false, true, true)]
        [InlineData("version=1.23", "version=1.07", "New Update Available", true, false, true)]
        [InlineData("version=1.22", "version=1.07", "PC software and firmware are up to date.", false, false, false)]
        // A feed that cannot be read, or holds no version, offers nothing and says so.
        [InlineData(null, "version=1.07", "Could not check for updates. Please try again later.", false, false, true)]
        [InlineData("version=", "version=1.07", "Could not check for updates. Please try again later.", false, false, true)]
        public void CheckOffersOnlyNewerVersionsItCouldRead(string pcFeed, string firmwareFeed, string status, bool pc, bool firmware, bool visit)
        {
            // Selecting tab 2 before load keeps the status on the About tab's label38.
            Form1 form = Ui.OpenForm(beforeLoad: f => Ui.Get<TabControl>(f, "tabControl1").SelectedIndex = 2);
            try
            {
                Ui.Run(() =>
                {
                    Ct22xUpdateSnapshot snapshot = Ct22xUpdates.Fetch(221, Reader(Feeds(pcFeed, firmwareFeed)));
                    // The installed PC version is read from label19's text, and firmware 1.7 is
                    // passed in, which reads as 1.07.
                    Ui.Call(form, "ApplyUpdateSnapshot", snapshot, Ct22xUpdates.ParseVersion(Text(form, "label19")), new Version(1, 7));
                    Assert.Equal(status, Text(form, "label38"));
                    Assert.Equal(pc, Ui.Get<Button>(form, "btn_dw_pc").Visible);
                    Assert.Equal(firmware, Ui.Get<Button>(form, "btn_dw_fr").Visible);
                    // The visit button is hidden only when both parts are up to date; it also
                    // shows when a feed could not be read.
                    Assert.Equal(visit, Ui.Get<Button>(form, "btn_visit").Visible);
                    // The update flag is set exactly when at least one download is offered.
                    Assert.Equal(pc || firmware, Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars").update_available_flag);
                });
            }
            finally { Ui.Run(() => form.Close()); }
        }

        /// <summary>
        /// A comma is accepted as the separator, and a one-digit minor is shown with two digits, so
        /// 1.7 becomes 1.07. Text without a number gives "unknown".
        /// </summary>
        [Theory]
        [InlineData("PC Software Version 1,22", "1.22")]
        [InlineData("Device Firmware V1.7", "1.07")]
        [InlineData("PC Software Version", "unknown")]
        public void VersionsAreReadFromLabelText(string text, string version)
        {
            Assert.Equal(version, Ct22xUpdates.Format(Ct22xUpdates.ParseVersion(text)));
        }

        [Fact]
        public void HistoryMarksTheInstalledEntryOnlyWhenItHasOne()
        {
            ConcurrentDictionary<string, string> files = new ConcurrentDictionary<string, string>();
            files["h"] = "CT221L_V1.15\r\n- b\r\nCT221L_V1.14\r\n- a";
            Ct22xUpdateRelease available = new Ct22xUpdateRelease { Version = new Version(1, 15) };
            // The entry for the installed 1.14 and the available 1.15 are both tagged after two
            // spaces, and the rest of the text is kept line for line.
            Ct22xReleaseHistory history = Ct22xUpdates.ReadReleaseHistory("h", "CT221L_V", new Version(1, 14), available, Reader(files));
            Assert.True(history.HasInstalledEntry);
            Assert.Equal("CT221L_V1.15  (available)\r\n- b\r\nCT221L_V1.14  (installed)\r\n- a", history.Text);
            // With installed 1.13 there is no matching entry, so nothing is marked as installed.
            Assert.False(Ct22xUpdates.ReadReleaseHistory("h", "CT221L_V", new Version(1, 13), available, Reader(files)).HasInstalledEntry);
            history = Ct22xUpdates.ReadReleaseHistory("gone", "CT221L_V", new Version(1, 14), available, Reader(files));
            Assert.False(history.HasInstalledEntry);
            Assert.Equal("The release history could not be loaded. Please try again later.", history.Text);
            // With a null address no read is made, and a fixed message says there is no history.
            Assert.Equal("There is no firmware history for this product.", Ct22xUpdates.ReadHistory(null, "CT22x_V", null, null, Reader(files)));
        }
    }
}
