/*
 * Draws its own progress bar: the themed bar background when visual styles are supported, then an
 * orange fill inset two pixels and scaled by Value over Maximum.
 */
using System.Windows.Forms;
using System.Drawing;

namespace FenneFen
{
    public class NewProgressBar : ProgressBar
    {
        public NewProgressBar() : base()
        {
            this.SetStyle(ControlStyles.UserPaint, true);
     
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = this.ClientRectangle;

            // A 204-pixel-wide control with Value 50 and Maximum 100 gives an orange fill 98
            // pixels wide.
            rect.Width = (int)(rect.Width * ((double)Value / (double)Maximum)) - 4;
            if (ProgressBarRenderer.IsSupported)
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, this.ClientRectangle);
            rect.Height = rect.Height - 4;
            e.Graphics.FillRectangle(Brushes.Orange, 2, 2, rect.Width, rect.Height);

        }

    }
}
