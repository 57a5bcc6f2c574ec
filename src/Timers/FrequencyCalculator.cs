/*
 * Holds a MicroSecondsTimer passed in at construction and an integer counter.
 */
namespace SmartEmgLib.Timers
{
    class FrequencyCalculator
    {
        MicroSecondsTimer _timer;
        int _counter;
        public FrequencyCalculator(MicroSecondsTimer timer)
        {
            _timer = timer;
        }

    }

}
