using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageProcessing
{
    /// <summary>
    /// Decodes YV12 frames: a full-size Y plane, one byte a pixel, then the quarter-size V and U
    /// planes.
    /// </summary>
    public static class YV12
    {
        /// <summary>
        /// Writes the Y plane of the frame at stream as grey into bitmap, which has the frame's
        /// size. The chroma planes are not read.
        /// </summary>
        public static unsafe void DecodeYV12ToGrey(IntPtr stream, Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            // Locking as 32 bpp lets GDI+ convert to and from the bitmap's own pixel format.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            byte* pY = (byte*)stream.ToPointer();
            for (int y = 0; y < height; y++)
            {
                byte* pRow = (byte*)data.Scan0.ToPointer() + y * data.Stride;
                for (int x = 0; x < width; x++)
                {
                    byte value = pY[y * width + x];
                    pRow[x * 4] = pRow[x * 4 + 1] = pRow[x * 4 + 2] = value;
                    pRow[x * 4 + 3] = 255;
                }
            }
            bitmap.UnlockBits(data);
        }
    }
}
