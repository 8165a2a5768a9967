using System.Windows.Forms;

namespace PC_Scope
{
    /// <summary>
    /// Centres the next message box on a form: the box opens inside its own modal loop, so a
    /// one-shot timer started here finds it there and moves it over the form.
    /// </summary>
    internal static class MessageBoxHelper
    {
        internal static void PrepToCenterMessageBoxOnForm(Form owner)
        {
            Timer timer = new Timer { Interval = 1 };
            timer.Tick += delegate
            {
                timer.Dispose();
                foreach (Form box in Application.OpenForms)
                {
                    if (box == owner || !box.Modal || owner.IsDisposed) continue;
                    box.StartPosition = FormStartPosition.Manual;
                    box.Location = new System.Drawing.Point(owner.Left + (owner.Width - box.Width) / 2,
                        owner.Top + (owner.Height - box.Height) / 2);
                }
            };
            timer.Start();
        }
    }
}
