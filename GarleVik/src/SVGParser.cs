using System.Drawing;
using Svg;

namespace GarleVik
{
    /// <summary>   Draws an SVG file (the button icons in images\) as a bitmap no larger than MaximumSize. </summary>
    public static class SVGParser
    {
        public static Size MaximumSize { get; set; }

        public static Bitmap GetBitmapFromSVG(string sFilePath)
        {
            SvgDocument oDoc = SvgDocument.Open(sFilePath);
            if (MaximumSize.Width > 0 && MaximumSize.Height > 0 && (oDoc.Width > MaximumSize.Width || oDoc.Height > MaximumSize.Height))
            {
                if (oDoc.Width / MaximumSize.Width > oDoc.Height / MaximumSize.Height)
                    return oDoc.Draw(MaximumSize.Width, 0);
                return oDoc.Draw(0, MaximumSize.Height);
            }
            return oDoc.Draw();
        }
    }
}
