using System.IO;
using System.Reflection;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using SmartEmgLib._SmEmg;
using Xunit;

namespace SmartEmgLib.Tests
{
    /// <summary>
    /// What a sensor's link can say that the stand-in sensors never do.
    /// </summary>
    [Collection("Sensors")]
    public class LinkTests
    {
        /// <summary>
        /// A link that gives its last bytes and then nothing, as one that the sensor has closed.
        /// </summary>
        class ClosingLink : MemoryStream
        {
            public ClosingLink(params byte[] lastBytes) : base(lastBytes) { }
            public override int ReadTimeout { get; set; }
            public override void Write(byte[] buffer, int offset, int count) { }
        }

        static SmEmg Emg(Stream link)
        {
            var emg = new SmEmg(new BluetoothDeviceInfo(new BluetoothAddress(0x0CB815A3E1F2)));
            typeof(SmEmg).GetField("_stream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(emg, link);
            return emg;
        }

        [Fact]
        public void ShortReplyToASerialCommand_GivesZeros()
        {
            var battery = new byte[] { 0x81, 42, (0x81 + 42) % 128 };

            Assert.Equal(new uint[2], Emg(new ClosingLink(battery)).GetSerialAndProducId());
            Assert.Equal(new uint[2], Emg(new ClosingLink(battery)).WriteSerialAndProducId(30001));
        }

        [Fact]
        public void LinkClosedBySensor_EndsTheAcquisition()
        {
            var emg = Emg(new ClosingLink());
            var stopped = new ManualResetEventSlim();
            emg.EvtStoppped += e => stopped.Set();

            emg.StartAsync(new[] { 0, 1 });

            Assert.True(stopped.Wait(5000));
            Assert.False(emg.Started);
        }
    }
}
