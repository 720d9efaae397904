/*
 * Supplies the dark interface palette and two colour helpers. Most colours are literal RGB values.
 * Accent, AccentDark and Secondary are copied from BrandProfile.Current when Theme is first used,
 * so later changes to the profile's fields do not reach them. ButtonKind lists five button styles.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OnlineScanner.Branding;

namespace OnlineScanner.UI
{
    public enum ButtonKind
    {
        Primary,
        Ghost,
        Danger,
        Success,
        Subtle
    }

    /// <summary>Kolory interfejsu: ciemne tło i barwy aktywnej marki.</summary>
    public static class Theme
    {
        public static readonly Color Back = Color.FromArgb(12, 16, 24);
        public static readonly Color Text = Color.FromArgb(236, 240, 246);
        public static readonly Color TextDim = Color.FromArgb(160, 170, 186);
        public static readonly Color TextFaint = Color.FromArgb(104, 114, 130);
        public static readonly Color Accent = BrandProfile.Current.Accent;
        public static readonly Color AccentDark = BrandProfile.Current.AccentDark;
        public static readonly Color Secondary = BrandProfile.Current.Secondary;
        public static readonly Color Warn = Color.FromArgb(255, 176, 32);
        public static readonly Color Ok = Color.FromArgb(46, 204, 113);
        public static readonly Color Panel = Color.FromArgb(20, 26, 38);
        public static readonly Color PanelHi = Color.FromArgb(32, 40, 56);
        public static readonly Color Stroke = Color.FromArgb(66, 76, 96);
        public static readonly Color StrokeSoft = Color.FromArgb(40, 48, 64);

        /// <summary>
        /// Clamps alpha to 0–255 before calling Color.FromArgb, which throws for out-of-range
        /// values. For example, 300 becomes 255 and -5 becomes 0; the RGB of c is kept.
        /// </summary>
        public static Color Alpha(Color c, int alpha)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c);
        }

        /// <summary>
        /// Interpolates each channel linearly after clamping t to 0–1, so results stay in range.
        /// Casting truncates: mixing red values 0 and 255 at t=0.5 gives 127.5, stored as 127. t=0
        /// returns a's channels and t=1 returns b's.
        /// </summary>
        public static Color Mix(Color a, Color b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
    }
}
