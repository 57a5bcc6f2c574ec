/*
 * Wraps a long counter whose increment, read and reset go through Interlocked, so threads can
 * share one instance.
 */
using System.Threading;

namespace SmartEmgLib.Utils
{
    class ThreadSafeCounter
    {
        private long _counter;

        public long Increment()
        {
            return Interlocked.Increment(ref this._counter);
        }

        public long GetCount()
        {
            return Interlocked.Read(ref this._counter);
        }

        public void Reset()
        {
            Interlocked.Exchange(ref this._counter, 0);
        }
    }
}
