/*
 * Runs the library's jobs end to end through one SmEmgManager per test: searching, checking
 * sensors online, connecting, syncing clocks, starting the stream, reading sync frames, baseline,
 * gain and filter changes, stopping, disconnecting, writing serials, registering devices and
 * saving. The helpers build on each other: Connect adds the addresses and opens the links, Start
 * also syncs every clock before starting at high gain, and Frames polls the manager until enough
 * frames have come in. WaitFor turns each asynchronous effect into a bounded poll. Dispose stops a
 * running or saving manager before disconnecting, so the next test in the collection finds the
 * sensors idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SmartEmgLib._SmEmg;
using Xunit;

namespace SmartEmgLib.Tests
{
    /// <summary>
    /// The library's jobs through SmEmgManager, against the stand-in sensors of
    /// stubs/InTheHand.Net/sensors-in-range.txt. One at a time: they share the sensors.
    /// </summary>
    [Collection("Sensors")]
    public class SensorJobTests : IDisposable
    {
        /// <summary>
        /// Addresses the tests expect to find in range; SensorA reports battery 87 and serial
        /// 20481.
        /// </summary>
        internal const string SensorA = "0CB815A3E1F2";
        internal const string SensorB = "0CB815A3E2C6";
        /// <summary>
        /// An address that connection and online checks are expected to fail on.
        /// </summary>
        internal const string OutOfRange = "0CB815A3E399";

        internal readonly SmEmgManager Manager = new SmEmgManager();

        /// <summary>
        /// Checks the condition before each sleep, so a condition that already holds returns at
        /// once; otherwise it polls every 20 ms and fails the test once the default 10000 ms have
        /// gone by.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int timeout_ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < timeout_ms, "timed out");
                Thread.Sleep(20);
            }
        }

        internal async Task Connect(params string[] addresses)
        {
            Manager.AddBluetoothDeviceToEmgList(addresses, false);
            await Manager.ConnectAsync();
        }

        /// <summary>
        /// Start needs every sensor synced: the Assert.All fails the test before StartAllEmg if any
        /// clock sync returned false.
        /// </summary>
        internal async Task Start(string[] addresses, bool filterEnabled = true)
        {
            await Connect(addresses);
            Assert.All(Manager.SyncAll_Sync(), Assert.True);
            await Manager.StartAllEmg(SmEmg.AmpGainE.HighGain, filterEnabled: filterEnabled);
            WaitFor(() => Manager.Started);
        }

        /// <summary>
        /// Each call makes a new GUID-named folder under the temp path, so tests that write files
        /// never see one another's output.
        /// </summary>
        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Waits until the orchestrator has given at least count sync frames.
        /// </summary>
        internal SmEmgSyncFrame[] Frames(bool mV, int count = 100)
        {
            var frames = new List<SmEmgSyncFrame>();
            WaitFor(() =>
            {
                frames.AddRange(Manager.GetAllFrameAvaliable(mV) ?? new SmEmgSyncFrame[0]);
                return frames.Count >= count;
            });
            return frames.ToArray();
        }

        /// <summary>
        /// Population standard deviation, dividing by n: for {1, 3} the mean is 2, the variance (1
        /// + 1) / 2 = 1, the result 1. Empty input throws from Average.
        /// </summary>
        static double StdDev(IEnumerable<double> values)
        {
            var v = values.ToArray();
            var mean = v.Average();
            return Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / v.Length);
        }

        public void Dispose()
        {
            // Only a running or saving manager is stopped, and the wait for Stopped comes before
            // disconnecting.
            if (Manager.Started || Manager.Saving)
            {
                Manager.StopAllEmg();
                WaitFor(() => Manager.Stopped);
            }
            Manager.DisconnectSync();
            foreach (var emg in Manager.SmEmgList)
                emg.Disconnect();
            // The orchestrator is null when nothing was started, hence the null-conditional.
            Manager.Orchestrator?.Stop().Wait();
        }

        [Fact]
        public void SearchDevices_Sync_KeepsTheDevicesWhoseNameHoldsTheFilter()
        {
            var found = Manager.SearchDevices_Sync("smartemg");
            Assert.Equal(new[] { SensorA, SensorB }, found.Select(d => d.DeviceAddress.ToString()));
            Assert.Equal(StatusE.SearchDone, Manager.Status);

            Assert.Empty(Manager.SearchDevices_Sync("headset"));
        }

        [Fact]
        public void CheckOnlineSync_Instance_ReadsTheBatteryOfASensorInRange()
        {
            var result = Manager.CheckOnlineSync_Instance(new[] { SensorA, OutOfRange, "not an address" });

            // Each address gets a pair: the one in range reads as 1 with battery 87, the one out
            // of range as -1, the malformed address as -2.
            Assert.Equal(new[] { 1, 87 }, result[0]);
            Assert.Equal(new[] { -1, -1 }, result[1]);
            Assert.Equal(new[] { -2, -1 }, result[2]);
            Assert.Equal(StatusE.UpdateDone, Manager.Status);
        }

        [Fact]
        public async Task ConnectAsync_ReadsBatteryAndSerialAndCountsASensorOutOfRangeAsFailed()
        {
            int connected = -1;
            Manager.EvtEmgManager_Connected += n => connected = n;

            await Connect(SensorA, OutOfRange);

            Assert.Equal(StatusE.Connected, Manager.Status);
            // The connected event reports 1 because only one of the two addresses connects; the
            // other is flagged with ConnectionError.
            Assert.Equal(1, connected);
            var emg = Manager.SmEmgList[0];
            Assert.True(emg.Connected);
            Assert.Equal(87, emg.Battery);
            Assert.Equal(SmEmg.PRODUCT_ID, emg.ProductId);
            Assert.Equal(20481u, emg.Serial);
            Assert.True(Manager.SmEmgList[1].ConnectionError);
        }

        [Fact]
        public async Task SyncAll_Sync_SyncsEachSensorClock()
        {
            await Connect(SensorA, SensorB);

            Assert.Equal(new[] { true, true }, Manager.SyncAll_Sync());

            Assert.Equal(StatusE.Synced, Manager.Status);
            Assert.All(Manager.SmEmgList, emg => Assert.Equal(SmEmg.SyncStatusE.Sync, emg.SyncStatus));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public async Task StartAllEmg_GivesSyncedFramesInAdcCodesAndInMilliVolts(int sensors)
        {
            await Start(new[] { SensorA, SensorB }.Take(sensors).ToArray());

            var codes = Frames(false);
            // Each sensor puts two samples in a frame, so one sensor gives 2 and two sensors give
            // 4; frame ids must rise by exactly one with no gaps.
            Assert.All(codes, f => Assert.Equal(2 * sensors, f.Samples.Length));
            for (int i = 1; i < codes.Length; i++)
                Assert.Equal(codes[i - 1].FrameId + 1, codes[i].FrameId);
            var samples = codes.SelectMany(f => f.Samples).ToArray();
            Assert.InRange(samples.Average(), 1800, 2300);
            Assert.True(StdDev(samples) > 100, "the signal moves");

            // 4095 is the largest 12-bit code, so its millivolt value at high gain bounds every
            // converted sample.
            double max_mV = Esp32AdcFixer.Get_mV(SmEmg.AmpGainE.HighGain, 4095);
            Assert.All(Frames(true).SelectMany(f => f.Samples), v => Assert.InRange(v, 0, max_mV));
        }

        [Theory]
        [InlineData(DataModeE.Events)]
        [InlineData(DataModeE.Queue)]
        public async Task EventsMode_RaisesEachSyncFrameOnce(DataModeE mcuMode)
        {
            Manager.McuMode = mcuMode;
            Manager.OrchestratorMode = DataModeE.Events;
            var frames = new List<SmEmgSyncFrame>();
            // The handler is hooked from the started event, through the manager it hands over, and
            // appends under a lock because the test thread reads the same list.
            Manager.EvtEmgManager_Started += m => m.Orchestrator.EvtNewSyncFramesReceived += (f, stat) =>
            {
                lock (frames)
                    frames.AddRange(f);
            };

            await Start(new[] { SensorA, SensorB });

            WaitFor(() => { lock (frames) return frames.Count > 100; });
            lock (frames)
            {
                Assert.All(frames, f => Assert.Equal(4, f.Samples.Length));
                // Counting distinct frame ids against all frames proves no frame was raised twice.
                Assert.Equal(frames.Count, frames.Select(f => f.FrameId).Distinct().Count());
            }
        }

        [Fact]
        public async Task SyncFrameEvents_SwitchedOffAndOn_RaiseNoBacklog()
        {
            await Start(new[] { SensorA });
            var batches = new List<int>();
            Manager.Orchestrator.EnableSyncFrameEvt = false;
            Manager.Orchestrator.EvtNewSyncFramesReceived += (f, stat) => { lock (batches) batches.Add(f.Length); };
            // With events off for a second about 500 frames go by; a batch above 100 after
            // switching back on would mean they were held and raised late.
            Thread.Sleep(1000);

            Manager.Orchestrator.EnableSyncFrameEvt = true;

            WaitFor(() => { lock (batches) return batches.Count >= 3; });
            lock (batches)
                Assert.All(batches, n => Assert.InRange(n, 1, 100));
        }

        [Fact]
        public async Task SyncOnStart_SyncsTheClocksWhileStarting()
        {
            // No SyncAll_Sync here: with SyncOnStart the start itself must leave the clock in
            // Sync.
            Manager.SyncMode = SyncModeE.SyncOnStart;
            await Connect(SensorA);

            await Manager.StartAllEmg(SmEmg.AmpGainE.HighGain);

            WaitFor(() => Manager.Started);
            Assert.Equal(SmEmg.SyncStatusE.Sync, Manager.SmEmgList[0].SyncStatus);
        }

        [Fact]
        public async Task DoBaseline_CalibratesEachChannelOnItsMean()
        {
            await Start(new[] { SensorA });
            int calibrations = 0;
            // Interlocked because the event can fire off the test thread while WaitFor reads the
            // count.
            Manager.EvtEmgItem_CalibFinished += (emg, calib) => Interlocked.Increment(ref calibrations);
            // Waiting for the start's own calibration first means a count of 2 can only come from
            // DoBaseline.
            WaitFor(() => calibrations == 1); // the one that every start makes

            Manager.DoBaseline();

            WaitFor(() => calibrations == 2, 3000);
            var emg0 = Manager.SmEmgList[0];
            // Each stream of the sensor must calibrate to a value in the same 1800 to 2300 band
            // the raw codes average in.
            Assert.All(emg0.StreamId, id => Assert.InRange(Manager.GetCalib(id), 1800, 2300));
        }

        [Fact]
        public async Task ChangeGain_WhileStarted_ChangesTheSensorGain()
        {
            await Start(new[] { SensorA });
            var high = Frames(false, 200);

            Manager.ChangeGain(SmEmg.AmpGainE.LowGain);
            WaitFor(() => Manager.SmEmgList[0].Gain == SmEmg.AmpGainE.LowGain);
            // Frames read here are dropped so any left from the high gain run stay out of the low
            // gain sample.
            Manager.GetAllFrameAvaliable(false);
            var low = Frames(false, 200);

            // Lower gain must shrink the spread by more than 40 percent.
            Assert.True(StdDev(low.SelectMany(f => f.Samples)) < 0.6 * StdDev(high.SelectMany(f => f.Samples)));
        }

        [Fact]
        public async Task StopAllEmg_StopsEverySensor()
        {
            await Start(new[] { SensorA, SensorB });

            Manager.StopAllEmg();

            WaitFor(() => Manager.Stopped);
            Assert.All(Manager.SmEmgList, emg => Assert.False(emg.Started));
            Assert.Equal(0, Manager.NumStarted);
        }

        [Fact]
        public async Task Disconnect_WhileStarted_StopsTheSensor()
        {
            await Start(new[] { SensorA });
            var emg = Manager.SmEmgList[0];

            emg.Disconnect();

            WaitFor(() => Manager.Stopped);
            Assert.False(emg.Started);
        }

        [Fact]
        public async Task DisconnectSync_ClosesEveryLink()
        {
            await Connect(SensorA, SensorB);
            var emgs = Manager.SmEmgList.ToArray();

            Manager.DisconnectSync();

            Assert.Equal(StatusE.Disconnected, Manager.Status);
            Assert.All(emgs, emg => Assert.False(emg.Connected));
            Assert.Empty(Manager.SmEmgList);
        }

        [Fact]
        public async Task WriteSerialAndProducId_IsWhatALaterConnectionReads()
        {
            await Connect(SensorB);
            Assert.Equal(new uint[] { SmEmg.PRODUCT_ID, 30001 }, Manager.SmEmgList[0].WriteSerialAndProducId(30001));
            Manager.DisconnectSync();

            await Connect(SensorB);

            Assert.Equal(new uint[] { SmEmg.PRODUCT_ID, 30001 }, Manager.SmEmgList[0].GetSerialAndProducId());
        }

        [Fact]
        public async Task StatusUpdate_ReportsTheBattery()
        {
            var battery = -1;
            Manager.EvtEmgItem_StatusUpdated += (emg, status) => battery = status.Battery;

            await Connect(SensorA);

            WaitFor(() => battery == 87);
        }

        [Fact]
        public async Task RegisterDevices_RoundTrip()
        {
            var dir = NewFolder();
            // A file that is no sensor must be ignored by GetRegisterDevices and must not keep
            // DeRegisterDevices from leaving the list empty.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a sensor");
            await Connect(SensorA, SensorB);

            SmEmgManager.RegisterDevices(Manager.SmEmgList.ToArray(), dir);
            var configs = SmEmgManager.GetRegisterDevices(dir).OrderBy(c => c.MacAddress).ToArray();

            Assert.Equal(new[] { SensorA, SensorB }, configs.Select(c => c.MacAddress));
            Assert.Equal(Manager.SmEmgList.Select(e => (int)e.Serial), configs.Select(c => c.Serial));
            Assert.All(configs, c => Assert.Equal(SmEmg.PRODUCT_ID, c.ProductId));

            // The empty listener is what lets the change to Name mark configs[0] as modified, so
            // onlyIfModified writes it and keeps the second config's stored default.
            configs[0].PropertyChanged += (s, e) => { };
            configs[0].Name = "left arm";
            configs[1].Name = "right arm"; // no listener: not marked as modified
            SmEmgManager.UpdateDevices(configs, dir, onlyIfModified: true);
            var updated = SmEmgManager.GetRegisterDevices(dir).OrderBy(c => c.MacAddress).ToArray();
            Assert.Equal(new[] { "left arm", "Emg" }, updated.Select(c => c.Name));

            SmEmgManager.DeRegisterDevices(configs, dir);
            Assert.Empty(SmEmgManager.GetRegisterDevices(dir));
        }

        [Fact]
        public async Task SetFilterStatus_OnTheRun_SmoothsTheSignal()
        {
            await Start(new[] { SensorA }, filterEnabled: false);
            var raw = Frames(false, 200);

            Manager.SetFilterCutOff(20);
            Manager.SetFilterStatus(true);
            // The pause and the dropped frames keep unfiltered frames out of the filtered sample.
            Thread.Sleep(200);
            Manager.GetAllFrameAvaliable(false);
            var filtered = Frames(false, 200);

            // Mean absolute step between neighbouring channel 0 samples: 2000, 2010, 1990 gives
            // steps 10 and 20, mean 15. Filtering must halve it.
            Func<SmEmgSyncFrame[], double> steps = f => f.Skip(1).Select((x, i) => Math.Abs(x.Samples[0] - f[i].Samples[0])).Average();
            Assert.True(steps(filtered) < 0.5 * steps(raw));
        }

        [Fact]
        public async Task SaveFile_WritesARowPerSavedFrame()
        {
            await Start(new[] { SensorA, SensorB });
            Manager.StartSave();
            Thread.Sleep(500);
            Manager.StopSave();
            var dir = NewFolder();
            var culture = Thread.CurrentThread.CurrentCulture;
            // The Italian culture uses a comma as decimal separator, which would clash with the
            // comma between values; the file must still parse with the invariant culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
            try
            {
                Manager.SaveFile(dir);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var saved = Manager.GetSavedFrames(true);
            var rows = File.ReadAllLines(Path.Combine(dir, "emg_sync_ms__mV.csv"));
            Assert.Equal(saved.Length, rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                var fields = rows[i].Split(';');
                // Row i is stamped i × 2 ms, one frame per 2 ms, so row 3 reads 6.
                Assert.Equal(i * 2.0, double.Parse(fields[0], CultureInfo.InvariantCulture), 6);
                var values = fields[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(4, values.Length);
                for (int j = 0; j < values.Length; j++)
                    Assert.Equal(saved[i].Samples[j], values[j], 9);
            }
        }

        [Fact]
        public async Task SaveStream_WritesTheKeptFramesAsARecord()
        {
            await Start(new[] { SensorA });
            var emg = Manager.SmEmgList[0];
            emg.StartSaveStream();
            var recording = Stopwatch.StartNew();
            while (recording.ElapsedMilliseconds < 500)
                emg.GetSavedData(); // while frames are being kept
            emg.StopSaveStream();
            var path = Path.Combine(NewFolder(), "emg0.rec");
            // The megabyte of zeros left in the file makes the size check prove SaveStream
            // replaces the old content instead of writing over its start.
            File.WriteAllBytes(path, new byte[1 << 20]);

            emg.SaveStream(path);

            var record = SmEmgFileRecord.FromFile(path);
            var kept = emg.GetSavedData();
            Assert.Equal(500, record.Frequency);
            Assert.Equal(2, record.NumberOfEmg);
            for (int ch = 0; ch < 2; ch++)
                Assert.Equal(kept.SelectMany(f => f.Streams[ch].Samples).Select(x => (x.Sample, x.Time_us)),
                             record.Streams[ch].Samples.Select(x => (x.Sample, x.Time_us)));
            Assert.NotEmpty(record.Streams[0].Samples);
            // The size is a fixed 20 bytes plus 16 bytes per sample in each of the two streams,
            // sized by stream 0's count: 250 samples give 20 + 8000 = 8020 bytes.
            Assert.Equal(4 * 3 + 4 * 2 + 16 * 2 * record.Streams[0].Samples.Count, new FileInfo(path).Length);
        }
    }
}
