using System.Threading.Channels;
using Microsoft.Win32;

namespace OblaRo.ProductEdge;

internal interface IWindowsBluetoothDeviceSource
{
    /// <summary>
    /// Read is meaningful only where this reports true.
    /// </summary>
    bool IsSupported { get; }
    NativeBluetoothScan Read(CancellationToken cancellationToken);
}
