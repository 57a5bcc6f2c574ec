/*
 * Tests SmEmgDecoder by building data frames by hand and feeding them in chosen reads. The tests
 * cover the sum-mod-128 checksum, frames split across reads, sample timing between two stamps, a
 * battery message inside the data, error counting and recovery, and demo counter gaps. Frame
 * builds the bytes, Decoder makes a decoder on a started timer at 500, and Decode gathers every
 * read's samples per channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartEmgLib._SmEmg;
using SmartEmgLib.Timers;
using Xunit;

namespace SmartEmgLib.Tests
{
    /// <summary>
    /// The rules of the sensors' byte stream (shared/SENSOR-PROTOCOL.md) as SmEmgDecoder reads them.
    /// </summary>
    public class DecoderTests
    {
        /// <summary>
        /// A data frame stamped t (100 µs ticks), its samples slot by slot, channel by channel.
        /// </summary>
        internal static byte[] Frame(long t, params int[] codes)
        {
            // The head byte carries 0xC0 plus bits 21 to 26 of t, and the next three bytes carry 7
            // bits each. For t = 1000 that gives C0, 0, 7, 104 (7 × 128 + 104 = 1000). Each 12-bit
            // code is split into its high and low 6 bits: 4000 gives 62 and 32.
            var f = new List<byte> { (byte)(0xC0 | (t >> 21 & 0x3F)), (byte)(t >> 14 & 0x7F), (byte)(t >> 7 & 0x7F), (byte)(t & 0x7F) };
            foreach (var v in codes)
                f.AddRange(new[] { (byte)(v >> 6), (byte)(v & 0x3F) });
            f.Add(0);
            var frame = f.ToArray();
            // The trailing 0 only reserves the checksum byte; skipLast sums the bytes before it,
            // modulo 128.
            frame[frame.Length - 1] = SmEmgDecoder.CrcMod128(ref frame, skipLast: true);
            return frame;
        }

        internal static SmEmgDecoder Decoder(int samplesPerFrame, int channels, bool demo = false, bool filter = false)
        {
            var timer = new MicroSecondsTimer();
            timer.Start();
            // The 500 sits in the place that the zero-frequency test sets to 0. The channel map
            // lists the channels in order, 0 to channels − 1.
            return new SmEmgDecoder(samplesPerFrame, channels, 0, Enumerable.Range(0, channels).ToArray(), ref timer, 500, 50, filter, demo, -1);
        }

        static List<SmEmgFrameSample>[] Decode(SmEmgDecoder decoder, params byte[][] reads)
        {
            // Two lists are fixed, so Decode serves decoders of at most two channels; a read that
            // yields null adds nothing.
            var samples = new List<SmEmgFrameSample>[] { new List<SmEmgFrameSample>(), new List<SmEmgFrameSample>() };
            foreach (var read in reads)
            {
                var streams = decoder.Decode(read, read.Length, true);
                for (int ch = 0; streams != null && ch < streams.Length; ch++)
                    samples[ch].AddRange(streams[ch].Samples);
            }
            return samples;
        }

        [Fact]
        public void Crc_IsTheSumOfTheBytesBeforeItModulo128()
        {
            var battery = new byte[] { 0x81, 0x20, 0x00 };
            // 0x81 + 0x20 = 161, and 161 mod 128 = 33 = 0x21.
            Assert.Equal(0x21, SmEmgDecoder.CrcMod128(ref battery, skipLast: true));
            Assert.True(SmEmgDecoder.ValidateCrcMod128(new byte[] { 0x81, 0x20, 0x21 }));
            Assert.False(SmEmgDecoder.ValidateCrcMod128(new byte[] { 0x81, 0x20, 0x22 }));
            Assert.False(SmEmgDecoder.ValidateCrcMod128(new byte[0]));
        }

        [Fact]
        public void FramesSplitAcrossReads_GiveTheirSamplesTimedBetweenTwoStamps()
        {
            var decoder = Decoder(2, 2);
            var stream = Frame(1000, 1, 2, 3, 4).Concat(Frame(1040, 4000, 4001, 4002, 4003)).Concat(Frame(1080, 7, 8, 9, 10)).ToArray();

            // A frame here is 4 + 2 × 2 × 2 + 1 = 13 bytes. The first read holds only 3 bytes of
            // the head, and the second ends 2 bytes into the second frame, so the decoder must
            // carry partial frames across reads.
            var samples = Decode(decoder, stream.Take(3).ToArray(), stream.Skip(3).Take(12).ToArray(), stream.Skip(15).ToArray());

            // The samples of a frame come out with the next frame, spread between the two stamps.
            Assert.Equal(new double[] { 1, 3, 4000, 4002 }, samples[0].Select(s => s.Sample));
            Assert.Equal(new double[] { 2, 4, 4001, 4003 }, samples[1].Select(s => s.Sample));
            // Stamps 1000 and 1040 ticks of 100 µs are 100000 and 104000 µs. The two samples of a
            // frame split those 4000 µs, giving 100000 and 102000. The third frame's samples wait
            // for a fourth frame.
            Assert.Equal(new long[] { 100000, 102000, 104000, 106000 }, samples[0].Select(s => s.Time_us));
            // At 500 Hz a sample period is 2000 µs, and 100000 / 2000 = 50.
            Assert.Equal(new[] { 50, 51, 52, 53 }, samples[0].Select(s => s.FrameId));
            Assert.Equal(0, decoder.GlobalErrorsCount);
        }

        [Fact]
        public void BatteryFrameBetweenDataFrames_SetsTheBattery()
        {
            var decoder = Decoder(1, 1);

            var samples = Decode(decoder, Frame(100, 5).Concat(new byte[] { 0x81, 42, (0x81 + 42) % 128 }).Concat(Frame(120, 6)).Concat(Frame(140, 7)).ToArray());

            Assert.Equal(42, decoder.Battery);
            // The samples of frame 140 would need a later frame, so only 5 and 6 come out.
            Assert.Equal(new double[] { 5, 6 }, samples[0].Select(s => s.Sample));
            Assert.Equal(0, decoder.GlobalErrorsCount);
        }

        [Fact]
        public void BadBytes_AreCountedAndSkipped()
        {
            var decoder = Decoder(1, 1);
            var corrupt = Frame(120, 6);
            corrupt[corrupt.Length - 1] ^= 1;

            var samples = Decode(decoder, Frame(100, 5).Concat(new byte[] { 0x05 }).Concat(corrupt).Concat(Frame(140, 7)).Concat(Frame(160, 8)).ToArray());

            // The two errors are the stray 0x05 byte and the frame with the flipped checksum bit.
            Assert.Equal(2, decoder.GlobalErrorsCount);
            // A bad frame drops the stamp before it, so the next frame only opens a new interval.
            Assert.Equal(new double[] { 7 }, samples[0].Select(s => s.Sample));

            // A frame cut short loses only itself: the head that cuts it starts the next frame.
            decoder = Decoder(1, 1);
            samples = Decode(decoder, Frame(100, 5).Concat(Frame(120, 6).Take(3)).Concat(Frame(140, 7)).Concat(Frame(160, 8)).Concat(Frame(180, 9)).ToArray());

            // The frame cut to its 3 head bytes is the one error. Frame 100's interval is lost
            // with it, and 140 to 160 and 160 to 180 give 7 and 8.
            Assert.Equal(1, decoder.GlobalErrorsCount);
            Assert.Equal(new double[] { 7, 8 }, samples[0].Select(s => s.Sample));
        }

        [Fact]
        public void ZeroSamplingFrequency_FailsTheConstruction()
        {
            var timer = new MicroSecondsTimer();
            // The decoder fails in its constructor, before its timer is ever started.
            Assert.Throws<DivideByZeroException>(() => new SmEmgDecoder(1, 1, 0, new[] { 0 }, ref timer, 0, 50, false, false, -1));
        }

        [Fact]
        public void Frame_WithoutSamples_StillPrints()
        {
            // A frame with no streams, and one whose stream has no samples, both still print their
            // id.
            Assert.Contains("EMG3", new SmEmgFrame(3).ToString());
            Assert.Contains("EMG4", new SmEmgFrame(4, new[] { new SmEmgFrameStream(0) }).ToString());
        }

        [Fact]
        public void Demo_CountsTheCounterValuesThatWereSkipped()
        {
            var decoder = Decoder(2, 1, demo: true);

            var samples = Decode(decoder, Frame(100, 1, 2), Frame(140, 3, 6), Frame(180, 4095, 1), Frame(220, 2, 3));

            // The counter gaps work out as follows. 3 to 6 skips 2, and 6 to 4095 skips 4088. 4095
            // to 1 wraps at 4096 and skips only 0, so it counts 1. The fourth frame's samples are
            // not out yet.
            Assert.Equal(new[] { 0, 0, 0, 2, 4088, 1 }, samples[0].Select(s => s.SkipedPacket));
        }
    }
}
