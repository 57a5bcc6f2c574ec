/*
 * Tests SmEmg on in-memory streams set into its private _stream field by reflection, so no sensor
 * or connection is needed. The cases are a reply too short for the command, a link that fails when
 * its read timeout is set, and a link that simply ends. Being in the xUnit collection "Sensors"
 * keeps this class from running in parallel with other classes of that collection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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
            /// <summary>
            /// MemoryStream gives its bytes and then 0 from Read, which reads as end of stream.
            /// ReadTimeout is overridden because Stream's own accessors throw
            /// InvalidOperationException. Writes are dropped, so commands go nowhere.
            /// </summary>
            public ClosingLink(params byte[] lastBytes) : base(lastBytes) { }
            public override int ReadTimeout { get; set; }
            public override void Write(byte[] buffer, int offset, int count) { }
        }

        /// <summary>
        /// A link that has failed: it takes no timeout, as a closed socket.
        /// </summary>
        class FailedLink : ClosingLink
        {
            /// <summary>
            /// Only the setter is replaced, so reading the timeout still works while setting it
            /// fails.
            /// </summary>
            public override int ReadTimeout { set => throw new ObjectDisposedException("link"); }
        }

        static SmEmg Emg(Stream link)
        {
            // The sensor is only built, never connected, so its address is not used for any link.
            var emg = new SmEmg(new BluetoothDeviceInfo(new BluetoothAddress(0x0CB815A3E1F2)));
            // If the private field is renamed, GetField gives null and this line throws
            // NullReferenceException, failing every test.
            typeof(SmEmg).GetField("_stream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(emg, link);
            return emg;
        }

        [Fact]
        public void ShortReplyToASerialCommand_GivesZeros()
        {
            var battery = new byte[] { 0x81, 42, (0x81 + 42) % 128 };

            // The only reply is a 3-byte battery message followed by end of stream. Both calls
            // must then give two zeros instead of throwing.
            Assert.Equal(new uint[2], Emg(new ClosingLink(battery)).GetSerialAndProducId());
            Assert.Equal(new uint[2], Emg(new ClosingLink(battery)).WriteSerialAndProducId(30001));
        }

        [Fact]
        public void CommandsOnAFailedLink_FailWithoutHoldingTheChannel()
        {
            var emg = Emg(new FailedLink());

            Assert.Throws<ObjectDisposedException>(() => emg.GetSerialAndProducId());
            Assert.Throws<ObjectDisposedException>(() => emg.WriteSerialAndProducId(30002));
            Assert.Throws<ObjectDisposedException>(() => emg.SyncTimer(1, 1.5, SmEmg.SyncDelayAlgE.LastValue));
            // ChangeGain runs on another task and must finish within 3 s. It cannot do so if one
            // of the failed commands above left the channel held.
            Assert.True(Task.Run(() => emg.ChangeGain(SmEmg.AmpGainE.LowGain)).Wait(3000), "the channel is free");
        }

        [Fact]
        public void LinkClosedBySensor_EndsTheAcquisition()
        {
            // The handler is attached before StartAsync, since an empty link can end the
            // acquisition at once.
            var emg = Emg(new ClosingLink());
            var stopped = new ManualResetEventSlim();
            emg.EvtStoppped += e => stopped.Set();

            emg.StartAsync(new[] { 0, 1 });

            Assert.True(stopped.Wait(5000));
            Assert.False(emg.Started);
        }
    }
}
