/*
 * Holds an approved Android device's native configuration as immutable records: enrollment, device
 * and certificate identity wrapping a store and station snapshot with three database destinations.
 * It also defines an exception that carries an error code together with a status code.
 */
namespace OblaRo.ProductEdge;

public sealed record AndroidNativeConfiguration(
    int ContractVersion,
    Guid EnrollmentId,
    Guid DeviceId,
    string CertificateSha256,
    string SourceMode,
    string SourcePelravelSha256,
    DateTimeOffset ApprovedUtc,
    AndroidConfigurationSnapshot Configuration,
    bool DatabaseCredentialsIncluded = false,
    bool SalesTransportReady = false)
{
    /// <summary>
    /// Replaces the record's default member listing with fixed text, so logging or interpolating an
    /// instance never prints hashes, identifiers or the nested snapshot.
    /// </summary>
    public override string ToString() => "AndroidNativeConfiguration [native configuration redacted]";
}

public sealed record AndroidConfigurationSnapshot(
    Guid OrganizationId,
    Guid StoreId,
    int StationId,
    string ServerPelravelSha256,
    AndroidDatabaseDestination MainDatabase,
    AndroidDatabaseDestination SalesDatabase,
    AndroidDatabaseDestination LogServer,
    int? PaymentServerId,
    string CodePayAppId,
    bool LogServerEnabled = false)
{
    /// <summary>
    /// Kept fixed for the same reason, since the snapshot can also be logged on its own.
    /// </summary>
    public override string ToString() => "AndroidConfigurationSnapshot [native configuration redacted]";
}

/// <summary>
/// The code string is also passed to the base exception as its Message.
/// </summary>
public sealed class AndroidProvisioningException(string code, int statusCode) : Exception(code)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
}
