/*
 * Holds one sample value with its time in µs and its stream uid, plus a frame index derived from
 * the time. Also carries demo-mode gap and timing-deviation fields that the decoder fills in.
 */
using System;
using System.Runtime.CompilerServices;

namespace SmartEmgLib._SmEmg
{
    public class SmEmgFrameSample
    {
        public long Time_us;
        public double Sample;
        public int StreamUid = -1;
        public int FrameId = -1;
        public int SkipedPacket = 0;
        public double deviation_perc = 0;

        public SmEmgFrameSample(long time, double sample, int streamId, double period_us)
        {
            Time_us = time;
            Sample = sample;
            StreamUid = streamId;
            FrameId = GetFrameId(period_us);

        }

        /// <summary>
        /// Example: 103000 µs / 1000 µs gives 103. Math.Round rounds midpoints to even, so 2.5
        /// periods give 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int GetFrameId(double period_us)
        {
            return (int)Math.Round(Time_us / period_us);
        }

        /// <summary>
        /// Conversion to millivolts is delegated to Esp32AdcFixer together with the amplifier gain.
        /// </summary>
        public static double GetSample_mV(SmEmg.AmpGainE g, double sample)
        {
            return   Esp32AdcFixer.Get_mV(g, sample);
        }

        public double GetSample_mV(SmEmg.AmpGainE g)
        {
            return Esp32AdcFixer.Get_mV(g, this.Sample);
        }

    }
}
