/*
 * Counts down a work interval and moves between work, due, break, meeting and away states. The
 * caller drives it by passing elapsed seconds, idle seconds and lock state to Tick, then reads
 * Mode and Remaining.
 */
using System;

namespace Rise
{
    public class ReminderEngine
    {
        private double workSeconds;
        private double breakSeconds;
        private double idleSeconds;
        /// <summary>
        /// Work time to restore when a meeting ends, unless resetAfterMeeting asks for a full
        /// interval instead.
        /// </summary>
        private double savedWork;
        private bool resetAfterMeeting;

        public Mode Mode { get; private set; }
        public double Remaining { get; private set; }

        public ReminderEngine(double work, double rest, double idle, bool reset)
        {
            Configure(work, rest, idle, reset);
        }
        public void Configure(double work, double rest, double idle, bool reset)
        {
            if (work <= 0 || rest <= 0 || idle <= 0) throw new ArgumentOutOfRangeException();
            workSeconds = work; breakSeconds = rest; idleSeconds = idle;
            resetAfterMeeting = reset; savedWork = work;
            // Reconfiguring restarts a work or away interval. A meeting, a break or a pending
            // reminder keeps running.
            if (Mode != Mode.Meeting && Mode != Mode.Break && Mode != Mode.Due) Restart();
        }
        public void Restart() { Mode = Mode.Work; Remaining = workSeconds; }

        public void Tick(double elapsed, double idle, bool locked)
        {
            elapsed = Math.Max(0, elapsed);
            // A due reminder waits. Only enough idle time moves it to Away.
            if (Mode == Mode.Due)
            {
                if (idle >= idleSeconds) { Mode = Mode.Away; Remaining = workSeconds; }
                return;
            }
            if (Mode == Mode.Meeting)
            {
                if (Remaining > 0)
                {
                    Remaining = Math.Max(0, Remaining - elapsed);
                    if (Remaining == 0)
                    {
                        EndMeeting();
                        // A meeting that ends while the user is locked or idle goes straight to
                        // Away.
                        if (locked || idle >= idleSeconds) { Mode = Mode.Away; Remaining = workSeconds; }
                    }
                }
                return;
            }
            if (Mode == Mode.Break)
            {
                Remaining = Math.Max(0, Remaining - elapsed);
                if (Remaining == 0) Restart();
                return;
            }
            // Any lock or idle period resets to a full interval in Away. The next active tick then
            // starts a fresh Work interval.
            if (locked || idle >= idleSeconds) { Mode = Mode.Away; Remaining = workSeconds; return; }
            if (Mode == Mode.Away) { Restart(); return; }
            Remaining = Math.Max(0, Remaining - elapsed);
            if (Remaining == 0) Mode = Mode.Due;
        }

        /// <summary>
        /// Snoozing gives 300 seconds, or five minutes, of work before the next reminder.
        /// </summary>
        public void Snooze() { Mode = Mode.Work; Remaining = 5 * 60; }
        public void StartBreak() { Mode = Mode.Break; Remaining = breakSeconds; }
        public void StartMeeting(double seconds)
        {
            // Only the first StartMeeting saves work time: the remaining seconds when in Work,
            // otherwise a full interval. Extending a meeting therefore keeps the original saved
            // value.
            if (Mode != Mode.Meeting) savedWork = Mode == Mode.Work ? Remaining : workSeconds;
            Mode = Mode.Meeting;
            Remaining = Math.Max(0, seconds);
        }
        public void EndMeeting() { Mode = Mode.Work; Remaining = resetAfterMeeting ? workSeconds : savedWork; }
    }

}
