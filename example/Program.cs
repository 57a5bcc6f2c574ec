/*
 * Runs one full session through the SmEmgManager singleton. It searches for sensors by name,
 * checks which found addresses answer, then connects, syncs and starts them at high gain. It takes
 * a baseline, records for three seconds and saves the recording to the folder, then stops,
 * registers the sensors and disconnects. Each asynchronous step is followed by a WaitFor on a
 * manager flag. WaitFor gives up silently at its timeout, so only the Status line printed after a
 * step shows whether the step took.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SmartEmgLib._SmEmg;
using SmartEmgLib.NlogUtils;

namespace SmartEmgLib.Example
{
    /// <summary>
    /// Drives the library end to end as a caller does: search, probe, connect, sync, start,
    /// baseline, record, save, stop, register and disconnect.
    /// Arguments: a name filter (default "emg") and a folder for the files (default the current one).
    /// </summary>
    class Program
    {
        /// <summary>
        /// Checks the condition every 20 ms and returns either when it holds or once timeout_ms has
        /// passed, with no sign of which; with the default it blocks at most about 10 s.
        /// </summary>
        static void WaitFor(Func<bool> condition, int timeout_ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < timeout_ms)
                Thread.Sleep(20);
        }

        static void Main(string[] args)
        {
            string filter = args.Length > 0 ? args[0] : "emg";
            string folder = args.Length > 1 ? args[1] : Environment.CurrentDirectory;

            NlogHelper.InitNlog(message => Console.WriteLine($"  [log] {message}"));
            var manager = SmEmgManager.Instance;

            // A null search result becomes an empty array, so the Length, Select and empty check
            // below still work.
            var devices = manager.SearchDevices_Sync(filter) ?? new InTheHand.Net.Sockets.BluetoothDeviceInfo[0];
            Console.WriteLine($"Search '{filter}': {devices.Length} found");
            foreach (var device in devices)
                Console.WriteLine($"  {device.DeviceName} {device.DeviceAddress}");
            var addresses = devices.Select(d => d.DeviceAddress.ToString()).ToArray();
            // With no sensor found the run ends here, before anything is connected.
            if (addresses.Length == 0)
                return;

            // The result is read in the order of addresses, each entry as a pair: element 0
            // printed as reachable and element 1 as battery.
            var online = manager.CheckOnlineSync_Instance(addresses);
            for (int i = 0; i < addresses.Length; i++)
                Console.WriteLine($"Online {addresses[i]}: reachable {online[i][0]} battery {online[i][1]}");

            manager.AddBluetoothDeviceToEmgList(addresses, false);
            manager.ConnectAsync().Wait();
            WaitFor(() => manager.Connected);
            Console.WriteLine($"Connect: {manager.Status}");
            foreach (var emg in manager.SmEmgList)
                Console.WriteLine($"  EMG{emg.Id} {emg.MacAddressStr} connected {emg.Connected} product {emg.ProductId} serial {emg.Serial} battery {emg.Battery}");

            var synced = manager.SyncAll_Sync();
            Console.WriteLine($"Sync: {string.Join(", ", synced)} ({string.Join(", ", manager.SmEmgList.Select(e => e.SyncStatus))})");

            int calibrations = 0;
            // The handler is attached before StartAllEmg and DoBaseline so no baseline result can
            // arrive unseen. Interlocked keeps the count exact if handlers run on several threads.
            manager.EvtEmgItem_CalibFinished += (emg, calib) =>
            {
                Console.WriteLine($"Baseline EMG{emg.Id}: {string.Join(" | ", calib.Select(c => $"{c:F1}"))}");
                Interlocked.Increment(ref calibrations);
            };
            manager.StartAllEmg(SmEmg.AmpGainE.HighGain).Wait();
            WaitFor(() => manager.Started);
            Console.WriteLine($"Start: {manager.Status}, {manager.NumStarted} sensors");

            manager.DoBaseline();
            // Waits for one baseline per started sensor, but at most 3 s; a sensor that never
            // reports only delays the run and does not stop it.
            WaitFor(() => calibrations >= manager.NumStarted, 3000);

            manager.StartSave();
            for (int second = 1; second <= 3; second++)
            {
                Thread.Sleep(1000);
                var frames = manager.GetAllFrameAvaliable(true);
                // Only the last frame of each read is printed, each sample with three decimals. A
                // null read prints 0 frames and no samples.
                var last = frames?.Last().Samples.Select(v => $"{v:F3}") ?? new string[0];
                Console.WriteLine($"{second}s: {frames?.Length ?? 0} frames, last (mV): {string.Join(" ", last)}");
            }
            manager.StopSave();
            manager.SaveFile(folder);
            Console.WriteLine($"Saved {manager.GetSavedFrames(true).Length} frames in {folder}");

            // Acquisition is stopped and waited for before registering, so registration runs on
            // sensors that are no longer streaming.
            manager.StopAllEmg();
            WaitFor(() => manager.Stopped);
            Console.WriteLine($"Stop: {manager.Status}");

            // Registration is static and keyed by the folder; GetRegisterDevices reads back from
            // that same folder what was just written.
            SmEmgManager.RegisterDevices(manager.SmEmgList.ToArray(), folder);
            foreach (var config in SmEmgManager.GetRegisterDevices(folder))
                Console.WriteLine($"Registered: {config.Name} {config.MacAddress} product {config.ProductId} serial {config.Serial}");

            manager.DisconnectSync();
            Console.WriteLine($"Disconnect: {manager.Status}");
        }
    }
}
