using System;

namespace SmartEmgLib.Timers
{
    class TimerUtil
    {
        public static long Now_ms()
        {
            // The Unix millisecond value is absolute, so the local offset doesn't change the
            // number returned.
            DateTimeOffset time = DateTimeOffset.Now; //this is local time with current offset
            long unixTime = time.ToUnixTimeMilliseconds();
            return unixTime;
        }
    }

}
