using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace PC_Scope
{
    /// <summary>
    /// Where PDFsharp finds no system fonts (outside Windows), every family of the report resolves
    /// to the DejaVu Sans TrueType files, bold to the bold face.
    /// </summary>
    internal sealed class CtFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
        }

        public byte[] GetFont(string faceName)
        {
            string file = Directory.EnumerateFiles("/usr/share/fonts", faceName + ".ttf", SearchOption.AllDirectories).First();
            return File.ReadAllBytes(file);
        }
    }
}
