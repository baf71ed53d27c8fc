using System.Drawing;

namespace MEUpdater
{
    /// <summary>
    /// The dark theme's colours. The title paints "Midnight" in AccentDark and the rest in
    /// AccentLight; Accent marks focus, an outdated version and the fade of the header rule.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(18, 20, 28);
        public static readonly Color Panel = Color.FromArgb(28, 31, 42);
        public static readonly Color Border = Color.FromArgb(52, 57, 74);
        public static readonly Color Text = Color.FromArgb(226, 229, 238);
        public static readonly Color Muted = Color.FromArgb(134, 140, 158);
        public static readonly Color Accent = Color.FromArgb(74, 134, 232);
        public static readonly Color AccentDark = Color.FromArgb(58, 110, 214);
        public static readonly Color AccentLight = Color.FromArgb(232, 186, 84);
        public static readonly Color Good = Color.FromArgb(92, 196, 120);
        public static readonly Color Bad = Color.FromArgb(226, 88, 88);
    }
}
