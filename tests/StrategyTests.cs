/*
 * Loads the strategy as a host does, runs a session on its own thread and feeds it frames from the
 * test thread. Each event is recorded with the count of frames fed when it was seen. Feed switches
 * to the patch frame 50 frames after the begin, so the session has alarms to hold back and then
 * release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using IAnalyze;
using Xunit;

namespace SmokeFireAnalyze.Tests
{
    public class StrategyTests
    {
        List<string> events = new List<string>();
        List<EventArgsAnalyzeAlarm> alarms = new List<EventArgsAnalyzeAlarm>();
        /// <summary>
        /// For each alarm, this holds the value of calls when it arrived; beginCall and endCall
        /// stay -1 until their events come.
        /// </summary>
        List<int> alarmCalls = new List<int>();
        int calls = 0;
        int beginCall = -1;
        int endCall = -1;

        /// <summary>Creates the strategy as a host does: the type in the plug-in that implements IAnalyzeStrategy.</summary>
        IAnalyzeStrategy Create()
        {
            // Single fails the test if the assembly holds more than one implementing type.
            Type type = typeof(SmokeFireAnalyze).Assembly.GetTypes().Single(t => !t.IsInterface && typeof(IAnalyzeStrategy).IsAssignableFrom(t));
            IAnalyzeStrategy strategy = (IAnalyzeStrategy)Activator.CreateInstance(type);
            strategy.Analyze = new SmokeFireAnalyze();
            strategy.AnalyzeBegin += (sender, e) => { events.Add("begin " + e.GroupID); beginCall = calls; };
            strategy.AnalyzeAlarm += (sender, e) => { events.Add("alarm " + e.GroupID); alarms.Add(e); alarmCalls.Add(calls); };
            strategy.AnalyzeEnd += (sender, e) => { events.Add("end " + e.GroupID); endCall = calls; };
            return strategy;
        }

        /// <summary>Feeds frames while keepFeeding holds, the smoke-like patch from the 50th after AnalyzeBegin on.</summary>
        void Feed(IAnalyzeStrategy strategy, Func<bool> keepFeeding)
        {
            GCHandle plain = GCHandle.Alloc(AnalyzeTests.Frame(false, false), GCHandleType.Pinned);
            GCHandle patch = GCHandle.Alloc(AnalyzeTests.Frame(true, false), GCHandleType.Pinned);
            while (keepFeeding())
            {
                calls++;
                // Plain frames are fed until a begin is seen and for the first 49 frames after it,
                // then the patch frame.
                GCHandle frame = beginCall < 0 || calls - beginCall < 50 ? plain : patch;
                strategy.InputVideoStream(frame.AddrOfPinnedObject(), AnalyzeTests.Width, AnalyzeTests.Height);
            }
            plain.Free();
            patch.Free();
        }

        [Fact]
        public void SessionHoldsAlarmsUntilTheThresholdAndRaisesEachOnce()
        {
            IAnalyzeStrategy strategy = Create();
            Thread session = new Thread(strategy.SyncAnalyzeStrategy);
            // Background, so a session that never ends cannot keep the test process alive past the
            // one-minute deadline.
            session.IsBackground = true;
            session.Start();
            DateTime deadline = DateTime.Now.AddMinutes(1);
            Feed(strategy, () => session.IsAlive && DateTime.Now < deadline);
            Assert.True(session.Join(1000));

            Assert.StartsWith("begin ", events.First());
            string groupID = events.First().Substring("begin ".Length);
            Assert.Equal("end " + groupID, events.Last());
            // Every 5th frame is processed: 200 are analysed, and the next one ends the session.
            Assert.Equal(strategy.FrameSkipRate * strategy.FrameAnalyzeCount, endCall - beginCall);
            Assert.All(events.Skip(1).Take(events.Count - 2), e => Assert.Equal("alarm " + groupID, e));
            // There must be more than FrameAlarmThreshold alarms, and no more than one for each
            // analysed frame.
            Assert.InRange(alarms.Count, strategy.FrameAlarmThreshold + 1, strategy.FrameAnalyzeCount);
            // The first five go out together, on the fifth alarmed frame; every later one at once.
            Assert.Single(alarmCalls.Take(5).Distinct());
            // With 8 alarms, the first five share one call and the last three add one each: 4
            // distinct values = 8 - 4.
            Assert.Equal(alarms.Count - 4, alarmCalls.Distinct().Count());
            for (int i = 1; i < alarms.Count; i++)
                Assert.True(alarms[i].FrameIndex > alarms[i - 1].FrameIndex, "frame " + alarms[i].FrameIndex + " after " + alarms[i - 1].FrameIndex);
        }

        [Fact]
        public void FramesOutsideASessionAreIgnored()
        {
            IAnalyzeStrategy strategy = Create();
            // SyncAnalyzeStrategy is never called here, so no session is open for these 200
            // frames.
            Feed(strategy, () => calls < 200);
            Assert.Empty(events);
        }
    }
}
