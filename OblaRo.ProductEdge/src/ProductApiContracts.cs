/*
 * Records that carry requests and replies of the host's HTTP API for barcode search and resolve,
 * license claims, printer lists, station launch, payment charges and firewall status and repair.
 */
namespace OblaRo.ProductEdge;

public sealed record ArcherSearchResponse(string Message, IReadOnlyList<object> Items)
{
    /// <summary>
    /// TokenHealth is init-only and not a constructor parameter, so a reply leaves it null unless
    /// it is set in an initializer.
    /// </summary>
    public ArcherTokenHealthStatus? TokenHealth { get; init; }
}

public sealed record ArcherResolveRequest(string Barcode);

public sealed record ArcherResolveResponse(string Message, string Status, string Barcode, string Upc, string Query, object? Product, DateTimeOffset ResolvedUtc);

public sealed record ArcherTokenHealthStatus(bool Connected, DateTimeOffset? ExpiresUtc);

/// <summary>
/// LicenseKey defaults to null, so a claim can be built with no key at all.
/// </summary>
public sealed record ArcherLicenseClaimRequest(string? LicenseKey = null);

public sealed record ArcherLicenseClaimResponse(bool Claimed, string Message);

public sealed record PrinterProfile(string Id, string Name, string Kind, string Target, string? Address, int Port, int Width);

public sealed record PrinterListResponse(IReadOnlyList<PrinterProfile> Printers);

public sealed record StationLaunchRequest(string? StationId = null, string? DeviceId = null);

public sealed record StationLaunchResponse(bool Accepted, IReadOnlyList<string> Notes, string? Error);

public sealed record PaymentChargeRequest(decimal Amount, string? Currency = null, string? Reference = null);


public sealed record FirewallStatusResponse(string Message, IReadOnlyList<object> Rules);

/// <summary>
/// Repair is asked with an explicit Confirmed flag, and local DHCP is left out unless
/// IncludeLocalDhcp is set.
/// </summary>
public sealed record FirewallRepairRequest(bool Confirmed, bool IncludeLocalDhcp = false);

public sealed record FirewallRepairResponse(IReadOnlyList<FirewallPolicy> Policies);
