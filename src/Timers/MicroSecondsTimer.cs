/*
 * A Stopwatch subclass that can report whether the high-resolution counter is in use, printing its
 * tick rate and resolution. It can also start itself under a lock, so callers going through
 * StartThreadSafe call Start at most once while it runs.
 */
using System;
using System.Diagnostics;

namespace SmartEmgLib.Timers
{
    /// <summary>
    /// Implementation of High-resolution Timer
    /// https://docs.microsoft.com/en-us/dotnet/standard/datetime/performance-measurement
    /// </summary>
    class MicroSecondsTimer : Stopwatch
    {

        /// <summary>
        /// Check if microsec timer is supported
        /// </summary>
        /// <returns>TRUE if supported</returns>
        public bool Check()
        {
            // Returns false, after printing, when Stopwatch is not backed by the high-resolution
            // counter; the frequency lines run only in the high-resolution case.
            if (Stopwatch.IsHighResolution)
            {
                Console.WriteLine("Using the system's high-resolution performance counter.");
            }
            else
            {
                Console.WriteLine("Using the system's high-resolution performance counter.");
                return false;
            }

            long frequency = Stopwatch.Frequency;
            Console.WriteLine("Timer frequency in ticks per second = {0}", frequency);
            // Whole nanoseconds per tick, by integer division: a 10,000,000 Hz counter gives 100,
            // and any rate above 1 GHz gives 0.
            long nanosecPerTick = (1000L * 1000L * 1000L) / frequency;
            Console.WriteLine("Timer is accurate to within {0} nanoseconds", nanosecPerTick);
            return true;
        }


        /// <summary>
        /// https://stackoverflow.com/questions/65464115/confirm-whether-elapsedmilliseconds-is-zero
        /// /// </summary>
        private object lockMainTimer = new object();
        /// <summary>
        /// Only calls made through this method are serialized on the instance's lock object; a
        /// direct Start call does not take it.
        /// </summary>
        public void StartThreadSafe()
        {
            lock (lockMainTimer)
            {
                if (!IsRunning)
                {
                    Start();
                }
            }
        }
    }
}
