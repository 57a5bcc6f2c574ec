// Stand-in for InTheHand.Net.BluetoothAddress (32feet): a 48-bit device address.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        readonly ulong _address;

        public BluetoothAddress(ulong address)
        {
            _address = address;
        }

        /// <summary>
        /// Takes the 12 hex digits that ToString gives.
        /// </summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            // Only bare hex digits parse here, while 32feet also accepts colon-separated
            // addresses.
            return new BluetoothAddress(ulong.Parse(bluetoothString, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public static explicit operator ulong(BluetoothAddress address)
        {
            return address._address;
        }

        public override string ToString()
        {
            return _address.ToString("X12", CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress other && other._address == _address;
        }

        public override int GetHashCode()
        {
            return _address.GetHashCode();
        }
    }
}
