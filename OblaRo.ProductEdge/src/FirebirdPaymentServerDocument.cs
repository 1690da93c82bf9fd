/*
 * Holds a flat set of connection, device, tip and eWIC settings as an immutable sealed record.
 * Every property is init-only, so values are fixed in an object initializer or copied with changes
 * through a with-expression. Two instances compare equal when all their properties match.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdPaymentServerDocument
{
    /// <summary>
    /// Nullable, so a document built without an Id carries null rather than zero.
    /// </summary>
    public int? Id { get; init; }
    public string ExpectedChecksum { get; init; } = "";
    public string Checksum { get; init; } = "";
    public int TypeServer { get; init; } = 1;
    /// <summary>
    /// This is the only string property with no initializer, so it is null by default while every
    /// other string property defaults to empty.
    /// </summary>
    public string CodePayAppId { get; init; }
    public string IpHost { get; init; } = "";
    public int IpPort { get; init; }
    public string MerchantId { get; init; } = "";
    public string TerminalId { get; init; } = "";
    /// <summary>
    /// This default, and the one on ResponseTimeout, applies whenever an object initializer leaves
    /// the property out.
    /// </summary>
    public int ConnectionTimeout { get; init; } = 5;
    public int ResponseTimeout { get; init; } = 60;
    public string SecureDevice { get; init; } = "";
    public string PadType { get; init; } = "";
    public int ComPort { get; init; }
    public bool PinPad { get; init; }
    public bool GetSignature { get; init; }
    public bool NoReceipt { get; init; }
    public bool Emv { get; init; }
    public string DeviceEmv { get; init; } = "";
    public bool TipPrompt { get; init; }
    public int ValueOrPercent { get; init; }
    public bool TipCustom { get; init; }
    public int TipField1 { get; init; }
    public int TipField2 { get; init; }
    public bool TipAuthorization { get; init; }
    public bool AutoCloseBatch { get; init; }
    public bool RapidEwic { get; init; }
    public string EwicBin { get; init; } = "";
    public string PadType2 { get; init; } = "";
    public bool EwicSale { get; init; }
    public string EwicVendor { get; init; } = "";
    public bool Ewic { get; init; }
}
