// Stand-in for InTheHand.Net.Bluetooth.BluetoothService (32feet): the service class ids.
using System;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The Serial Port Profile's service class id from the Bluetooth assigned numbers.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}
