/*
 * Gathers per-stream samples in memory and saves or loads them as a binary file. AddFrame appends
 * a frame's streams by index. ToFile writes version, stream count and frequency as 32-bit
 * integers, then one sample count per stream, then each stream's samples as a double value
 * followed by a 64-bit time in µs. FromFile reads the same layout back and recomputes each
 * sample's frame index from the frequency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SmartEmgLib._SmEmg
{
    class SmEmgFileRecord
    {
        public int NumberOfEmg { get; }
        public int Frequency { get; }

        /// <summary>
        /// Written as the first integer of the file.
        /// </summary>
        public int VER = 2;
        public SmEmgFrameStream[] Streams;

        public SmEmgFileRecord(int numberOfEmg, int frequency)
        {

            NumberOfEmg = numberOfEmg;
            Frequency = frequency;

            // A negative count gives an empty array, and the loop then does not run. Stream uids
            // equal their index.
            Streams = new SmEmgFrameStream[Math.Max(numberOfEmg, 0)];
            for(int i = 0; i < numberOfEmg; i++)
            {
                Streams[i] = new SmEmgFrameStream(i);
            }
        }

        /// <summary>
        /// Streams are matched by position; a frame with more streams than NumberOfEmg throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void AddFrame(SmEmgFrame frame)
        {
            for(int i = 0; i < frame.Streams.Length; i++)
            {
                var s = frame.Streams[i];
                Streams[i].Samples.AddRange(s.Samples);
            }
        }

        public int GetPeriod()
        {
            // Example: 1000 Hz gives 1000 µs; 3000 Hz truncates to 333.
            return (int)(1000000.0 / Frequency);
        }

        public void ToFile(string filePath)
        {
            using (var writer = new BinaryWriter(File.Open(filePath, FileMode.Create)))
            {
                writer.Write(VER);

                writer.Write(NumberOfEmg);
                writer.Write(Frequency);

                for (int i = 0; i < NumberOfEmg; i++)
                {
                    // All counts come before any sample, so FromFile knows how many pairs belong
                    // to each stream.
                    writer.Write(Streams[i].Samples.Count);
                }

                for (int i = 0; i < NumberOfEmg; i++)
                {
                    var count = Streams[i].Samples.Count;

                    for (int j = 0; j < count; j++)
                    {
                        writer.Write(Streams[i].Samples[j].Sample);
                        writer.Write(Streams[i].Samples[j].Time_us);
                    }
                }
            }
        }

        public static SmEmgFileRecord FromFile(string filePath)
        {
            using (var reader = new BinaryReader(File.Open(filePath, FileMode.Open)))
            {

                var ver = reader.ReadInt32();
                var NumberOfEmg = reader.ReadInt32();
                var Frequency = reader.ReadInt32();

                SmEmgFileRecord rec = new SmEmgFileRecord(NumberOfEmg, Frequency);




                int[] samplesForEachEmg = new int[NumberOfEmg];

                for (int i  = 0; i < NumberOfEmg; i ++)
                {
                    samplesForEachEmg[i] = reader.ReadInt32();

                }
                
                for (int i = 0; i < NumberOfEmg; i++)
                {
                    var count = samplesForEachEmg[i];

                    for (int j = 0; j < count; j++)
                    {
                        double sample = reader.ReadDouble();
                        // Only value and time are stored, so SkipedPacket and deviation_perc come
                        // back as 0 and FrameId is recomputed from GetPeriod.
                        SmEmgFrameSample s = new SmEmgFrameSample(reader.ReadInt64(), sample, rec.Streams[i].StreamUid, rec.GetPeriod());
                        rec.Streams[i].Samples.Add(s);
                    }
                }

                return rec;
                
            }

        }
    }
}
