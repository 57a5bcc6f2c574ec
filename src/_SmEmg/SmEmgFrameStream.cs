/*
 * Holds one stream's samples in arrival order and turns them into plotting arrays of raw values or
 * millivolts, with a calibration offset removed.
 */
using System.Collections.Generic;
using System.Linq;

namespace SmartEmgLib._SmEmg
{
    public class SmEmgFrameStream
    {

        /// <summary>
        /// Raw values in order; the calibration averages these.
        /// </summary>
        public double[] GetSampleAsArrayofDouble()
        {
            return Samples.Select(s => s.Sample).ToArray();
        }
               
        public readonly int StreamUid;
        public List<SmEmgFrameSample> Samples = new List<SmEmgFrameSample>();
        public SmEmgFrameStream(int streamUid)
        {
            StreamUid = streamUid;
        }

        /// <summary>
        /// x is time in seconds, so 2,500,000 µs gives 2.5. In mV mode calib is converted with the
        /// same gain so both terms are millivolts; otherwise calib is subtracted from the raw
        /// value.
        /// </summary>
        public (double[] xx, double[] yy) ToDataPointsDD(bool mv, double calib, SmEmg.AmpGainE gain)
        {

            double[] xx = new double[Samples.Count];
            double[] yy = new double[Samples.Count];
            for (int i = 0; i < this.Samples.Count; i++)
            {
                SmEmgFrameSample s = this.Samples[i];
                double xVal = s.Time_us / 1000000.0;
                double yVal = 0;

                if (mv)
                {
                    double off = Esp32AdcFixer.Get_mV(gain, calib);
                    yVal = s.GetSample_mV(gain) - off;
                }
                else
                {
                    yVal = s.Sample - calib;
                }

                xx[i] = xVal;
                yy[i] = yVal;
            }

            return (xx, yy);
        }

    }
}
