using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ILImagingLIB
{
    public static class ImagingExt
    {
        /// <summary>
        /// the bitmap rotated by angleInDegrees about its centre; with fitAll the new bitmap is
        /// large enough to hold all of it, otherwise it keeps the old size
        /// </summary>
        public static Bitmap RotateFilter(this Bitmap b, double angleInDegrees, bool fitAll)
        {
            double rad = angleInDegrees * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
            int w = fitAll ? (int)Math.Round(b.Width * cos + b.Height * sin) : b.Width;
            int h = fitAll ? (int)Math.Round(b.Width * sin + b.Height * cos) : b.Height;
            Bitmap r = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(r))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TranslateTransform(w / 2f, h / 2f);
                g.RotateTransform((float)angleInDegrees);
                g.DrawImage(b, -b.Width / 2f, -b.Height / 2f, b.Width, b.Height);
            }
            return r;
        }
    }
}
