/*
 * Checks that settings changed on the form reach the Ct22xDevice and come back through its header
 * into the status bar. It also checks that the enable boxes map to inverted bit masks, and that
 * changes made while pcAutoRefreshingUi is set are not sent.
 */
using System.Windows.Forms;
using Ct22xStandIn;
using Xunit;

namespace PC_Scope.Tests
{
    public class ManualSettingsTests
    {
        [Fact]
        public void ChangedSettingsReachTheDeviceAndComeBackInItsHeader()
        {
            Ct22xDevice device = Ui.StartDevice(new Ct22xOptions { Probe1 = "R:1k" });
            Form1 form = Ui.OpenForm("127.0.0.1:" + device.Port);
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_R").Text == "Resistor: 1 K"));
                Ui.Run(() => Ui.Get<RadioButton>(form, "radioButtonR2").Checked = true);
                // R2 sends resistor id 0, and the header then shows 10 K.
                Assert.True(Ui.WaitFor(() => device.ResistorId == 0));
                Assert.True(Ui.WaitFor(() => Ui.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel_R").Text == "Resistor: 10 K"));
                Ui.Run(() => Assert.True(Ui.Get<RadioButton>(form, "radioButtonR2").Checked));

                // The inverted masks: a cleared box is a set bit, all five cleared leave all out.
                Ui.Run(() => { Ui.Get<CheckBox>(form, "checkBoxEN2").Checked = false; Ui.Get<CheckBox>(form, "checkBoxEN4").Checked = false; });
                // Clearing EN2 and EN4 sets bits 1 and 3: 0x02 | 0x08 = 0x0A. Clearing all five
                // gives 0x1F, and clearing cbEnF3 sets bit 2, 0x04.
                Assert.True(Ui.WaitFor(() => device.VoltageMask == 0x0A));
                Ui.Run(() => { foreach (string name in new[] { "checkBoxEN1", "checkBoxEN3", "checkBoxEN5" }) Ui.Get<CheckBox>(form, name).Checked = false; });
                Assert.True(Ui.WaitFor(() => device.VoltageMask == 0x1F));
                Ui.Run(() => Ui.Get<CheckBox>(form, "cbEnF3").Checked = false);
                Assert.True(Ui.WaitFor(() => device.FrequencyMask == 0x04));

                // Nothing is sent while the form mirrors the device.
                Ui.Run(() =>
                {
                    Ui.Set(form, "pcAutoRefreshingUi", true);
                    Ui.Get<RadioButton>(form, "radioButtonF4").Checked = true;
                    Ui.Set(form, "pcAutoRefreshingUi", false);
                });
                // Waits 500 ms for any command the F4 change might have sent, then checks that the
                // device's FrequencyId still holds 1.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(1, device.FrequencyId);
            }
            finally { Ui.Run(() => form.Close()); device.Stop(); }
        }
    }
}
