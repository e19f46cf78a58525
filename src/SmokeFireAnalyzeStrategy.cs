/*
 * Runs timed analysis sessions over a video stream and turns per-frame detections into alarm
 * events. SyncAnalyzeStrategy starts a session, resets the analyzer and blocks until
 * InputVideoStream, called from another thread, has analyzed frameAnalyzeCount sampled frames and
 * signals the end. Each sampled frame is decoded into a bitmap and passed to the analyzer. Alarms
 * are held until frameAlarmThreshold of them occur in a session; then all held alarms are raised,
 * and later ones are raised at once. Each alarm takes ownership of its frame bitmap, so a new
 * bitmap is made after every alarm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;

using IAnalyze;

namespace SmokeFireAnalyze
{
  internal class SmokeFireAnalyzeStrategy : IAnalyzeStrategy
  {
    #region member
    /// <summary>
    /// Defaults until the first sampled frame; after that they come from the stream whenever a new
    /// frame bitmap is made.
    /// </summary>
    private int width = 352;
    private int height = 288;
    private int frameSkipRate = 5;
    private int frameAnalyzeCount = 200;
    private int frameAnalyzeIndex = 0;
    private int frameAlarmThreshold = 5;
    private int frameAlarmCount = 0;
    private bool isAnalyzing = false;
    private int tick = 0;
    private Bitmap frameAlarm = null;
    private AutoResetEvent analyzeLock = new AutoResetEvent(false);
    private List<EventArgsAnalyzeAlarm> frameAlarms = new List<EventArgsAnalyzeAlarm>();
    private EventArgsAnalyzeBegin analyzeBegin = null;
    private EventHandler<EventArgsAnalyzeBegin> analyzeBeginHandler;
    private EventHandler<EventArgsAnalyzeAlarm> analyzeAlarmHandler;
    private EventHandler<EventArgsAnalyzeEnd> analyzeEndHandler;
    #endregion member

    #region IAnalyzeStrategy 成员

    /// <summary>
    /// Accessors lock the instance, so handlers can be added or removed while frames are being
    /// processed.
    /// </summary>
    public event EventHandler<EventArgsAnalyzeBegin> AnalyzeBegin
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { analyzeBeginHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { analyzeBeginHandler -= value; }
    }
    public event EventHandler<EventArgsAnalyzeAlarm> AnalyzeAlarm
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { analyzeAlarmHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { analyzeAlarmHandler -= value; }
    }
    public event EventHandler<EventArgsAnalyzeEnd> AnalyzeEnd
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { analyzeEndHandler += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { analyzeEndHandler -= value; }
    }
    public int FrameSkipRate { get { return frameSkipRate; } }
    public int FrameAnalyzeCount { get { return frameAnalyzeCount; } }
    public int FrameAlarmThreshold { get { return frameAlarmThreshold; } }
    public int Width { get { return width; } }
    public int Height { get { return height; } }
    public void InputVideoStream(IntPtr stream, int width, int height)
    {
      if (!isAnalyzing) return;
      // Only every frameSkipRate-th call during a session is processed: with rate 5 that is calls
      // 5, 10, 15 and so on, so 200 analysed frames span about 1000 calls.
      if (++tick % frameSkipRate != 0) return;
      tick = 0;
      if (frameAlarm == null)
      {
        this.width = width;
        this.height = height;
        frameAlarm = new Bitmap(this.width, this.height);
      }
      // The session ends on the sampled frame after the last analysed one. Alarms still held below
      // the threshold were never raised, so their bitmaps are disposed here.
      if (frameAnalyzeIndex >= frameAnalyzeCount)
      {
        isAnalyzing = false;
        frameAnalyzeIndex = 0;
        frameAlarm.Dispose();
        frameAlarm = null;
        if (frameAlarms.Count < frameAlarmThreshold)
        {
          foreach (EventArgsAnalyzeAlarm arg in frameAlarms)
            arg.AlarmFrame.Dispose();
        }
        frameAlarms.Clear();
        frameAlarmCount = 0;
        if (analyzeEndHandler != null && analyzeBegin != null)
          analyzeEndHandler(this, new EventArgsAnalyzeEnd(analyzeBegin.GroupID));
        analyzeLock.Set();
      }
      else
      {
        if (frameAnalyzeIndex == 0)
        {
          analyzeBegin = new EventArgsAnalyzeBegin(frameAnalyzeCount);
          if (analyzeBeginHandler != null)
            analyzeBeginHandler(this, analyzeBegin);
        }
        frameAnalyzeIndex++;
        ImageProcessing.YV12.DecodeYV12ToGrey(stream, frameAlarm);
        Rectangle[] region;
        int[] regionType;
        if (analyze.Analyze(frameAlarm, out region, out regionType))
        {
          EventArgsAnalyzeAlarm alarm = new EventArgsAnalyzeAlarm(analyzeBegin.GroupID, frameAnalyzeIndex, frameAlarm, DateTime.Now, region, regionType);
          // Holding the alarm hands frameAlarm over to it; clearing the field makes the next
          // sampled frame allocate a new bitmap rather than overwrite the held one.
          if (frameAlarmCount < frameAlarmThreshold)
          {
            frameAlarms.Add(alarm);
            frameAlarm = null;
            frameAlarmCount++;
          }
          if (frameAlarmCount == frameAlarmThreshold)
          {
            foreach (EventArgsAnalyzeAlarm arg in frameAlarms)
            {
              if (analyzeAlarmHandler != null)
                analyzeAlarmHandler(this, arg);
            }
            frameAlarms.Clear();
          }
          // An alarm held above has already set frameAlarm to null, so it is not raised twice.
          if (frameAlarmCount >= frameAlarmThreshold && frameAlarm != null)
          {
            if (analyzeAlarmHandler != null)
              analyzeAlarmHandler(this, alarm);
            frameAlarm = null;
            frameAlarmCount++;
          }
        }
      }
    }

    IAnalyze.IAnalyze analyze;
    IAnalyze.IAnalyze IAnalyzeStrategy.Analyze
    {
      set { analyze = value; }
    }

    /// <summary>
    /// Blocks the caller until the session ends; it does nothing without an analyzer or while a
    /// session is already running.
    /// </summary>
    public void SyncAnalyzeStrategy()
    {
      if (analyze != null && !isAnalyzing)
      {
        isAnalyzing = true;
        analyze.Reset();
        analyzeLock.WaitOne();
        analyzeLock.Reset();
      }
    }

    #endregion
  }
}
