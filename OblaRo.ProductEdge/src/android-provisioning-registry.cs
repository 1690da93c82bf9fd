namespace OblaRo.ProductEdge;

/// <summary>
/// Carries both the certificate hash and the PELRAVEL hash as plain strings; ApprovedReachableServerHost
/// defaults to null, so positional callers may omit it.
/// </summary>
public sealed record AndroidEnrollmentApproval(
    Guid EnrollmentId, Guid DeviceId, Guid OrganizationId, Guid StoreId, int StationId,
    int? PaymentServerId, string CertificateSha256, string PelravelSourceMode, string PelravelSha256, bool ExplicitlyApproved,
    string? ApprovedReachableServerHost = null);
/// <summary>
/// CanApprovePayments is a separate flag from the organization and store scope.
/// </summary>
public sealed record AndroidProvisioningActor(string Id, Guid OrganizationId, Guid StoreId, bool CanApprovePayments);
public sealed record AndroidEnrollmentReceipt(Guid EnrollmentId, Guid DeviceId, string State, DateTimeOffset ExpiresUtc);
public sealed record AndroidEnrollmentRedeem(Guid EnrollmentId);
public sealed record AndroidDeviceRevoke(Guid OrganizationId, Guid StoreId, bool ExplicitlyApproved);
public sealed record AndroidDatabaseDestination(string Host, int Port, string Database);
