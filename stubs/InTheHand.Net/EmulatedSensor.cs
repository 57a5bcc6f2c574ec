// Stand-in for a SmartEMG sensor in Bluetooth range: it answers the serial protocol of
// shared/SENSOR-PROTOCOL.md on a loopback TCP link, streaming a generated signal in real time.
// The sensors and their starting state come from sensors-in-range.txt beside this assembly.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace InTheHand.Net.Sockets
{
    internal class EmulatedSensor
    {
        const string SensorsFile = "sensors-in-range.txt";
        static readonly Lazy<List<EmulatedSensor>> _inRange = new Lazy<List<EmulatedSensor>>(Load);

        // Amplitude of the generated signal in ADC codes for each gain code 0..3 (max gain first).
        static readonly double[] Amplitude = { 1200, 900, 600, 340 };

        readonly Stopwatch _poweredOn = Stopwatch.StartNew();
        long _clockOffset;

        public ulong Address;
        public string Name;
        public ushort ProductId;
        public uint Serial;
        public int Battery;
        public int Gain;

        public static IReadOnlyList<EmulatedSensor> InRange => _inRange.Value;

        static List<EmulatedSensor> Load()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SensorsFile);
            return File.ReadAllLines(path)
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 5 && !f[0].StartsWith("#"))
                .Select(f => new EmulatedSensor
                {
                    Address = ulong.Parse(f[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    Name = f[1],
                    ProductId = ushort.Parse(f[2], CultureInfo.InvariantCulture),
                    Serial = uint.Parse(f[3], CultureInfo.InvariantCulture),
                    Battery = int.Parse(f[4], CultureInfo.InvariantCulture),
                }).ToList();
        }

        public static EmulatedSensor Find(ulong address)
        {
            return InRange.FirstOrDefault(s => s.Address == address);
        }

        /// <summary>
        /// Opens a link to the sensor and returns the host's end; SocketException when it is not in
        /// range.
        /// </summary>
        public static TcpClient Connect(ulong address)
        {
            var sensor = Find(address);
            if (sensor == null)
                throw new SocketException((int)SocketError.HostDown);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var host = new TcpClient();
            host.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var socket = listener.AcceptSocket();
            listener.Stop();
            new Link(sensor, new NetworkStream(socket, true));
            return host;
        }

        /// <summary>
        /// The sensor clock in 100 µs ticks at the given milliseconds since power-on.
        /// </summary>
        long ClockAt(double poweredOn_ms)
        {
            return Interlocked.Read(ref _clockOffset) + (long)(poweredOn_ms * 10);
        }

        long Clock => ClockAt(_poweredOn.Elapsed.TotalMilliseconds);

        void SetClock(long ticks)
        {
            Interlocked.Exchange(ref _clockOffset, ticks - (long)(_poweredOn.Elapsed.TotalMilliseconds * 10));
        }

        static byte[] WithCrc(params byte[] message)
        {
            int sum = 0;
            for (int i = 0; i < message.Length - 1; i++)
                sum += message[i];
            message[message.Length - 1] = (byte)(sum % 128);
            return message;
        }

        /// <summary>
        /// One connection: a thread reads the host's commands, another streams the data frames.
        /// </summary>
        class Link
        {
            readonly EmulatedSensor _sensor;
            readonly NetworkStream _stream;
            readonly object _writeLock = new object();
            readonly Random _noise = new Random();
            Thread _streamer;
            volatile bool _streaming;

            public Link(EmulatedSensor sensor, NetworkStream stream)
            {
                _sensor = sensor;
                _stream = stream;
                new Thread(Serve) { IsBackground = true, Name = $"Sensor {sensor.Name}" }.Start();
            }

            void Serve()
            {
                var cmd = new byte[8];
                try
                {
                    while (true)
                    {
                        ReadExact(cmd, 0, 1);
                        switch ((char)cmd[0])
                        {
                            case 'G':
                                if (ReadBody(cmd, 5))
                                    StartStreaming(cmd[1] * 10, cmd[2], cmd[3]);
                                break;
                            case 'A':
                                StopStreaming();
                                break;
                            case 'B':
                                Send(WithCrc(0x81, (byte)_sensor.Battery, 0));
                                break;
                            case 'S':
                                if (ReadBody(cmd, 6))
                                {
                                    long value = cmd[1] << 21 | cmd[2] << 14 | cmd[3] << 7 | cmd[4];
                                    if (value != 0)
                                        _sensor.SetClock(value);
                                    long now = _sensor.Clock;
                                    Send(WithCrc(0x53, (byte)(now >> 21 & 0x7F), (byte)(now >> 14 & 0x7F), (byte)(now >> 7 & 0x7F), (byte)(now & 0x7F), 0));
                                }
                                break;
                            case 'L':
                                if (ReadBody(cmd, 3) && cmd[1] < Amplitude.Length)
                                    _sensor.Gain = cmd[1];
                                break;
                            case 'R':
                                var pid = BitConverter.GetBytes(_sensor.ProductId);
                                var serial = BitConverter.GetBytes(_sensor.Serial);
                                Send(WithCrc(0x52, pid[0], pid[1], serial[0], serial[1], serial[2], serial[3], 0));
                                break;
                            case 'M':
                                if (ReadBody(cmd, 8))
                                {
                                    _sensor.ProductId = BitConverter.ToUInt16(cmd, 1);
                                    _sensor.Serial = BitConverter.ToUInt32(cmd, 3);
                                }
                                break;
                            default:
                                // 'F' blinks the LED, which has nothing to show here.
                                break;
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    StopStreaming();
                    _stream.Dispose();
                }
            }

            void ReadExact(byte[] buff, int offset, int count)
            {
                while (count > 0)
                {
                    int n = _stream.Read(buff, offset, count);
                    if (n == 0)
                        throw new EndOfStreamException("The host closed the link.");
                    offset += n;
                    count -= n;
                }
            }

            /// <summary>
            /// Reads the rest of a command of len bytes; false when its checksum is wrong.
            /// </summary>
            bool ReadBody(byte[] cmd, int len)
            {
                ReadExact(cmd, 1, len - 1);
                var copy = cmd.Take(len).ToArray();
                return WithCrc(copy)[len - 1] == cmd[len - 1];
            }

            void Send(byte[] message)
            {
                lock (_writeLock)
                {
                    _stream.Write(message, 0, message.Length);
                }
            }

            void StartStreaming(int frequency, int samplesPerFrame, int chanCode)
            {
                StopStreaming();
                if (frequency <= 0 || samplesPerFrame <= 0 || chanCode > 5)
                    return;
                _streaming = true;
                _streamer = new Thread(() => Stream(frequency, samplesPerFrame, chanCode)) { IsBackground = true };
                _streamer.Start();
            }

            void StopStreaming()
            {
                _streaming = false;
                if (_streamer != null && _streamer != Thread.CurrentThread)
                    _streamer.Join();
            }

            void Stream(int frequency, int samplesPerFrame, int chanCode)
            {
                bool demo = chanCode >= 3;
                int channels = chanCode % 3 == 2 ? 2 : 1;
                int firstChannel = chanCode % 3 == 1 ? 1 : 0;
                double framePeriod_ms = 1000.0 * samplesPerFrame / frequency;
                double start_ms = _sensor._poweredOn.Elapsed.TotalMilliseconds;
                long sampleIndex = 0;
                int counter = 0;
                try
                {
                    for (int n = 1; _streaming; n++)
                    {
                        // Each frame leaves on its own slot of the sensor clock, so its timestamp is
                        // the time it is due, whatever the scheduling delay.
                        double due_ms = start_ms + n * framePeriod_ms;
                        int wait = (int)(due_ms - _sensor._poweredOn.Elapsed.TotalMilliseconds);
                        if (wait > 0)
                            Thread.Sleep(wait);

                        long t = _sensor.ClockAt(due_ms) & 0x7FFFFFF;
                        var frame = new byte[4 + samplesPerFrame * 2 * channels + 1];
                        frame[0] = (byte)(0xC0 | (t >> 21 & 0x3F));
                        frame[1] = (byte)(t >> 14 & 0x7F);
                        frame[2] = (byte)(t >> 7 & 0x7F);
                        frame[3] = (byte)(t & 0x7F);
                        int idx = 4;
                        for (int s = 0; s < samplesPerFrame; s++, sampleIndex++)
                        {
                            for (int ch = 0; ch < channels; ch++)
                            {
                                int v;
                                if (demo && ch == 0)
                                    v = counter = (counter + 1) % 4096;
                                else
                                    v = Signal(sampleIndex / (double)frequency, firstChannel + ch);
                                frame[idx++] = (byte)(v >> 6);
                                frame[idx++] = (byte)(v & 0x3F);
                            }
                        }
                        Send(WithCrc(frame));
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }

            /// <summary>
            /// A 12-bit code around mid-scale: a slow wave, a fast one and noise, scaled by the gain.
            /// </summary>
            int Signal(double time_s, int channel)
            {
                double amplitude = Amplitude[_sensor.Gain];
                double wave = 0.6 * Math.Sin(2 * Math.PI * 8 * time_s + channel) + 0.3 * Math.Sin(2 * Math.PI * 170 * time_s);
                double noise = 0.1 * (2 * _noise.NextDouble() - 1);
                int v = (int)Math.Round(2048 + amplitude * (wave + noise));
                return Math.Max(0, Math.Min(4095, v));
            }
        }
    }
}
