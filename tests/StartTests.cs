/*
 * Checks that Form1 opened without a device address reports "Device Disconnected" and shows its
 * three tabs.
 */
using System.Windows.Forms;
using Xunit;

namespace PC_Scope.Tests
{
    public class StartTests
    {
        [Fact]
        public void Form1StartsWithoutDeviceAndShowsDisconnected()
        {
            Form1 form = Ui.OpenForm();
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_Conn_Status").Text == "Device Disconnected"));
                Assert.Equal(3, Ui.Run(() => Ui.Get<TabControl>(form, "tabControl1").TabPages.Count));
            }
            finally { Ui.Run(() => form.Close()); }
        }
    }
}
