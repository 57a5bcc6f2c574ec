/*
 * Counts arrivals from several threads with atomic operations and reports when the count reaches a
 * set maximum.
 */
using System.Threading;


namespace SmartEmgLib.Utils
{
    class ThreadSafeBarrier
    {
        private long _max, _counter;

        public ThreadSafeBarrier()
        {
            this._counter = 0;
        }

        public void SetMax(int max)
        {
            Interlocked.Exchange(ref this._max, max);
        }
        public long GetMax()
        {
            return Interlocked.Read(ref this._max);
        }
        public long GetCount()
        {
            return Interlocked.Read(ref this._counter);
        }
        public void Reset()
        {
            Interlocked.Exchange(ref this._counter, 0);
        }
        public bool SetAndTest()
        {
            long val = Interlocked.Increment(ref this._counter);
            // Uses equality, not >=, so only the caller that lands exactly on max sees true; later
            // increments return false until Reset.
            return val == this._max;
        }
    }
}
