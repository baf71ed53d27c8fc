/*
 * An owner-drawn button: each mouse, text or Enabled change updates the hover and down flags where
 * it needs to and calls Invalidate, and OnPaint then rebuilds the whole face from those flags,
 * Primary and Enabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MEUpdater
{
    /// <summary>
    /// A flat owner-drawn button: Panel-coloured with a Border edge, or filled with Accent when
    /// Primary. Hover lightens it, a press darkens it, and a disabled one is drawn in muted colours.
    /// </summary>
    internal class MEButton : Control
    {
        private bool hover, down;

        public bool Primary { get; set; }

        public MEButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears down as well as hover, so a press dragged off the button no longer draws
        /// as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color fill = Primary && Enabled ? Theme.Accent : Theme.Panel;
            // down is tested before hover, so a press wins: a hovered, pressed Primary button gets
            // the darkened Accent, not the lightened one.
            if (Enabled && down) fill = ControlPaint.Dark(fill, 0.1f);
            else if (Enabled && hover) fill = ControlPaint.Light(fill, 0.2f);
            Color fore = !Enabled ? Theme.Muted : (Primary ? Color.White : Theme.Text);

            using (SolidBrush b = new SolidBrush(fill)) e.Graphics.FillRectangle(b, ClientRectangle);
            // DrawRectangle draws one pixel past the size it is given, so Width - 1 and Height - 1
            // keep the edge inside; an enabled Primary edge matches its fill and shows no border.
            using (Pen p = new Pen(Primary && Enabled ? fill : Theme.Border))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
