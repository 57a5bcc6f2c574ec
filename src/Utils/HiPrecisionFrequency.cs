/*
 * Measures and paces event rates against a Stopwatch. UpdateEvent and UpdateEvent2 add up event
 * counts. Once a full period (1000/Frequency ms) has passed since the last window, they compute
 * ActualFrequency and start a new window. IsExpired instead reports ticks on a fixed grid of
 * period multiples. All of these read the same stopwatch, which is started on construction if it
 * is not already running; it can be passed in so several instances share one clock.
 */
using System;
using System.Diagnostics;

namespace SmartEmgLib.Utils
{
    public class HiPrecisionFrequency
    {
        Stopwatch _sw;
        double _last;
        double _target;
        /// <summary>
        /// Events counted in the current window; cleared whenever a window closes, while TotalEvent
        /// keeps growing.
        /// </summary>
        private double _events;

        public double ActualFrequency { get; private set; }
        public int TotalEvent { get; set; }

        private double _frequency;
        private double _period_ms;
        public double Frequency
        {
            get => _frequency;
            private set
            {
                _frequency = value;
                _period_ms = GetMillisecondsFromFrequency(_frequency);
            }
        }

        public HiPrecisionFrequency(double frequency)
        {
            this._sw = new Stopwatch();
            init(frequency);
        }
        public HiPrecisionFrequency(Stopwatch sw, double frequency)
        {
            this._sw = sw;
            init(frequency);
        }
        private void init(double frequency)
        {
            Frequency = frequency;

            if (!this._sw.IsRunning)
            {
                this._sw.Start();
            }

        }
        public bool UpdateEvent(int events = 1)
        {
            double now = this._sw.Elapsed.TotalMilliseconds;
            double elapsed = now - this._last;
            bool eventTriggered = false;
            _events += events;
            TotalEvent += events;
            if (elapsed >= _period_ms)
            {
                // This equals events*1000/elapsed, the same as UpdateEvent2: at 50 Hz the period
                // is 20 ms, and 12 events over 24 ms give 12*(20/24)*50 = 500.
                this.ActualFrequency = this._events * (this._period_ms / elapsed) * this.Frequency;
                this._last = now;
                _events = 0;
                eventTriggered = true;
            }

            return eventTriggered;
        }
        /// <summary>
        /// alt version 
        /// </summary>
        /// <param name="events"></param>
        /// <returns></returns>
        public bool UpdateEvent2(int events = 1)
        {
            double now = this._sw.Elapsed.TotalMilliseconds;
            double elapsed = now - this._last;
            bool eventTriggered = false;
            _events += events;
            TotalEvent += events;
            if (elapsed >= _period_ms)
            {
                this.ActualFrequency = (this._events * 1000.0) / (elapsed);
                this._last = now;
                _events = 0;
                eventTriggered = true;
            }

            return eventTriggered;
        }
        public bool IsExpired()
        {
            double now = this._sw.Elapsed.TotalMilliseconds;
            bool hit = false;

            if (now > this._target)
            {
                // The next target is the first period multiple after now, so missed periods are
                // skipped rather than replayed: with a 20 ms period and now at 45, the target
                // becomes 60.
                this._target = ((Math.Floor(now / this._period_ms)) + 1) * this._period_ms;
                hit = true;
            }

            return hit;
        }

        public static double GetMillisecondsFromFrequency(double freq)
        {
            return (1000.0 / freq);
        }
    }
}
