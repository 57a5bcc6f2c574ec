/*
 * Discovers nearby Bluetooth devices through the InTheHand library, echoes each one's name,
 * address and service UUIDs to the console, and offers a count and a name filter over the results.
 * Search returns null where the platform lacks Bluetooth support, and SearchCout turns that into
 * 0.
 */
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
namespace SmartEmgLib._SmEmg
{
    public class SmBluetoothCOM
    {
        /// <summary>
        /// Runs a full discovery just to count the devices found.
        /// </summary>
        public static int SearchCout()
        {
            return Search()?.Length ?? 0;
        }
        /// <summary>
        /// Case-insensitive substring match on DeviceName; an empty filter keeps every device, and
        /// the input order is preserved.
        /// </summary>
        public static BluetoothDeviceInfo[] Filter(BluetoothDeviceInfo[] devices, string filter)
        {
            List<BluetoothDeviceInfo> ret = new List<BluetoothDeviceInfo>();

            foreach (var device in devices)
            {
                if (device.DeviceName.ToLower().Contains(filter.ToLower()))
                {
                    ret.Add(device);
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Blocks for the whole discovery; only PlatformNotSupportedException is caught, and other
        /// failures propagate to the caller.
        /// </summary>
        public static BluetoothDeviceInfo[] Search()
        {
            try
            {
                using BluetoothClient bluetoothClient = new BluetoothClient();

                // look for available device that need the authentication
                IReadOnlyCollection<BluetoothDeviceInfo> devices = bluetoothClient.DiscoverDevices();  // runs for 10 second

                List<BluetoothDeviceInfo> ret = new List<BluetoothDeviceInfo>();

                foreach (BluetoothDeviceInfo deviceInfo in devices)
                {
                    ret.Add(deviceInfo);
                    Console.WriteLine("--");
                    Console.WriteLine(deviceInfo.DeviceName);
                    // Cast to ulong so the address prints as a number.
                    Console.WriteLine((ulong)deviceInfo.DeviceAddress);
                    IReadOnlyCollection<Guid> uuids = deviceInfo.InstalledServices;
                    Console.WriteLine($"Services:{uuids.Count}");
                    foreach (var item in uuids)
                    {
                        Console.WriteLine(item);
                    }

                }
                return ret.ToArray();
            }
            catch (PlatformNotSupportedException)
            {
                return null;
            }
        }
    }
}
