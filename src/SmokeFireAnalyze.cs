/*
 * Finds regions that differ from a slowly adapting grey background and keeps the weakly textured
 * ones as alarm regions. Analyze copies each frame and locks it and a reusable output bitmap as 24
 * bpp buffers. BackgroundModeling then moves the per-pixel background toward the frame.
 * BackgroundSubtract thresholds the difference into a mask, and DataManager grows and merges
 * rectangles from that mask. Contour measures texture on the copied frame to filter those
 * rectangles, and the background persists across calls until Reset clears it. The output bitmap
 * and background are sized from the first frame, so every later frame must have that size;
 * DataManager also holds random sampling, histogram comparison and image shifting helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

using IAnalyze;

namespace SmokeFireAnalyze
{
    public class SmokeFireAnalyze : IAnalyze.IAnalyze
    {
        #region member
        /// <summary>
        /// Bounds passed to GetExpandRegion, which keeps only regions strictly between them in both
        /// dimensions, so 11 to 199 pixels on each side.
        /// </summary>
        readonly Size sizeMax = new Size(200, 200);
        readonly Size sizeMin = new Size(10, 10);
        /// <summary>
        /// The largest texture count (busy 2x2 cells, see Contour) of a region that Analyze keeps.
        /// </summary>
        private const int RectMaxTextureCount = 10;
        private const bool IsShowRectTexture = false;
        /// <summary>
        /// Allocated on the first Analyze with that frame's size and reused afterwards, even across
        /// Reset; after each call it holds the mask, consumed pixels in green and lime outlines.
        /// </summary>
        Bitmap bmpOut = null;
        /// <summary>
        /// Copy of the latest frame, kept until the next call disposes it; Contour reads it after
        /// its bits are unlocked.
        /// </summary>
        Bitmap bmpIn = null;
        Rectangle[] smokeRects = null;
        private byte[,] stableBackground;

        /// <summary>
        /// Drops the background so the next frame seeds it again from scratch; the output bitmap
        /// stays allocated.
        /// </summary>
        public void Reset()
        {
            StableBackground = null;
        }

        public Byte[,] StableBackground
        {
            get { return stableBackground; }
            private set { stableBackground = value; }
        }
        #endregion

        public SmokeFireAnalyze(){}
       
        #region Method
        /// <summary>
        /// Moves each background value toward the frame's blue byte by a fifteenth of the gap,
        /// rounded up, so it moves at least 1 while they differ. Example: background 100 and input
        /// 130 give (30 + 14) / 15 = 2, so 102; input 101 gives 1. A zero background value counts
        /// as unset and is copied from the input, which also reseeds any pixel that decays to 0.
        /// The result is written as grey into all three output bytes.
        /// </summary>
        private unsafe object[] BackgroundModeling(byte* pIn, byte* pOut, Size sizeIn, Size sizeOut)
        {
            // A new array is all zeros, so on the first frame after construction or Reset every
            // pixel takes the seeding branch below.
            if (StableBackground == null)
                StableBackground = new byte[sizeOut.Width, sizeOut.Height];
            for (int y = 0; y < sizeOut.Height; y++)
                for (int x = 0; x < sizeOut.Width; x++)
                {
                    // Both buffers share this offset because input and output have the same size.
                    int index = MotionDetect.DataManager.GetIndex(x, y, sizeOut.Width);
                    byte pixValueIn = pIn[index];
                    byte pixValueSB = StableBackground[x, y];


                    if (pixValueSB == 0)
                    {
                        //背景初始化
                        StableBackground[x, y] = pixValueIn;
                    }
                    else if (pixValueIn > pixValueSB)
                    {
                        //缓慢加
                        StableBackground[x, y] += (byte)((pixValueIn - pixValueSB + 14) / 15);
                    }
                    else if (pixValueIn < pixValueSB)
                    {
                        //缓慢减
                        StableBackground[x, y] -= (byte)((pixValueSB - pixValueIn + 14) / 15);
                    }

                    pOut[index] =
                    pOut[index + 1] =
                    pOut[index + 2] = (byte)Math.Min(Math.Max((int)StableBackground[x, y], 0), 255);
                }
            return new object[] { StableBackground };
        }

        /// <summary>
        /// Replaces the grey background just written with a mask: blue 255 where the frame differs
        /// from the background by more than 30, else 0, with green and red cleared. Rectangles are
        /// grown from the mask and merged when within 9 pixels of each other. Only those wholly
        /// inside the frame shrunk by 50 pixels per side get a lime outline, but the returned array
        /// holds all merged rectangles, including those near the border.
        /// </summary>
        private unsafe Rectangle[] BackgroundSubtract(byte* pIn, byte* pOut, Size sizeIn, Size sizeOut)
        {


            for (int y = 0; y < sizeOut.Height; y++)
                for (int x = 0; x < sizeOut.Width; x++)
                {
                    int index = MotionDetect.DataManager.GetIndex(x, y, sizeOut.Width);
                    pOut[index] =
                    (byte)((Math.Abs(StableBackground[x, y] - *(pIn + index)) > 30) ? 255 : 0);
                    pOut[index + 1] = pOut[index + 2] = 0;
                }

            List<Rectangle> regions = MotionDetect.DataManager.GetExpandRegion(pOut, sizeOut, sizeMin, sizeMax);

            MotionDetect.DataManager.UnionRectangle(ref regions, new Size(5, 5));
            // For a 352 by 288 frame the inset limits run from (50, 50) to (302, 238).
            Rectangle screenLimits = new Rectangle(new Point(), sizeOut);
            screenLimits.Inflate(-50, -50);
            List<Rectangle> regionsNew = MotionDetect.DataManager.ContainRectangle(regions, screenLimits);
            foreach (Rectangle rect in regionsNew)
            {
                MotionDetect.DataManager.DrawRectangle(rect, Color.Lime, pOut, sizeOut);
            }
            return regions.ToArray();
        }
        #endregion

        #region IAnalyze 成员

        /// <summary>
        /// Returns true with the kept rectangles, each typed 2, or false with both outputs null.
        /// The frame is cloned, so the caller's bitmap is neither locked nor changed. Both buffers
        /// are locked as 24 bpp whatever the frame's format, so the model reads the converted blue
        /// byte. The bits are unlocked before the filter loop because GetPixel in Contour fails on
        /// a locked bitmap.
        /// </summary>
        public unsafe bool Analyze(Bitmap image, out Rectangle[] region, out int[] regionType)
        {
            // Serializes calls on one instance, since the background, the bitmaps and smokeRects
            // carry over between calls.
            lock (this)
            {
                if (bmpIn != null)
                    bmpIn.Dispose();
                bmpIn = (Bitmap)image.Clone();
                int width = image.Width;
                int height = image.Height;

                if (bmpOut == null)
                    bmpOut = new Bitmap(width, height, PixelFormat.Format24bppRgb);

                BitmapData bmpDataIn = bmpIn.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                BitmapData bmpDataOut = bmpOut.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

                byte* pIn  = (byte*)bmpDataIn.Scan0.ToPointer();
                byte* pOut = (byte*)bmpDataOut.Scan0.ToPointer();

                BackgroundModeling(pIn , pOut, new Size(width, height), new Size(width, height));

                smokeRects = BackgroundSubtract(pIn, pOut, new Size(width, height), new Size(width, height));
                bmpOut.UnlockBits(bmpDataOut);
                bmpIn.UnlockBits(bmpDataIn);


              


                List<Rectangle> result = new List<Rectangle>();
                if (smokeRects != null)
                {
                    foreach (Rectangle rect in smokeRects)
                    {
                        // Keeps a rectangle only when at most 10 of its 2x2 cells are busy; a 20
                        // by 20 rectangle has 361 cells, so nearly all of its area must be flat in
                        // the frame.
                        if (Contour(bmpIn, rect, false) <= RectMaxTextureCount &&
                        (rect.Width >= sizeMin.Width || rect.Height >= sizeMin.Height))
                        {
                            result.Add(rect);
                        }
                    }
                    if (result.Count > 0)
                    {
                        region = result.ToArray();
                        regionType = new int[region.Length];
                        for (int i = 0; i < region.Length; i++)
                        {
                            regionType[i] = 2;
                        }
                        return true;
                    }
                    else
                    {
                        region = null;
                        regionType = null;
                        return false;
                    }
                }
                else
                {
                    region = null;
                    regionType = null;
                    return false;
                }
            }
        }
        #endregion

        #region 自定义方法
        /// <summary>
        /// Counts the 2x2 cells of Rect whose top-left pixel differs in brightness (0 to 1) by more
        /// than 0.1 from any of the other three. A W by H rectangle has (W - 1) * (H - 1) cells,
        /// and a side of 1 or less yields 0. Example: a region split by one vertical edge counts
        /// only the cells straddling it, one per row pair. Rect must lie inside Bmp, or GetPixel
        /// throws.
        /// </summary>
        private int Contour(Bitmap Bmp, Rectangle Rect, bool IsChanged)
        {
            int Count = 0;
            Color Pix0, Pix1, Pix2, Pix3;
            if (Rect.Width > 1 && Rect.Height > 1)
            {
                for (int y = 0; y < Rect.Height - 1; y++)
                    for (int x = 0; x < Rect.Width - 1; x++)
                    {
                        Pix0 = Bmp.GetPixel(Rect.X + x, Rect.Y + y);
                        Pix1 = Bmp.GetPixel(Rect.X + x + 1, Rect.Y + y);
                        Pix2 = Bmp.GetPixel(Rect.X + x, Rect.Y + y + 1);
                        Pix3 = Bmp.GetPixel(Rect.X + x + 1, Rect.Y + y + 1);

                        if (!((Math.Abs(Pix0.GetBrightness() - Pix1.GetBrightness()) <= 0.1f) &&
                            (Math.Abs(Pix0.GetBrightness() - Pix2.GetBrightness()) <= 0.1f) &&
                            (Math.Abs(Pix0.GetBrightness() - Pix3.GetBrightness()) <= 0.1f)))
                        {
                            Count++;
                        }
                    }
            }
            return Count;
        }
        #endregion
    }
}

namespace MotionDetect
{
    /// <summary>
    /// Helpers for interleaved pixel buffers with 3 bytes per pixel, blue first, and rows padded
    /// to a multiple of four bytes, as a locked 24 bpp bitmap has them.
    /// </summary>
    static class DataManager
    {
        #region 静态成员变量与静态方法
        public static Random random = new Random();
        /// <summary>
        /// 根据坐标得到给定格式的图像数据索引
        /// </summary>
        public static int GetIndex(int x, int y, int w)
        {
            // Example: for w = 10 a row of 30 bytes pads to 32, so (2, 1) maps to 32 + 6 = 38;
            // rows are taken as stored top to bottom.
            return y * ((w * 3 + 3) / 4 * 4) + x * 3;
        }
        public static int GetIndex(int x, int y, int w, int c)
        {
            // Unpadded layout with c bytes per pixel: (2, 1) in a 10 wide 3-channel buffer gives
            // 36, not 38.
            return (y * w + x) * c;
        }
        /// <summary>
        /// Writes color as B, G, R over the one-pixel border, the last row and column being Bottom
        /// - 1 and Right - 1. Nothing is clipped, so rect must lie inside the buffer.
        /// </summary>
        public static unsafe void DrawRectangle(Rectangle rect, Color color, byte* pBuffer, Size sizeBuffer)
        {
            for (int x = rect.Left; x < rect.Right; x++)
            {
                int indexTop = DataManager.GetIndex(x, rect.Top, sizeBuffer.Width);
                int indexBottom = DataManager.GetIndex(x, rect.Bottom - 1, sizeBuffer.Width);

                pBuffer[indexTop] = color.B;
                pBuffer[indexTop + 1] = color.G;
                pBuffer[indexTop + 2] = color.R;

                pBuffer[indexBottom] = color.B;
                pBuffer[indexBottom + 1] = color.G;
                pBuffer[indexBottom + 2] = color.R;
            }

            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int indexLeft = DataManager.GetIndex(rect.Left, y, sizeBuffer.Width);
                int indexRight = DataManager.GetIndex(rect.Right - 1, y, sizeBuffer.Width);

                pBuffer[indexLeft] = color.B;
                pBuffer[indexLeft + 1] = color.G;
                pBuffer[indexLeft + 2] = color.R;

                pBuffer[indexRight] = color.B;
                pBuffer[indexRight + 1] = color.G;
                pBuffer[indexRight + 2] = color.R;
            }
        }
        /// <summary>
        /// Picks a point uniformly in the unit disc, rejecting the origin and points outside it,
        /// then scales it by sqrt(-2 ln w / w) to get two independent standard normal values (the
        /// polar method).
        /// </summary>
        public static PointF GetRandomNormalDistrbution()
        {
            double x1, x2;
            double w = 0.0;
            double px = 0.0;
            double py = 0.0;
            do
            {
                x1 = random.NextDouble();
                x2 = random.NextDouble();
                x1 = 2 * x1 - 1;
                x2 = 2 * x2 - 1;
                w = x1 * x1 + x2 * x2;
            } while (w > 1.0 || w == 0);

            double wk = Math.Sqrt((-2 * Math.Log(w)) / w);
            px = wk * x1;
            py = wk * x2;
            return new PointF(Convert.ToSingle(px), Convert.ToSingle(py));
        }
        /// <summary>
        /// Each point is drawn around the centre of rect with a standard deviation of a quarter of
        /// its width and height, and redrawn until the offset lies in [0, Width - 1) and [0, Height
        /// - 1). Rounding then lands it between rect.X and rect.X + Width - 1: for width 20, an
        /// offset of 18.6 becomes 19. A zero side throws.
        /// </summary>
        public static Point[] GetRandomPoint(Rectangle rect, int count)
        {
            if (rect.Width == 0 || rect.Height == 0)
                throw new ApplicationException("width or height is zero");

            PointF[] newPointFs = new PointF[count];
            Point[] newPoints = new Point[count];
            RectangleF rect1 = new RectangleF(-rect.Width / 2f, -rect.Height / 2f, rect.Width, rect.Height);
            for (int i = 0; i < count; i++)
            {
                do
                {
                    newPointFs[i] = GetRandomNormalDistrbution();
                    newPointFs[i].X *= rect.Width / 4f;
                    newPointFs[i].Y *= rect.Height / 4f;
                    newPointFs[i].X += rect.Width / 2f;
                    newPointFs[i].Y += rect.Height / 2f;

                } while (!(newPointFs[i].X >= 0.0f && newPointFs[i].X < rect.Width - 1 &&
                    newPointFs[i].Y >= 0.0f && newPointFs[i].Y < rect.Height - 1));
                newPoints[i].X = Convert.ToInt32(rect.X + newPointFs[i].X);
                newPoints[i].Y = Convert.ToInt32(rect.Y + newPointFs[i].Y);
            }
            return newPoints;
        }
        /// <summary>
        /// Scans the blue bytes of the mask top to bottom and grows a rectangle from each pixel
        /// still at 255, keeping it only if it lies strictly between sizeMin and sizeMax in both
        /// dimensions. An accepted rectangle marks its 255 pixels as consumed (blue 0, green 255),
        /// so later seeds and growth treat them as empty. Pixels of a rejected rectangle stay 255,
        /// and each can seed another attempt.
        /// </summary>
        public static unsafe List<Rectangle> GetExpandRegion(byte* pOut, Size imageOut, Size sizeMin, Size sizeMax)
        {
            List<Rectangle> result = new List<Rectangle>();
            int indexAll;
            for (int y = 0; y < imageOut.Height; y++)
            {
                for (int x = 0; x < imageOut.Width; x++)
                {
                    indexAll = GetIndex(x, y, imageOut.Width);
                    if (pOut[indexAll] == 255)
                    {
                        Rectangle rect = new Rectangle(x, y, 1, 1);

                        // Extends right along the seed row up to the first 0 or the image edge.
                        for (int i = rect.Right; i <= imageOut.Width; i++)
                        {
                            if (i == imageOut.Width || pOut[GetIndex(i, y, imageOut.Width)] == 0)
                            {
                                rect.Width = i - x;
                                break;
                            }
                        }

                        // Extends down while the next row has any nonzero pixel within the current
                        // columns; at the image bottom the inner loop is empty, which ends the
                        // growth.
                        for (int j = rect.Bottom; j <= imageOut.Height; j++)
                        {
                            int whiteCount = 0;
                            for (int i = rect.Left; i < rect.Right && j < imageOut.Height; i++)
                            {
                                if (pOut[GetIndex(i, j, imageOut.Width)] > 0)
                                    whiteCount++;
                            }
                            if (whiteCount == 0)
                            {
                                rect.Height = j - y;
                                break;
                            }
                        }


                        // Extends left until a column has no nonzero pixel in the current rows;
                        // that empty column is itself included, as is column 0 when it is reached.
                        for (int i = rect.Left - 1; i >= 0; i--)
                        {
                            int whiteCount = 0;
                            for (int j = rect.Top; j < rect.Bottom; j++)
                            {
                                if (pOut[GetIndex(i, j, imageOut.Width)] > 0)
                                    whiteCount++;
                            }
                            if (whiteCount == 0 || i == 0)
                            {
                                rect.Width += rect.Left - i;
                                rect.X = i;
                                break;
                            }
                        }

                        // Extends right the same way but stops before the empty column or at the
                        // image edge, so Width becomes i - Left.
                        for (int i = rect.Right; i <= imageOut.Width; i++)
                        {
                            int whiteCount = 0;
                            for (int j = rect.Top; j < rect.Bottom && i < imageOut.Width; j++)
                            {
                                if (pOut[GetIndex(i, j, imageOut.Width)] > 0)
                                    whiteCount++;
                            }
                            if (whiteCount == 0)
                            {
                                rect.Width = i - rect.Left;
                                break;
                            }
                        }

                        // Grows down again because the wider column span may reach further; the
                        // top stays at seed row y, so pixels above the seed are never included.
                        for (int j = rect.Bottom; j <= imageOut.Height; j++)
                        {
                            int whiteCount = 0;
                            for (int i = rect.Left; i < rect.Right && j < imageOut.Height; i++)
                            {
                                if (pOut[GetIndex(i, j, imageOut.Width)] > 0)
                                    whiteCount++;
                            }
                            if (whiteCount == 0)
                            {
                                rect.Height = j - y;
                                break;
                            }
                        }

                        if (rect.Width > sizeMin.Width && rect.Height > sizeMin.Height &&
                            rect.Width < sizeMax.Width && rect.Height < sizeMax.Height)
                        {
                            result.Add(rect);

                            for (int j = rect.Top; j < rect.Bottom; j++)
                            {
                                for (int i = rect.Left; i < rect.Right; i++)
                                {
                                    int index = GetIndex(i, j, imageOut.Width);
                                    if (pOut[index] == 255)
                                    {
                                        pOut[index] = 0;
                                        pOut[index + 1] = 255;
                                    }
                                }
                            }
                        }

                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Repeatedly finds the first pair whose rectangles, each grown by inflate on every side,
        /// overlap, replaces both with their union and restarts, until no pair qualifies. With
        /// inflate 5, gaps of up to 9 pixels merge: (0,0,20,20) and (28,0,20,20) become
        /// (0,0,48,20). Unions are appended at the end, and Remove deletes the first equal entry,
        /// so two identical rectangles collapse into one.
        /// </summary>
        public static void UnionRectangle(ref List<Rectangle> rects, Size inflate)
        {
            bool unionOK = false;
            do
            {
                unionOK = false;
                for (int i = 0; i < rects.Count - 1; i++)
                {
                    bool IsIntersectsWith = false;

                    int j = i + 1;
                    for (; j < rects.Count; j++)
                    {
                        Rectangle rect0 = rects[i];
                        Rectangle rect1 = rects[j];
                        rect0.Inflate(inflate);
                        rect1.Inflate(inflate);

                        if (rect0.IntersectsWith(rect1))
                        {
                            // Shrinking back makes the union cover only the original rectangles
                            // and lets Remove find them by value.
                            rect0.Inflate(-inflate.Width, -inflate.Height);
                            rect1.Inflate(-inflate.Width, -inflate.Height);

                            rects.Remove(rect0);
                            rects.Remove(rect1);
                            rects.Add(Rectangle.Union(rect0, rect1));
                            IsIntersectsWith = true;
                            break;
                        }
                    }

                    if (IsIntersectsWith)
                    {
                        unionOK = true;
                        break;
                    }
                }
            } while (unionOK);
        }

        /// <summary>
        /// Keeps rectangles wholly inside rectLimits, with touching edges allowed, in input order.
        /// </summary>
        public static List<Rectangle> ContainRectangle(List<Rectangle> rects, Rectangle rectLimits)
        {
            List<Rectangle> result = new List<Rectangle>();
            foreach (Rectangle rect in rects)
                if (rectLimits.Contains(rect))
                    result.Add(rect);
            return result;
        }

        /// <summary>
        /// Returns the first rectangle of largest area, or Rectangle.Empty for an empty list; a
        /// later rectangle of equal area does not replace it.
        /// </summary>
        public static Rectangle MaxRectangle(List<Rectangle> rects)
        {
            Rectangle result = Rectangle.Empty;
            foreach (Rectangle rect in rects)
            {
                if (result == Rectangle.Empty || rect.Width * rect.Height > result.Width * result.Height)
                {
                    result = rect;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the blue byte at each feature point, offset by the corner of rect, into 256 bins.
        /// A bin is a byte, so it wraps to 0 after 255 hits. Every point must fall inside the
        /// buffer.
        /// </summary>
        public static unsafe byte[] GetFeatureHistogram(Rectangle rect, byte* pBuffer, Size sizeBuffer, Point[] pointFeature)
        {
            byte[] result = new byte[256];
            foreach (Point pointNew in pointFeature)
            {
                byte value = pBuffer[GetIndex(rect.X + pointNew.X, rect.Y + pointNew.Y, sizeBuffer.Width)];
                result[value]++;
            }
            return result;
        }

        /// <summary>
        /// Normalises both histograms by their totals and sums sqrt(p * q) over the first
        /// min(length) bins, which gives 1 for equal shapes and 0 for disjoint ones. Example: [2,
        /// 2] against [4, 0] gives sqrt(8 / 16) + 0 = 0.707. An all-zero histogram divides 0 by 0
        /// and yields NaN.
        /// </summary>
        public static double GetSimilarFeature(byte[] feature1, byte[] feature2)
        {
            if (feature1 == null || feature2 == null)
                throw new Exception("feature is null");

            double result = 0.0;
            int sumOfFeature1 = 0;
            int sumOfFeature2 = 0;
            int length = Math.Min(feature1.Length, feature2.Length);
            for (int i = 0; i < length; i++)
            {
                sumOfFeature1 += feature1[i];
                sumOfFeature2 += feature2[i];
            }
            for (int i = 0; i < length; i++)
            {
                result += Math.Sqrt(feature1[i] * feature2[i] / (double)sumOfFeature1 / sumOfFeature2);
            }
            return result;

        }
        /// <summary>
        /// Output (i, j) takes the blue byte of input (i - x, j - y) in all three bytes; a source
        /// column outside the input gives black. Output rows whose source row is outside the input
        /// are skipped and keep their old contents, so with y = 3 rows 0 to 2 are untouched.
        /// </summary>
        public static unsafe void OffSetImage(byte* pIn, byte* pOut, Size sizeIn, Size sizeOut, int x, int y)
        {
            Rectangle rectIn = new Rectangle(0, 0, sizeIn.Width, sizeIn.Height);
            Point pointSrc = new Point();
            for (int j = 0; j < sizeOut.Height; j++)
            {
                pointSrc = new Point(0, j - y);
                if (!rectIn.Contains(pointSrc))
                {
                    continue;
                }
                for (int i = 0; i < sizeOut.Width; i++)
                {
                    pointSrc = new Point(i - x, j - y);
                    int indexOut = GetIndex(i, j, sizeOut.Width);
                    if (!rectIn.Contains(pointSrc))
                    {
                        *(pOut + indexOut) = 0;
                        *(pOut + indexOut + 1) = 0;
                        *(pOut + indexOut + 2) = 0;
                        continue;
                    }
                    int indexIn = GetIndex(pointSrc.X, pointSrc.Y, sizeIn.Width);
                    byte value = *(pIn + indexIn);
                    *(pOut + indexOut) = *(pOut + indexOut + 1) = *(pOut + indexOut + 2) = value;
                }
            }
        }
        #endregion 静态成员变量与静态方法
    }
}
