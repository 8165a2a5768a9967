/*
 * Checks that Form1 writes the user's choices to a preferences file and that a new form reads them
 * back, and that a missing or unreadable file gives defaults. The file path is put in the
 * preferencesPath field through beforeLoad, so it is set before the form loads its preferences.
 * The device's tolerance is also tested: it must not override a remembered value, and it is
 * clamped to the control's range.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PC_Scope.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void ChangedPreferencesComeBackInANewForm()
        {
            // The directory is a fresh random name, so it does not exist until the first form
            // saves into it.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.cfg");
            Form1 first = Ui.OpenForm(beforeLoad: f => Ui.Set(f, "preferencesPath", path));
            Ui.Run(() =>
            {
                Ui.Get<CheckBox>(first, "checkBoxCompare").Checked = false;
                Ui.Get<CheckBox>(first, "cbAudio").Checked = false;
                Ui.Get<CheckBox>(first, "checkBoxAutoUpdate").Checked = false;
                Ui.Get<NumericUpDown>(first, "numericUpDownTolerans").Value = 23;
                // The first form is closed before the second opens, so the second sees whatever
                // the first saved.
                first.Close();
            });
            Form1 second = Ui.OpenForm(beforeLoad: f => Ui.Set(f, "preferencesPath", path));
            try
            {
                Ui.Run(() =>
                {
                    Assert.False(Ui.Get<CheckBox>(second, "checkBoxCompare").Checked);
                    Assert.False(Ui.Get<CheckBox>(second, "cbAudio").Checked);
                    Assert.False(Ui.Get<CheckBox>(second, "checkBoxAutoUpdate").Checked);
                    Assert.Equal(23m, Ui.Get<NumericUpDown>(second, "numericUpDownTolerans").Value);
                    // A device reporting another tolerance does not overwrite the remembered one.
                    Ui.Get<Form1.PcScopeClass>(second, "Osc_Vars").tolerans = 40;
                    // Because a tolerance was remembered, the device's 40 is ignored and 23 stays.
                    Ui.Call(second, "ReflectDeviceTolerance");
                    Assert.Equal(23m, Ui.Get<NumericUpDown>(second, "numericUpDownTolerans").Value);
                });
            }
            finally { Ui.Run(() => second.Close()); }
        }

        [Fact]
        public void MissingOrDamagedFileGivesDefaultsAndDeviceToleranceIsClamped()
        {
            string damaged = Path.GetTempFileName();
            // "maybe" is not a boolean. The whole file is then treated as unreadable, so even the
            // valid audio=False does not apply and every default comes back.
            File.WriteAllText(damaged, "compare=maybe\naudio=False\n");
            foreach (string path in new[] { damaged, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) })
            {
                CtPcPreferences preferences = CtPcPreferences.Load(path);
                Assert.True(preferences.Compare && preferences.Audio && preferences.AutoUpdate);
                Assert.Null(preferences.Tolerance);
            }
            Form1 form = Ui.OpenForm();
            try
            {
                Ui.Run(() =>
                {
                    NumericUpDown box = Ui.Get<NumericUpDown>(form, "numericUpDownTolerans");
                    Ui.Get<Form1.PcScopeClass>(form, "Osc_Vars").tolerans = 250;
                    Ui.Call(form, "ReflectDeviceTolerance");
                    // 250 is above the control's range, so the value is clamped to its Maximum
                    // rather than throwing.
                    Assert.Equal(box.Maximum, box.Value);
                });
            }
            finally { Ui.Run(() => form.Close()); }
        }
    }
}
