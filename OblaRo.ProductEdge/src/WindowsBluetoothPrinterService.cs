/*
 * Enumerates Bluetooth devices through the Win32 bthprops.cpl find-first and find-next calls and
 * returns their addresses as sorted, distinct BT: target strings. ReadAsync moves the blocking
 * inquiry onto the thread pool. Read runs it, checks cancellation between devices, and always
 * closes the find handle. The private structs mirror the native search and device records field by
 * field, so their order and sizes must not change.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OblaRo.ProductEdge;

/// <summary>
/// The local Windows Bluetooth stack: one scan lists the paired, connected and nearby devices of
/// every radio as "BT:" printer targets. Nothing is paired or printed. Where Windows is absent
/// there is no Bluetooth stack: IsSupported is false and a scan is refused.
/// </summary>
internal sealed class WindowsBluetoothPrinterService : IWindowsBluetoothDeviceSource
{
    /// <summary>
    /// BluetoothFindFirstDevice reports this code through GetLastWin32Error when it finds no
    /// device. Read turns it into an empty scan rather than a failure.
    /// </summary>
    private const int ErrorNoMoreItems = 259;
    /// <summary>Inquiry length in units of 1.28 seconds (about five seconds).</summary>
    private const byte InquiryTimeout = 4;

    public bool IsSupported => OperatingSystem.IsWindows();

    public Task<NativeBluetoothScan> ReadAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Read(cancellationToken), cancellationToken);

    public NativeBluetoothScan Read(CancellationToken cancellationToken)
    {
        if (!IsSupported)
            throw new InvalidOperationException("Windows Bluetooth is not available on this computer.");
        cancellationToken.ThrowIfCancellationRequested();
        var search = new DeviceSearchParams
        {
            Size = Marshal.SizeOf<DeviceSearchParams>(),
            ReturnAuthenticated = true, ReturnRemembered = true, ReturnUnknown = true, ReturnConnected = true,
            IssueInquiry = true, TimeoutMultiplier = InquiryTimeout
        };
        var device = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
        // The first call runs the inquiry and fills device with the first result. Radio is left
        // zero, which searches every radio.
        var find = BluetoothFindFirstDevice(ref search, ref device);
        if (find == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNoMoreItems ? new NativeBluetoothScan([]) : throw new Win32Exception(error);
        }
        // The ordinal SortedSet drops a device reported twice and orders the output. An address of
        // 0x001122334455 becomes BT:00:11:22:33:44:55, taking bytes from index 5 down to 0.
        var targets = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // BLUETOOTH_ADDRESS keeps the least significant byte first; the target names it first to last.
                targets.Add("BT:" + string.Join(':', Enumerable.Range(0, 6).Reverse().Select(i => ((device.Address >> (8 * i)) & 0xFF).ToString("X2"))));
                // The record is rebuilt with Size set before each next call, because the API needs
                // the size field filled on every call.
                device = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
            }
            while (BluetoothFindNextDevice(find, ref device));
        }
        finally
        {
            // This runs even when cancellation throws mid-scan, so the native find handle is
            // always closed.
            BluetoothFindDeviceClose(find);
        }
        return new NativeBluetoothScan(targets.ToArray());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSearchParams
    {
        public int Size;
        [MarshalAs(UnmanagedType.Bool)] public bool ReturnAuthenticated, ReturnRemembered, ReturnUnknown, ReturnConnected, IssueInquiry;
        public byte TimeoutMultiplier;
        public IntPtr Radio;
    }

    /// <summary>
    /// Name is a fixed 248-character UTF-16 buffer held inline in the struct, matching the native
    /// record. The scan reads only Address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInfo
    {
        public int Size;
        public ulong Address;
        public int ClassOfDevice;
        [MarshalAs(UnmanagedType.Bool)] public bool Connected, Remembered, Authenticated;
        public SystemTime LastSeen, LastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string? Name;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public short Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstDevice(ref DeviceSearchParams search, ref DeviceInfo device);

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindNextDevice(IntPtr find, ref DeviceInfo device);

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindDeviceClose(IntPtr find);
}
