/*
 * Shows a dialog that compares the installed PC software and device firmware versions with what
 * the update feeds offer, and shows the online release history for each in two tabs. The
 * constructor builds the layout with a built-in PC change list as placeholder text. The Shown
 * event, the Refresh button and RefreshReleaseHistory all call LoadReleaseHistoryAsync. That
 * method fetches the feeds and both histories on a thread-pool task, then updates the summary, the
 * tab texts and the download buttons once the await resumes. A loading flag stops loads from
 * overlapping, and each download button carries its URL in Tag for OpenLink.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PC_Scope
{
    internal sealed class Ct22xReleaseNotesForm : Form
    {
        private readonly byte product;
        private readonly Version pcInstalled;
        private readonly Version firmwareInstalled;
        /// <summary>
        /// Passed unchanged to every Ct22xUpdates fetch and history call. The form never invokes it
        /// directly.
        /// </summary>
        private readonly Func<string, string> read;
        private readonly Label summary;
        private readonly RichTextBox pcText;
        private readonly RichTextBox firmwareText;
        private readonly Button pcDownload;
        private readonly Button firmwareDownload;
        private readonly Button refreshReleaseNotes;
        /// <summary>
        /// True while a load is in progress. LoadReleaseHistoryAsync returns at once while it is
        /// set, so a Refresh that arrives during the Shown load is ignored.
        /// </summary>
        private bool releaseHistoryLoading;

        internal Ct22xReleaseNotesForm(byte product, Version pc, Version firmware, Func<string, string> read)
        {
            this.product = product;
            pcInstalled = pc;
            firmwareInstalled = firmware;
            this.read = read;
            Text = Ct22xUpdates.Model(product) + " - What's New";
            Name = "Ct22xReleaseNotesForm";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(740, 550);
            MinimumSize = new Size(600, 420);
            Font = new Font("Segoe UI", 9F);

            // The summary and button rows size to their content, and the tabs row takes all the
            // remaining height.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            summary = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Text = "Installed PC: " + Ct22xUpdates.Format(pc) + " | Firmware: " + Ct22xUpdates.Format(firmware) + "\r\nChecking available versions...",
                Padding = new Padding(8)
            };
            root.Controls.Add(summary, 0, 0);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            // This text shows until the history loads. LoadReleaseHistoryAsync repeats the same
            // list when the online history has no entry for the installed build, so both copies
            // must be edited together.
            pcText = AddTab(tabs, "PC Software", "Installed PC build\r\n\r\n- Basic Mode groups Compare, tolerance and audio controls below PC Auto.\r\n- Comparison, audio, tolerance and automatic update preferences are remembered.\r\n- What's New shows PC/firmware versions, release history and download links.\r\n- PC Auto supports Single, Dual and OPC, including confirmed scan history.\r\n- Probe mode can be changed while Auto remains enabled.\r\n- Edit Curve updates only the selected database point's curve.\r\n- Includes the USB connection and Dual comparison fixes.");
            firmwareText = AddTab(tabs, "Device Firmware", "Loading firmware history...");
            root.Controls.Add(tabs, 0, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            Button history = new Button { Text = "Open Full History", AutoSize = true };
            refreshReleaseNotes = new Button { Name = "refreshReleaseNotes", Text = "Refresh", AutoSize = true };
            refreshReleaseNotes.Click += async (sender, e) => await LoadReleaseHistoryAsync();
            // Tab index 0 is the PC tab because it is added first. The firmware history URL may be
            // null, and OpenLink then does nothing.
            history.Click += delegate { OpenLink(tabs.SelectedIndex == 0 ? Ct22xUpdates.VendorSite + "download/manuals/History_software_pc_ct22x.txt" : Ct22xUpdates.FirmwareHistoryUrl(product)); };
            // This runs only when the selected tab changes, so the button stays enabled at first
            // on the PC tab.
            tabs.SelectedIndexChanged += delegate { history.Enabled = tabs.SelectedIndex == 0 || Ct22xUpdates.FirmwareHistoryUrl(product) != null; };
            // Both download buttons stay disabled until a load finds a strictly newer version.
            pcDownload = new Button { Text = "Download PC Software", AutoSize = true, Enabled = false };
            firmwareDownload = new Button { Text = "Download Firmware", AutoSize = true, Enabled = false };
            pcDownload.Click += delegate { OpenLink(pcDownload.Tag as string); };
            firmwareDownload.Click += delegate { OpenLink(firmwareDownload.Tag as string); };
            Button close = new Button { Text = "Close", AutoSize = true };
            close.Click += delegate { Close(); };
            CancelButton = close;
            actions.Controls.AddRange(new Control[] { history, refreshReleaseNotes, pcDownload, firmwareDownload, close });
            root.Controls.Add(actions, 0, 2);
            // Shown fires when the form is first displayed, so the network load starts only after
            // the window is visible.
            Shown += async delegate { await LoadReleaseHistoryAsync(); };
        }

        /// <summary>
        /// Returns the text box so the caller can replace its text after loading. The box is
        /// read-only and does not detect URLs.
        /// </summary>
        private static RichTextBox AddTab(TabControl tabs, string title, string text)
        {
            TabPage page = new TabPage(title) { Padding = new Padding(8) };
            RichTextBox box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, Text = text, BackColor = SystemColors.Window, Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.None };
            page.Controls.Add(box);
            tabs.TabPages.Add(page);
            return box;
        }

        private async Task LoadReleaseHistoryAsync()
        {
            // Skips the load if one is already running or the form is being torn down.
            if (releaseHistoryLoading || IsDisposed || Disposing) return;
            releaseHistoryLoading = true;
            refreshReleaseNotes.Enabled = false;
            try
            {
                // Task.Run keeps the blocking fetches off the UI thread. Fetch must finish first,
                // because both history reads take the feed entries it returns.
                Tuple<Ct22xUpdateSnapshot, Ct22xReleaseHistory, string> loaded = await Task.Run(delegate
                {
                    Ct22xUpdateSnapshot feeds = Ct22xUpdates.Fetch(product, read);
                    return new Tuple<Ct22xUpdateSnapshot, Ct22xReleaseHistory, string>(
                        feeds,
                        Ct22xUpdates.ReadReleaseHistory(Ct22xUpdates.VendorSite + "download/manuals/History_software_pc_ct22x.txt", "PC_CT22X_V", pcInstalled, feeds.Pc, read),
                        Ct22xUpdates.ReadHistory(Ct22xUpdates.FirmwareHistoryUrl(product), Ct22xUpdates.Model(product) + "_V", firmwareInstalled, feeds.Firmware, read));
                });
                // The form may have closed during the await. Writing to disposed controls at that
                // point would fail.
                if (IsDisposed || Disposing) return;
                // When a feed has no entry, Format receives null for the available version.
                summary.Text = "PC: installed " + Ct22xUpdates.Format(pcInstalled) + " | available " + Ct22xUpdates.Format(loaded.Item1.Pc == null ? null : loaded.Item1.Pc.Version) +
                               "\r\nFirmware: installed " + Ct22xUpdates.Format(firmwareInstalled) + " | available " + Ct22xUpdates.Format(loaded.Item1.Firmware == null ? null : loaded.Item1.Firmware.Version);
                // The built-in change list is placed before the online history only when that
                // history has no entry for the installed build.
                pcText.Text = (loaded.Item2.HasInstalledEntry ? "" : "Installed PC build\r\n\r\n" +
                              "- Basic Mode groups Compare, tolerance and audio controls below PC Auto.\r\n" +
                              "- Comparison, audio, tolerance and automatic update preferences are remembered.\r\n" +
                              "- What's New shows PC/firmware versions, release history and download links.\r\n" +
                              "- PC Auto supports Single, Dual and OPC, including confirmed scan history.\r\n" +
                              "- Probe mode can be changed while Auto remains enabled.\r\n" +
                              "- Edit Curve updates only the selected database point's curve.\r\n" +
                              "- Includes the USB connection and Dual comparison fixes.\r\n\r\n") +
                              "Online release history\r\n\r\n" + loaded.Item2.Text;
                firmwareText.Text = loaded.Item3;
                // Requires a strictly newer version and a known installed version. For example,
                // available 2.1 against installed 2.0 enables the button, while equal versions or
                // a null installed version leave it disabled.
                pcDownload.Enabled = loaded.Item1.Pc != null && pcInstalled != null && loaded.Item1.Pc.Version > pcInstalled;
                firmwareDownload.Enabled = loaded.Item1.Firmware != null && firmwareInstalled != null && loaded.Item1.Firmware.Version > firmwareInstalled;
                // The URL is stored even when the button stays disabled.
                pcDownload.Tag = loaded.Item1.Pc == null ? null : loaded.Item1.Pc.DownloadUrl;
                firmwareDownload.Tag = loaded.Item1.Firmware == null ? null : loaded.Item1.Firmware.DownloadUrl;
            }
            catch (Exception ex) { CtUsbDiagnostics.Record("Release notes could not be loaded: " + ex.GetType().Name + " " + ex.Message); }
            finally
            {
                // Clears the flag after success, failure or an early return, so Refresh works
                // again. The button is re-enabled only while the form is still alive.
                releaseHistoryLoading = false;
                if (!IsDisposed && !Disposing) refreshReleaseNotes.Enabled = true;
            }
        }

        /// <summary>
        /// Lets code outside the form start a reload without awaiting it. Load failures are logged
        /// inside LoadReleaseHistoryAsync.
        /// </summary>
        internal async void RefreshReleaseHistory()
        {
            await LoadReleaseHistoryAsync();
        }

        private void OpenLink(string url)
        {
            // A null URL comes from a missing feed entry or firmware history link, and nothing
            // happens.
            if (url == null) return;
            // UseShellExecute passes the URL to the shell's default handler. If that fails, a
            // message appears instead of an exception.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "The link could not be opened. Please try again.", "What's New", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
    }
}
