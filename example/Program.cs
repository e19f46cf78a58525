// The host's part, in place of the video-surveillance host that loads this plug-in and can't be
// had here: it feeds a raw YV12 file to the plug-in as a camera would and prints the events.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using IAnalyze;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Example.exe FILE [WIDTH HEIGHT]: FILE holds whole YV12 frames of WIDTH x HEIGHT (352 x 288
        /// when left out). It runs one session, starting the file over at its end.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe FILE [WIDTH HEIGHT]");
                return 1;
            }
            int width = args.Length > 2 ? int.Parse(args[1]) : 352;
            int height = args.Length > 2 ? int.Parse(args[2]) : 288;
            int frameSize = width * height * 3 / 2;
            if (!File.Exists(args[0]))
            {
                Console.WriteLine("No such file: " + args[0]);
                return 1;
            }
            byte[] video = File.ReadAllBytes(args[0]);
            if (video.Length == 0 || video.Length % frameSize != 0)
            {
                Console.WriteLine(args[0] + " is not a whole number of " + width + "x" + height + " YV12 frames");
                return 1;
            }

            // The host finds the strategy as the plug-in's type that implements IAnalyzeStrategy.
            Type type = typeof(SmokeFireAnalyze.SmokeFireAnalyze).Assembly.GetTypes()
                .First(t => !t.IsInterface && typeof(IAnalyzeStrategy).IsAssignableFrom(t));
            IAnalyzeStrategy strategy = (IAnalyzeStrategy)Activator.CreateInstance(type);
            strategy.Analyze = new SmokeFireAnalyze.SmokeFireAnalyze();
            Console.WriteLine("FrameSkipRate " + strategy.FrameSkipRate + ", FrameAnalyzeCount " + strategy.FrameAnalyzeCount
                + ", FrameAlarmThreshold " + strategy.FrameAlarmThreshold);
            strategy.AnalyzeBegin += (sender, e) => Console.WriteLine("begin " + e.GroupID);
            strategy.AnalyzeAlarm += (sender, e) =>
            {
                Console.WriteLine("alarm " + e.GroupID + " frame " + e.FrameIndex + " at " + e.Time.ToString("HH:mm:ss.fff")
                    + string.Concat(e.Region.Select((r, i) => " " + r + " type " + e.RegionType[i])));
                e.AlarmFrame.Dispose();
            };
            strategy.AnalyzeEnd += (sender, e) => Console.WriteLine("end " + e.GroupID);

            Thread session = new Thread(strategy.SyncAnalyzeStrategy);
            session.Start();
            GCHandle pin = GCHandle.Alloc(video, GCHandleType.Pinned);
            int frames = video.Length / frameSize;
            for (int i = 0; session.IsAlive; i = (i + 1) % frames)
                strategy.InputVideoStream(pin.AddrOfPinnedObject() + i * frameSize, width, height);
            pin.Free();
            return 0;
        }
    }
}
