// Stand-in for InTheHand.Net.Sockets.BluetoothClient and BluetoothDeviceInfo (32feet). There is
// no radio: discovery lists the sensors of sensors-in-range.txt, and a connection is a loopback
// TCP link to an EmulatedSensor in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; }

        /// <summary>
        /// The name of a sensor in range; a device out of range shows its address.
        /// </summary>
        public string DeviceName => EmulatedSensor.Find((ulong)DeviceAddress)?.Name ?? DeviceAddress.ToString();

        public IReadOnlyCollection<Guid> InstalledServices =>
            EmulatedSensor.Find((ulong)DeviceAddress) == null ? new Guid[0] : new[] { BluetoothService.SerialPort };
    }

    public class BluetoothClient : IDisposable
    {
        TcpClient _link;

        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            return EmulatedSensor.InRange.Select(s => new BluetoothDeviceInfo(new BluetoothAddress(s.Address))).ToArray();
        }

        /// <summary>
        /// Throws SocketException for a device that is not in range.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            _link = EmulatedSensor.Connect((ulong)address);
        }

        public bool Connected => _link != null && _link.Connected;

        public NetworkStream GetStream()
        {
            return _link.GetStream();
        }

        public void Close()
        {
            _link?.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
