// Stand-in for the Windows Bluetooth radio, which can't be had here; compiled into the 003 image
// helper. The nearby devices are read from OBLARO_BLUETOOTH_DEVICES, "address=name;address=name",
// and pairing succeeds only for an address that is nearby.
using System;
using System.Collections.Generic;
using System.ComponentModel;

internal static class NativeBluetoothPairing
{
    internal sealed class Device
    {
        internal string Address;
        internal string Name;
        /// <summary>The form P1's BluetoothPrinterTarget takes: "BT:" and the full address.</summary>
        internal string Target { get { return "BT:" + Address; } }
        public override string ToString() { return Name + " (" + Address + ")"; }
    }

    internal static List<Device> ReadNearby()
    {
        List<Device> nearby = new List<Device>();
        foreach (string entry in (Environment.GetEnvironmentVariable("OBLARO_BLUETOOTH_DEVICES") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(new[] { '=' }, 2);
            nearby.Add(new Device { Address = parts[0].Trim().ToUpperInvariant(), Name = parts.Length > 1 ? parts[1].Trim() : parts[0].Trim() });
        }
        return nearby;
    }

    /// <summary>Returns the paired target, or throws Win32Exception ERROR_NOT_FOUND (1168) for a device out of reach.</summary>
    internal static string PairAndVerify(IntPtr owner, string address)
    {
        foreach (Device device in ReadNearby())
            if (string.Equals(device.Address, address, StringComparison.OrdinalIgnoreCase)) return device.Target;
        throw new Win32Exception(1168, "The Bluetooth device " + address + " is not in range.");
    }
}
