using System.Drawing;

namespace MEUpdater
{
    internal static class Fonts
    {
        /// <summary>
        /// Returns a new Font on every call, since OnPaint disposes the one it gets. Segoe UI falls
        /// back to the system's sans font where it is not installed.
        /// </summary>
        public static Font Get(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }
    }
}
