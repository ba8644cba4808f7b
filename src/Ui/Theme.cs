using System.Drawing;

namespace WarpSentinel.Ui
{
    // Kolory ciemnego motywu okna.
    internal static class Theme
    {
        /// <summary>
        /// All colours are opaque RGB values. Use A to make translucent versions of them.
        /// </summary>
        internal static readonly Color Bg = Color.FromArgb(11, 15, 26);
        internal static readonly Color TitleBar = Color.FromArgb(17, 23, 38);
        internal static readonly Color Panel = Color.FromArgb(20, 27, 45);
        internal static readonly Color Line = Color.FromArgb(36, 48, 72);
        internal static readonly Color Track = Color.FromArgb(28, 38, 60);
        internal static readonly Color Wait = Color.FromArgb(62, 75, 101);
        internal static readonly Color Text = Color.FromArgb(230, 236, 246);
        internal static readonly Color White = Color.FromArgb(255, 255, 255);
        internal static readonly Color Muted = Color.FromArgb(138, 151, 173);
        internal static readonly Color Cyan = Color.FromArgb(34, 211, 238);
        internal static readonly Color CyanHover = Color.FromArgb(103, 232, 249);
        internal static readonly Color CyanLine = Color.FromArgb(26, 86, 104);
        internal static readonly Color Violet = Color.FromArgb(139, 92, 246);
        internal static readonly Color Green = Color.FromArgb(52, 211, 153);
        internal static readonly Color Amber = Color.FromArgb(251, 191, 36);
        internal static readonly Color Red = Color.FromArgb(248, 113, 113);

        // Kolor z przezroczystością 0..1 (poza zakresem i NaN są przycinane).
        internal static Color A(Color color, double alpha)
        {
            double a = alpha > 1 ? 1 : alpha > 0 ? alpha : 0;
            // The value is rounded to the nearest byte. For example, 0.5 gives 127.5, and
            // Math.Round takes that to the even 128.
            return Color.FromArgb((int)System.Math.Round(a * 255), color);
        }

        // COLORREF dla Win32 (DWM): 0x00BBGGRR.
        internal static int ColorRef(Color c)
        {
            // Red goes in the low byte and alpha is dropped. For example, Cyan (34, 211, 238)
            // becomes 0x00EED322.
            return c.R | (c.G << 8) | (c.B << 16);
        }
    }
}
