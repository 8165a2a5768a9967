using System;
using System.Windows.Forms;
using PdfSharp.Fonts;

namespace PC_Scope
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Prepare();
            Application.Run(new Form1());
        }

        /// <summary>
        /// What must happen before Form1 exists: its field initialisers build the report fonts, and
        /// PDFsharp finds no fonts of its own outside Windows.
        /// </summary>
        internal static void Prepare()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new CtFontResolver();
            Application.EnableVisualStyles();
        }
    }
}
