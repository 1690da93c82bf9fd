using System.Threading.Channels;
using Microsoft.Win32;

namespace OblaRo.ProductEdge;

/// <summary>
/// The paired and nearby devices one Windows scan found, each as a "BT:" printer target.
/// </summary>
internal sealed record NativeBluetoothScan(IReadOnlyList<string> Targets);

internal interface IWindowsBluetoothDeviceSource
{
    /// <summary>
    /// Read is meaningful only where this reports true.
    /// </summary>
    bool IsSupported { get; }
    NativeBluetoothScan Read(CancellationToken cancellationToken);
}
