/*
 * Holds decoded device status values: counters, local frequency, calibration values and battery
 * level.
 */
namespace SmartEmgLib._SmEmg
{
    /// <summary>
    /// decoded payload
    /// </summary>
    public class SmEmgStatus
    {
        public int ErrorCount { get; set; } = -1;                   // if not set ==> -1
        public long Count { get; set; } = -1;                       // if not set ==> -1;
        public double FreqLocal { get; set; } = -1;                 // if not set ==> -1;

        public SmEmgStatus(int errorCount, long count, double freqLocal, double[] calib, int battery)
        {
            ErrorCount = errorCount;
            Count = count;
            FreqLocal = freqLocal;
            Calib = calib;
            Battery = battery;
        }
        /// <summary>
        /// Battery-only status: counters and frequency are zero, not the -1 unset marker, and there
        /// is no calibration array.
        /// </summary>
        public SmEmgStatus(int battery)
        {
            ErrorCount = 0;
            Count = 0;
            FreqLocal = 0;
            Calib = null;
            Battery = battery;
        }

        public double[] Calib { get; set; }

        public int Battery { get; set; }
        public override string ToString()
        {
            // Calib is left out of the text; frequency prints with two decimals, e.g. 49.5 as
            // 49.50.
            return $"Count:{Count} ErrorCount:{ErrorCount} Freq:{FreqLocal:0.00} Batt:{Battery}";
        }
    }
}
