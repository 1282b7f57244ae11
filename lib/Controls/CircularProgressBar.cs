/*
 * Draws a ring-shaped progress indicator: a thin ring, a thick gradient arc whose sweep is Value's
 * share of Maximum, and centred Text. The Maximum and Value setters clamp their input and call
 * Invalidate, so every change is redrawn by OnPaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarleVik
{
    /// <summary>
    /// Round progress control of the restore and delete progress windows: a thin circle
    /// (LineColor) with an arc over it for Value/Maximum (ProgressColor1 to ProgressColor2) and
    /// Text in the middle.
    /// </summary>
    public class CircularProgressBar : Control
    {
        public enum _ProgressShape { Round, Flat }

        private long _Value;
        private long _Maximum = 100;

        public CircularProgressBar()
        {
            // Double-buffered user painting with ResizeRedraw repaints the whole ring on each
            // resize without flicker.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        }

        public Color LineColor { get; set; } = Color.Silver;
        public Color ProgressColor1 { get; set; } = Color.Orange;
        public Color ProgressColor2 { get; set; } = Color.Orange;
        public _ProgressShape ProgressShape { get; set; } = _ProgressShape.Round;

        public long Maximum
        {
            get => _Maximum;
            // Maximum never goes below 1, so the division in OnPaint cannot be by zero. Lowering
            // Maximum also pulls Value down so the arc never passes a full circle.
            set { _Maximum = value < 1 ? 1 : value; if (_Value > _Maximum) _Value = _Maximum; Invalidate(); }
        }

        public long Value
        {
            get => _Value;
            // Negative input becomes 0 and anything above Maximum becomes Maximum, so the sweep
            // stays between 0 and 360 degrees.
            set { _Value = value < 0 ? 0 : Math.Min(value, _Maximum); Invalidate(); }
        }

        public override string Text { get => base.Text; set { base.Text = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 16-pixel margin leaves 8 pixels on each side for the 12-pixel arc pen, which
            // reaches 6 pixels beyond the circle. A control whose shorter side is 16 or less
            // returns here, so it draws neither the ring nor the text.
            int d = Math.Min(Width, Height) - 16;
            if (d <= 0) return;
            Rectangle r = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            using (Pen line = new Pen(LineColor, 2))
                g.DrawEllipse(line, r);
            using (LinearGradientBrush brush = new LinearGradientBrush(r, ProgressColor1, ProgressColor2, LinearGradientMode.ForwardDiagonal))
            using (Pen arc = new Pen(brush, 12))
            {
                arc.StartCap = arc.EndCap = ProgressShape == _ProgressShape.Round ? LineCap.Round : LineCap.Flat;
                // For example, Value 25 with Maximum 100 gives 90 degrees, drawn clockwise from
                // -90 (the top) to the right-hand side.
                float sweep = (float)(360.0 * _Value / _Maximum);
                if (sweep > 0) g.DrawArc(arc, r, -90, sweep);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
