using System.Drawing;
using System.Windows.Forms;

namespace MEUpdater
{
    /// <summary>
    /// The thin bar under the update button: a Border-coloured track whose first Value part (0 to
    /// 1) is filled with Accent.
    /// </summary>
    internal class ProgressLine : Control
    {
        private float value;

        public ProgressLine()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public float Value
        {
            get { return value; }
            set { this.value = value; Invalidate(); }
        }

        public void Reset() { Value = 0f; }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush track = new SolidBrush(Theme.Border)) e.Graphics.FillRectangle(track, ClientRectangle);
            using (SolidBrush fill = new SolidBrush(Theme.Accent))
                e.Graphics.FillRectangle(fill, 0, 0, Width * value, Height);
        }
    }
}
