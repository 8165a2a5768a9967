using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PC_Scope
{
    /// <summary>
    /// The board window of the Database Auto Test: each tested point is a marker, green when it
    /// passed and red when it failed.
    /// </summary>
    public class Form2 : Form
    {
        /// <summary>
        /// One "x,y,result," entry per tested point, in test order.
        /// </summary>
        internal readonly List<string> tested_markers = new List<string>();

        public Form2()
        {
            Text = "Tested Points";
            Name = "Form2";
            ClientSize = new Size(640, 480);
            DoubleBuffered = true;
        }

        /// <summary>
        /// The result is "1," for passed and "0," for failed. Nothing else opens this window, so
        /// the first marker shows it.
        /// </summary>
        internal void add_tested_marker(string x, string y, string result)
        {
            tested_markers.Add(x + "," + y + "," + result);
            if (!Visible) Show();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (string marker in tested_markers)
            {
                string[] fields = marker.Split(',');
                e.Graphics.FillEllipse(fields[2] == "1" ? Brushes.Green : Brushes.Red, int.Parse(fields[0]), int.Parse(fields[1]), 12, 12);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Form1 keeps one board window, so closing it by hand only hides it until the next
            // marker.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            base.OnFormClosing(e);
        }
    }
}
