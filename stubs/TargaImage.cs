// Stand-in for the Paloma TargaImage library, which no package registry here serves: it hands the
// decoding of a .tga file on to the Pfim package and returns the image as a GDI+ Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Paloma
{
    class TargaImage
    {
        /// <summary>
        /// Returns a 24bpp RGB or 32bpp ARGB bitmap, top row first; other Targa formats throw.
        /// </summary>
        public static Bitmap LoadTargaImage(string FileName)
        {
            using (var image = global::Pfim.Pfim.FromFile(FileName))
            {
                PixelFormat format;
                if (image.Format == global::Pfim.ImageFormat.Rgb24)
                    format = PixelFormat.Format24bppRgb;
                else if (image.Format == global::Pfim.ImageFormat.Rgba32)
                    format = PixelFormat.Format32bppArgb;
                else
                    throw new NotSupportedException("Targa format " + image.Format + " is not supported");

                var bitmap = new Bitmap(image.Width, image.Height, format);
                var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, format);
                // Pfim and GDI+ both keep pixels as BGR(A), but each pads its rows to its own stride.
                int rowLength = image.Width * image.BitsPerPixel / 8;
                for (int row = 0; row < image.Height; row++)
                    Marshal.Copy(image.Data, row * image.Stride, data.Scan0 + row * data.Stride, rowLength);
                bitmap.UnlockBits(data);
                return bitmap;
            }
        }
    }
}
