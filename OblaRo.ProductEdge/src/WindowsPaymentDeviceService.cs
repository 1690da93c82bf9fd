using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace OblaRo.ProductEdge;

/// <summary>
/// A payment device of this computer: its port (a station's SerialPort, a payment server's ComPort),
/// the name Windows gives it (a payment server's DeviceEmv) and whether it is attached by USB.
/// </summary>
public sealed record PaymentDeviceDocument(string Port, string Name, bool Usb);

/// <summary>
/// The local Windows device manager: one scan lists the present serial (COM) ports of the Ports
/// device class with their names. Where Windows is absent there is no device manager and a scan
/// is refused.
/// </summary>
internal sealed class PaymentDeviceScanner
{
    private static Guid PortsClass = new("4d36e978-e325-11ce-bfc1-08002be10318");
    private const int DigcfPresent = 2, ErrorNoMoreItems = 259, SpdrpFriendlyName = 0xC, SpdrpEnumeratorName = 0x16;
    private const int DicsFlagGlobal = 1, DiregDev = 1, KeyRead = 0x20019;

    public IReadOnlyList<PaymentDeviceDocument> Scan()
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Windows payment devices are not available on this computer.");
        var set = SetupDiGetClassDevs(ref PortsClass, null, IntPtr.Zero, DigcfPresent);
        if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var devices = new List<PaymentDeviceDocument>();
        try
        {
            var device = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
            for (var index = 0; SetupDiEnumDeviceInfo(set, index, ref device); index++)
            {
                var handle = SetupDiOpenDevRegKey(set, ref device, DicsFlagGlobal, 0, DiregDev, KeyRead);
                if (handle == new IntPtr(-1)) continue;
                using var key = RegistryKey.FromHandle(new SafeRegistryHandle(handle, true));
                if (key.GetValue("PortName") is string port && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    devices.Add(new PaymentDeviceDocument(port, Property(set, ref device, SpdrpFriendlyName), Property(set, ref device, SpdrpEnumeratorName) != "ACPI"));
            }
            if (Marshal.GetLastWin32Error() != ErrorNoMoreItems) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        return devices.OrderBy(device => device.Port, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string Property(IntPtr set, ref DeviceInfoData device, int property)
    {
        SetupDiGetDeviceRegistryProperty(set, ref device, property, out _, null, 0, out var needed);
        var buffer = new byte[needed];
        return needed > 0 && SetupDiGetDeviceRegistryProperty(set, ref device, property, out _, buffer, needed, out _) ? Encoding.Unicode.GetString(buffer).TrimEnd('\0') : "";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetClassDevsW")]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref DeviceInfoData device);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DeviceInfoData device, int property, out int type, byte[]? buffer, int size, out int needed);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiOpenDevRegKey(IntPtr set, ref DeviceInfoData device, int scope, int profile, int keyType, int access);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
}

/// <summary>
/// The payment devices a station or payment server can be set to: every serial port, or with emv
/// the USB-attached ones (where EMV PIN pads are).
/// </summary>
internal sealed class WindowsPaymentDeviceService(PaymentDeviceScanner scanner)
{
    public IReadOnlyList<PaymentDeviceDocument> Read(bool emv)
        => scanner.Scan().Where(device => !emv || device.Usb).ToArray();
}
