using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OnlineScanner.UI
{
    /// <summary>Znaki ikon interfejsu (czcionka Segoe MDL2 Assets, wbudowana w
    /// Windows).</summary>
    public static class Glyph
    {
        /// <summary>
        /// Every value lies in Unicode's Private Use Area (U+E000 to U+F8FF), which has no standard
        /// glyphs. These show the named icons only when drawn in a font that defines them.
        /// </summary>
        public const string Shield = "\uEA18";
        public const string Check = "\uE73E";
        public const string Warning = "\uE7BA";
        public const string Bug = "\uEBE8";
        public const string Download = "\uE896";
        public const string Refresh = "\uE72C";
        public const string Folder = "\uE8B7";
        public const string Clock = "\uE823";
        public const string Cloud = "\uE753";
        public const string Trash = "\uE74D";
        public const string Close = "\uE8BB";
        public const string Minimize = "\uE921";
        public const string Chip = "\uE964";
        public const string Play = "\uE768";
        public const string Lock = "\uE72E";
        public const string Document = "\uE8A5";
    }
}
