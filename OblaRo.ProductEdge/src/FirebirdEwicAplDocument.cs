/*
 * Immutable data records: one describes a configured entry with its checksums, vendor, enabled
 * flag and remote transfer settings, and the others carry a delete request's expected checksum and
 * the outcome of a download. String properties default to empty rather than null, and `init`-only
 * setters mean changes go through `with` copies.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdEwicAplDocument
{
    public int? Id
    {
        get;
        init;
    }

    public string ExpectedChecksum
    {
        get;
        init;
    } = "";

    public string Checksum
    {
        get;
        init;
    } = "";

    public string Description
    {
        get;
        init;
    } = "";

    public string VendorId
    {
        get;
        init;
    } = "";

    public string BinCard
    {
        get;
        init;
    } = "";

    public bool Enabled
    {
        get;
        init;
    }

    public string FtpSite
    {
        get;
        init;
    } = "";

    public string Username
    {
        get;
        init;
    } = "";

    public string Password
    {
        get;
        init;
    } = "";

    public string RemoteDirectory
    {
        get;
        init;
    } = "";
}

/// <summary>
/// The checksum the caller expects the stored entry to have.
/// </summary>
public sealed record FirebirdEwicAplDeleteRequest(string ExpectedChecksum);

public sealed record FirebirdEwicAplDownloadResult(
    int Id,
    string Description,
    string DestinationDirectory,
    IReadOnlyList<string> Files
);
