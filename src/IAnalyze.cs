using System;
using System.Drawing;

namespace IAnalyze
{
    /// <summary>
    /// Finds the regions of one frame that an analyser reports, each with a type code.
    /// </summary>
    public interface IAnalyze
    {
        bool Analyze(Bitmap image, out Rectangle[] region, out int[] regionType);
        void Reset();
    }

    /// <summary>
    /// Runs analysis sessions over a camera's YV12 frames. The host hands it an IAnalyze, calls
    /// SyncAnalyzeStrategy (which blocks until the session ends) and meanwhile feeds
    /// InputVideoStream.
    /// </summary>
    public interface IAnalyzeStrategy
    {
        event EventHandler<EventArgsAnalyzeBegin> AnalyzeBegin;
        event EventHandler<EventArgsAnalyzeAlarm> AnalyzeAlarm;
        event EventHandler<EventArgsAnalyzeEnd> AnalyzeEnd;
        int FrameSkipRate { get; }
        int FrameAnalyzeCount { get; }
        int FrameAlarmThreshold { get; }
        int Width { get; }
        int Height { get; }
        void InputVideoStream(IntPtr stream, int width, int height);
        IAnalyze Analyze { set; }
        void SyncAnalyzeStrategy();
    }

    /// <summary>
    /// Opens one analysis session; GroupID names it in its alarms and its end.
    /// </summary>
    public class EventArgsAnalyzeBegin : EventArgs
    {
        #region member
        private Guid groupID = Guid.NewGuid();
        private int frameAnalyzeCount;
        #endregion

        public EventArgsAnalyzeBegin(int frameAnalyzeCount)
        {
            this.frameAnalyzeCount = frameAnalyzeCount;
        }

        public Guid GroupID { get { return groupID; } }
        public int FrameAnalyzeCount { get { return frameAnalyzeCount; } }
    }

    /// <summary>
    /// One alarmed frame of a session, with the regions found in it and their type codes.
    /// </summary>
    public class EventArgsAnalyzeAlarm : EventArgs
    {
        #region member
        private Guid groupID;
        private int frameIndex;
        private Bitmap alarmFrame;
        private DateTime time;
        private Rectangle[] region;
        private int[] regionType;
        #endregion

        public EventArgsAnalyzeAlarm(Guid groupID, int frameIndex, Bitmap alarmFrame, DateTime time, Rectangle[] region, int[] regionType)
        {
            this.groupID = groupID;
            this.frameIndex = frameIndex;
            this.alarmFrame = alarmFrame;
            this.time = time;
            this.region = region;
            this.regionType = regionType;
        }

        public Guid GroupID { get { return groupID; } }
        public int FrameIndex { get { return frameIndex; } }
        public Bitmap AlarmFrame { get { return alarmFrame; } }
        public DateTime Time { get { return time; } }
        public Rectangle[] Region { get { return region; } }
        public int[] RegionType { get { return regionType; } }
    }

    /// <summary>
    /// Closes the session named by GroupID.
    /// </summary>
    public class EventArgsAnalyzeEnd : EventArgs
    {
        #region member
        private Guid groupID;
        #endregion

        public EventArgsAnalyzeEnd(Guid groupID)
        {
            this.groupID = groupID;
        }

        public Guid GroupID { get { return groupID; } }
    }
}
