/*
 * Drives the analyser directly with synthetic YV12 frames. Frame builds a grey scene with an
 * optional smooth or textured patch. Decode pins the frame and turns its Y plane into a bitmap
 * through the same decoder the strategy uses. Each analyser test feeds a background frame first,
 * so the patch frame is judged against it. The last test checks the decoder alone, on a bitmap
 * whose stride is wider than its pixels.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Xunit;

namespace SmokeFireAnalyze.Tests
{
    public class AnalyzeTests
    {
        internal const int Width = 160;
        internal const int Height = 120;

        /// <summary>
        /// One YV12 frame of width x Height: a grey scene of 60 with, when patch is set, a patch
        /// centred at (centreX, centreY). The smooth patch falls off 3 levels a pixel from 150; the
        /// textured one is a 40 x 40 square of alternating 120 and 220 columns. V and U hold 255 and 0.
        /// </summary>
        internal static byte[] Frame(bool patch, bool textured, int width = Width, int centreX = 80, int centreY = 60)
        {
            // The Y plane has width x Height bytes, then V and U take a quarter of that each: for
            // 160 x 120 that is 19200 + 4800 + 4800 = 28800 bytes.
            byte[] frame = new byte[width * Height * 3 / 2];
            // V gets 255 and U gets 0, so any read of the chroma planes would show in the decoded
            // grey.
            for (int i = width * Height; i < frame.Length; i++)
                frame[i] = (byte)(i < width * Height * 5 / 4 ? 255 : 0);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < width; x++)
                {
                    int value = 60;
                    // The smooth patch is 60 plus 90 less three times the distance, truncated: the
                    // centre is 150, a pixel 10 away is 120, and from 30 away on it is back at the
                    // background 60.
                    if (patch && !textured)
                        value += Math.Max(0, 90 - (int)(3 * Math.Sqrt((x - centreX) * (x - centreX) + (y - centreY) * (y - centreY))));
                    else if (patch && Math.Abs(x - centreX) < 20 && Math.Abs(y - centreY) < 20)
                        value = x % 2 == 0 ? 120 : 220;
                    frame[y * width + x] = (byte)value;
                }
            return frame;
        }

        /// <summary>Decodes a frame into bitmap, by default as the strategy does into a new 32 bpp one.</summary>
        internal static Bitmap Decode(byte[] frame, Bitmap bitmap = null)
        {
            // Without a bitmap, a new one of the default 32 bpp ARGB format at the test size is
            // used.
            bitmap = bitmap ?? new Bitmap(Width, Height);
            // Pinned so the address stays fixed while the unsafe decoder reads it, and freed as
            // soon as decoding is done.
            GCHandle pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
            ImageProcessing.YV12.DecodeYV12ToGrey(pin.AddrOfPinnedObject(), bitmap);
            pin.Free();
            return bitmap;
        }

        [Fact]
        public void SmoothPatchIsReportedOnAStillScene()
        {
            IAnalyze.IAnalyze analyze = new SmokeFireAnalyze();
            Rectangle[] region;
            int[] regionType;
            for (int i = 0; i < 3; i++)
            {
                Assert.False(analyze.Analyze(Decode(Frame(false, false)), out region, out regionType));
                Assert.Null(region);
                Assert.Null(regionType);
            }

            Assert.True(analyze.Analyze(Decode(Frame(true, false)), out region, out regionType));
            Rectangle found = Assert.Single(region);
            // The single region must cover the core within 15 pixels of the centre, where values
            // are at least 105, and stay within 25 pixels, where they drop to 75.
            Assert.True(found.Contains(new Rectangle(65, 45, 30, 30)), found.ToString());
            Assert.True(new Rectangle(55, 35, 50, 50).Contains(found), found.ToString());
            Assert.Equal(new int[] { 2 }, regionType);
        }

        [Theory]
        [InlineData(162, 80, 60)]   // 162 pixels of 24 bpp make 486 bytes a row, padded to 488
        [InlineData(160, 155, 115)] // the patch reaches the right and bottom edges
        [InlineData(160, 12, 60)]   // it reaches the left edge, left of where its top row starts
        public void SmoothPatchIsReportedWhereItIs(int width, int centreX, int centreY)
        {
            IAnalyze.IAnalyze analyze = new SmokeFireAnalyze();
            Rectangle[] region;
            int[] regionType;
            // This frame only sets the background, so its result is not checked.
            analyze.Analyze(Decode(Frame(false, false, width), new Bitmap(width, Height)), out region, out regionType);
            Assert.True(analyze.Analyze(Decode(Frame(true, false, width, centreX, centreY), new Bitmap(width, Height)), out region, out regionType));
            Rectangle found = Assert.Single(region);
            // The core is clipped to the frame: for centre (155, 115) it becomes Rectangle(140,
            // 100, 20, 20), and for centre (12, 60) it becomes Rectangle(0, 45, 27, 30).
            Rectangle inner = Rectangle.Intersect(new Rectangle(centreX - 15, centreY - 15, 30, 30), new Rectangle(0, 0, width, Height));
            Assert.True(found.Contains(inner), found.ToString());
            Assert.True(new Rectangle(centreX - 25, centreY - 25, 50, 50).Contains(found), found.ToString());
        }

        [Fact]
        public void TexturedPatchIsNotReported()
        {
            IAnalyze.IAnalyze analyze = new SmokeFireAnalyze();
            Rectangle[] region;
            int[] regionType;
            analyze.Analyze(Decode(Frame(false, false)), out region, out regionType);
            Assert.False(analyze.Analyze(Decode(Frame(true, true)), out region, out regionType));
            Assert.Null(region);
        }

        [Fact]
        public void ResetMakesTheNextFrameTheBackground()
        {
            SmokeFireAnalyze analyze = new SmokeFireAnalyze();
            Rectangle[] region;
            int[] regionType;
            analyze.Analyze(Decode(Frame(false, false)), out region, out regionType);
            Assert.True(analyze.Analyze(Decode(Frame(true, false)), out region, out regionType));

            analyze.Reset();
            Assert.Null(analyze.StableBackground);
            // After Reset the patch frame is taken as the new background, so it raises nothing;
            // 150 is its centre value at x 80, y 60.
            Assert.False(analyze.Analyze(Decode(Frame(true, false)), out region, out regionType));
            Assert.Equal(150, analyze.StableBackground[80, 60]);
        }

        [Fact]
        public void DecoderWritesTheYPlaneAsGreyWithinTheStride()
        {
            // 6 pixels of 24 bpp make 18 bytes, padded to a stride of 20.
            byte[] frame = new byte[6 * 4 * 3 / 2];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = (byte)(i < 24 ? 40 * (i % 6) + 16 * (i / 6) + 1 : 255);
            Bitmap bitmap = Decode(frame, new Bitmap(6, 4, System.Drawing.Imaging.PixelFormat.Format24bppRgb));
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 6; x++)
                {
                    int value = 40 * x + 16 * y + 1;
                    // A 24 bpp bitmap has no alpha, so GetPixel reads each pixel back as opaque;
                    // for example, (2, 1) must be grey 97.
                    Assert.Equal(Color.FromArgb(255, value, value, value), bitmap.GetPixel(x, y));
                }
        }
    }
}
