/*
 * Busy-wait helpers that spin on a flag passed by reference until it changes or a timeout,
 * measured on the caller's timer, runs out.
 */
namespace SmartEmgLib.Utils
{
    class ThreadWaitUntil
    {
        public static bool WaitUntilPosOrExpired(ref bool Var, ref Timers.MicroSecondsTimer timer, int expire_ms)
        {
            int loops = 0;
            double elapsed = 0;
            double now = timer.Elapsed.TotalMilliseconds;
            while (Var && elapsed < expire_ms)
            {
                loops++;
                elapsed = timer.Elapsed.TotalMilliseconds - now;
            }
            // True means the timeout ran out; false means the flag changed first. The loop spins
            // without yielding the CPU.
            return elapsed >= expire_ms;
        }

        public static bool WaitUntilNegOrExpired(ref bool Var, ref Timers.MicroSecondsTimer timer, int expire_ms)
        {
            int loops = 0;
            double elapsed = 0;
            double now = timer.Elapsed.TotalMilliseconds;
            while (!Var && elapsed < expire_ms)
            {
                loops++;
                elapsed = timer.Elapsed.TotalMilliseconds - now;
            }
            return elapsed >= expire_ms;
        }
    }
}
