/*
 * Represents one timestamped frame of sample values, with conversion to a flat float array and to
 * millivolts.
 */
using System.Linq;

namespace SmartEmgLib._SmEmg
{
    public class SmEmgSyncFrame 
    { 
        public SmEmgSyncFrame(double time, int frameId, double[] data)
        {
            Time_us = time;
            FrameId = frameId;
            Samples = data;
        }

        public double Time_us { get; set; }
        public int FrameId { get; set; }
        public double[] Samples { get; set; }

        /// <summary>
        /// The layout is [time, frame id, samples...], so n samples give n+2 floats; converting to
        /// float can lose precision on large timestamps.
        /// </summary>
        public float[] toFloatArray()
        {
            float[] floats = new float[this.Samples.Length + 2];
            floats[0] = (float)this.Time_us;
            floats[1] = this.FrameId;
            for (int i = 0; i < this.Samples.Length;i++)
            {
                floats[i+2] = (float)this.Samples[i];
            }
            return floats;
        }

        

        /// <summary>
        /// Returns a new frame with the same time and id, each sample converted for the given gain;
        /// this frame is left unchanged.
        /// </summary>
        public SmEmgSyncFrame ConvertToMv(SmEmg.AmpGainE gain)
        {
            double[] arrDouble = new double[Samples.Length];
            for (int i = 0; i < Samples.Length; i++)
            {
                arrDouble[i] = Esp32AdcFixer.Get_mV(gain, Samples[i]);
            }
            return new SmEmgSyncFrame(Time_us, FrameId, arrDouble);
        }
    }

}
