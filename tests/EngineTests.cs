/*
 * Unit tests for ReminderEngine, driven only through Tick(elapsed seconds, idle seconds, locked)
 * and the mode commands, with a 100 s work length, 30 s break and 60 s idle limit. They pin down
 * how Work turns into Due, how idle time or a locked session turns into Away, and how Break and
 * Meeting count down regardless of idleness. They also check what Remaining becomes when a break
 * or meeting ends, with and without the reset option.
 */
using System;
using Rise;
using Xunit;

namespace Rise.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// The last argument is the reset option; Engine(false) keeps the interrupted work time
        /// when a meeting ends instead of starting fresh.
        /// </summary>
        private static ReminderEngine Engine(bool reset = true) { return new ReminderEngine(100, 30, 60, reset); }

        [Fact]
        public void WorkBecomesDueWhichWaitsForIdleThenAwayUntilActivity()
        {
            ReminderEngine engine = Engine();
            engine.Tick(99, 59, false);
            Assert.Equal(Mode.Work, engine.Mode);
            // 99 s elapsed leaves 1 s; another 5 s overshoots, and Remaining stops at 0 rather
            // than going negative.
            engine.Tick(5, 0, false);
            Assert.Equal(Mode.Due, engine.Mode);
            Assert.Equal(0, engine.Remaining);
            // While Due, elapsed time alone changes nothing; 59 s idle is still under the 60 s
            // limit.
            engine.Tick(1000, 59, false);
            Assert.Equal(Mode.Due, engine.Mode);
            // Exactly 60 s idle is enough, so the limit is inclusive; going Away also refills
            // Remaining to the full 100.
            engine.Tick(1, 60, false);
            Assert.Equal(Mode.Away, engine.Mode);
            Assert.Equal(100, engine.Remaining);
            engine.Tick(1, 61, false);
            Assert.Equal(Mode.Away, engine.Mode);
            // Away holds until idle drops back to 0, and the second spent away is not charged
            // against the new work period.
            engine.Tick(1, 0, false);
            Assert.Equal(Mode.Work, engine.Mode);
            Assert.Equal(100, engine.Remaining);
        }

        [Fact]
        public void LockDuringWorkIsAwayAndNegativeElapsedIsIgnored()
        {
            ReminderEngine engine = Engine();
            // Remaining stays at 100, so negative elapsed time is ignored rather than added.
            engine.Tick(-50, 0, false);
            Assert.Equal(100, engine.Remaining);
            engine.Tick(10, 0, true);
            Assert.Equal(Mode.Away, engine.Mode);
        }

        [Fact]
        public void BreakCountsDownEvenWhenIdleThenStartsFreshWork()
        {
            ReminderEngine engine = Engine();
            engine.Tick(40, 0, false);
            engine.StartBreak();
            // A break ignores both the 500 s idle and the locked flag and just counts down: 30 -
            // 20 = 10.
            engine.Tick(20, 500, true);
            Assert.Equal(Mode.Break, engine.Mode);
            Assert.Equal(10, engine.Remaining);
            // The 10 s overshoot past the break's end is discarded; work restarts at the full 100.
            engine.Tick(20, 0, false);
            Assert.Equal(Mode.Work, engine.Mode);
            Assert.Equal(100, engine.Remaining);
        }

        [Fact]
        public void TimedMeetingRestoresRemainingOrFreshWorkAndIsAwayWhenIdle()
        {
            ReminderEngine keep = Engine(false);
            keep.Tick(40, 0, false);
            keep.StartMeeting(50);
            // Idle time does not interrupt a meeting that still has time left.
            keep.Tick(30, 500, false);
            Assert.Equal(Mode.Meeting, keep.Mode);
            keep.Tick(30, 0, false);
            Assert.Equal(Mode.Work, keep.Mode);
            // With reset off, the 60 s left before the meeting (100 - 40) comes back.
            Assert.Equal(60, keep.Remaining);

            ReminderEngine fresh = Engine(true);
            fresh.Tick(40, 0, false);
            fresh.StartMeeting(50);
            fresh.Tick(50, 0, false);
            // With reset on, the same sequence ends with a fresh 100 instead of 60.
            Assert.Equal(100, fresh.Remaining);

            fresh.StartMeeting(50);
            // A meeting that ends while the session is locked goes straight to Away.
            fresh.Tick(50, 0, true);
            Assert.Equal(Mode.Away, fresh.Mode);
        }

        [Fact]
        public void ManualMeetingWaitsForEndAndKeepsFirstSavedTime()
        {
            ReminderEngine engine = Engine(false);
            engine.Tick(40, 0, false);
            // A zero length makes the meeting manual: even huge elapsed and idle values with a
            // lock keep it in Meeting.
            engine.StartMeeting(0);
            engine.Tick(100000, 100000, true);
            Assert.Equal(Mode.Meeting, engine.Mode);
            // Starting a timed meeting during a manual one gives it a 30 s end but keeps the 60 s
            // saved when the first meeting began.
            engine.StartMeeting(30);
            engine.Tick(30, 0, false);
            Assert.Equal(60, engine.Remaining);

            engine.Tick(60, 0, false);
            Assert.Equal(Mode.Due, engine.Mode);
            // Entering a meeting from Due saves no remaining time, so ending it by hand gives a
            // full 100 even with reset off.
            engine.StartMeeting(0);
            engine.EndMeeting();
            Assert.Equal(Mode.Work, engine.Mode);
            Assert.Equal(100, engine.Remaining);
        }

        [Fact]
        public void SnoozeIsFiveMinutesWhateverTheWorkLength()
        {
            ReminderEngine engine = Engine();
            engine.Tick(100, 0, false);
            // Snooze always sets 300 s, here three times the 100 s work length.
            engine.Snooze();
            Assert.Equal(Mode.Work, engine.Mode);
            Assert.Equal(300, engine.Remaining);
        }

        [Fact]
        public void ReconfiguringKeepsMeetingBreakAndDueButRestartsWork()
        {
            ReminderEngine engine = Engine(false);
            engine.Tick(40, 0, false);
            engine.StartMeeting(10);
            // Changing the settings during a meeting leaves the meeting running.
            engine.Configure(200, 30, 60, false);
            Assert.Equal(Mode.Meeting, engine.Mode);
            engine.Tick(10, 0, false);
            // The saved 60 s is replaced by the new 200 s work length when the meeting ends, even
            // with reset off.
            Assert.Equal(200, engine.Remaining);

            engine.StartBreak();
            engine.Configure(300, 30, 60, false);
            Assert.Equal(Mode.Break, engine.Mode);
            engine.Tick(30, 0, false);
            // 30 s ends the break, then 300 s uses up the new work length, reaching Due.
            engine.Tick(300, 0, false);
            engine.Configure(400, 30, 60, false);
            Assert.Equal(Mode.Due, engine.Mode);

            engine.Snooze();
            engine.Configure(500, 30, 60, false);
            // A snoozed work period counts as work, so reconfiguring restarts it at the new
            // length.
            Assert.Equal(500, engine.Remaining);
            // A zero break length is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => engine.Configure(500, 0, 60, false));
        }
    }
}
