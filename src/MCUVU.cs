/*
 * Holds one track's meter level and uses a one-shot timer that clears VUValue once pushes stop
 * arriving, then reports the track through TimerElapsedEvent.
 */
using BarRaider.SdTools;
using System.Timers;

namespace Midi
{
    public class MCUVU : MCUProtocolItem
    {
        public delegate void TimerElapsed(int channel);
        public TimerElapsed TimerElapsedEvent;

        public int OldVUValue { get; set; } = -1;
        public int Track { get; set; }
        public int VUValue { get; set; }
        public bool VUOverload { get; set; }

        public bool IsMuted {  get; set; }


        private object pushLock = new object();
        public Timer faderTimer = null;
        /// <summary>
        /// Each call restarts the countdown, so the meter falls to zero only faderTimeout
        /// milliseconds after the last push. The interval is fixed by the first call, and later
        /// timeouts are ignored.
        /// </summary>
        public void PushTimer(int faderTimeout = 250)
        {
            try
            {
                lock (pushLock)
                {
                    if (faderTimer == null)
                    {
                        faderTimer = new Timer();
                        faderTimer.AutoReset = false;
                        faderTimer.Interval = faderTimeout;
                        faderTimer.Elapsed += FaderTimer_Elapsed;
                    }
                    else
                        faderTimer.Stop();
                    faderTimer.Start();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on a timer thread, so TimerElapsedEvent handlers are called off the caller's
        /// thread.
        /// </summary>
        private void FaderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            VUValue = 0;
            TimerElapsedEvent?.Invoke(Track);
        }

        public MCUVU() : base() { }

        public override string ToString()
        {
            return $"Track({Track}), VUValue({VUValue}), IsMuted({IsMuted})";
        }
    }
}
