/*
 * Holds one station's device and payment settings as an immutable record of init-only properties:
 * barcode scanner, scale, receipt and kitchen printers, payment processor link, customer display,
 * camera and kiosk flags. Because it is a record, two documents compare equal only when every
 * property matches, so the defaults below decide how unset fields compare. The
 * System.ComponentModel.DataAnnotations.Schema import serves the one Column attribute, on
 * DefaultPrice.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace OblaRo.ProductEdge;

public sealed record FirebirdStationDocument
{
    /// <summary>
    /// Nullable, so a document built without an id holds null rather than 0, and the two are not
    /// equal under record equality.
    /// </summary>
    public int? Id { get; init; }
    public string ExpectedChecksum { get; init; } = "";
    public string Checksum { get; init; } = "";
    public string Description { get; init; } = "";
    public decimal OpenBalance { get; init; }
    public string PathData { get; init; } = "";
    public int Scanner { get; init; }
    public bool ScanScale { get; init; }
    public string ScannerHeadPrefix { get; init; } = "";
    public string ScannerFootPrefix { get; init; } = "";
    public string ScannerEnabledCommand { get; init; } = "";
    public string ScannerDisabledCommand { get; init; } = "";
    public string ScannerBeepCommand { get; init; } = "";
    public int ScannerMaxCharacters { get; init; }
    /// <summary>
    /// The scanner, scale and printer each carry their own port, baud, data bits, parity, stop bits
    /// and flow control as plain ints. Nothing here checks their ranges, and unset ones stay 0.
    /// </summary>
    public int ScannerPort { get; init; }
    public int ScannerBaud { get; init; }
    public int ScannerDataBits { get; init; }
    public int ScannerParity { get; init; }
    public int ScannerStopBits { get; init; }
    public int ScannerFlowControl { get; init; }
    public string OposScanner { get; init; } = "";
    public int Scale { get; init; }
    /// <summary>
    /// Decimal like OpenBalance, so it keeps exact fractional values and defaults to 0 when not
    /// set.
    /// </summary>
    public decimal ScaleWeightFactor { get; init; }
    public string ScaleRequestCommand { get; init; } = "";
    public string ScaleCancelCommand { get; init; } = "";
    public string ScaleHeadPrefix { get; init; } = "";
    public string ScaleFootPrefix { get; init; } = "";
    public string ScaleReadCommand { get; init; } = "";
    public int ScaleMaxCharacters { get; init; }
    public int ScalePort { get; init; }
    public int ScaleBaud { get; init; }
    public int ScaleDataBits { get; init; }
    public int ScaleParity { get; init; }
    public int ScaleStopBits { get; init; }
    public int ScaleFlowControl { get; init; }
    public string OposScale { get; init; } = "";
    public int Printer { get; init; }
    public string PrinterName { get; init; } = "";
    public bool PrinterLogo { get; init; }
    public bool ShowItemDetail { get; init; }
    public bool AutoCut { get; init; }
    public string DrawerCommand { get; init; } = "";
    public string CutCommand { get; init; } = "";
    public string KitchenPrinter1 { get; init; } = "";
    public string KitchenPrinter2 { get; init; } = "";
    public bool RequireOpenBalance { get; init; }
    public bool DisablePayment { get; init; }
    public bool Kiosk { get; init; }
    public int Processor { get; init; }
    public string IpAddress { get; init; } = "";
    public int PaymentPort { get; init; }
    public string CommType { get; init; } = "";
    public string SerialPort { get; init; } = "";
    public int BaudRate { get; init; }
    public bool PreAuth { get; init; }
    public int Display { get; init; }
    /// <summary>
    /// Unlike the other numeric settings, this starts at 1, not 0.
    /// </summary>
    public int DisplaySize { get; init; } = 1;
    public int DisplayWw { get; init; }
    public bool DvrPos { get; init; }
    public int Camera { get; init; }
    public int Profile { get; init; }
    public string CompressorProfile { get; init; } = "";
    public string CameraPath { get; init; } = "";
    public bool OverlayText { get; init; }
    public string Localhost { get; init; } = "";
    public bool DisableBackOffice { get; init; }
    public bool OpenDrawerLoginLogout { get; init; }
    public int VirtualPort { get; init; }
    public int PrinterPort { get; init; }
    public int PrinterBaud { get; init; }
    public int PrinterDataBits { get; init; }
    public int PrinterParity { get; init; }
    public int PrinterStopBits { get; init; }
    public int PrinterFlowControl { get; init; }
    /// <summary>
    /// This also defaults to 1, so an unset document compares unequal to one that explicitly holds
    /// 0. Its column is the POS's PRICEDEF, the default price level the kiosk menu reads.
    /// </summary>
    [Column("PRICEDEF")]
    public int DefaultPrice { get; init; } = 1;
    public string Snpax { get; init; } = "";
    /// <summary>
    /// The only string property with no initializer, so it is null until set, while every other
    /// string starts empty.
    /// </summary>
    public string TerminalId { get; init; }
}
