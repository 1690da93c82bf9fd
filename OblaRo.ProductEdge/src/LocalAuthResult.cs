/*
 * Immutable record that bundles employee and store identity, a permission list, three feature
 * flags, and an access token with its expiry.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

/// <summary>
/// ExpiresUtc is a DateTimeOffset, so comparing it with the current time uses absolute instants
/// whatever its offset.
/// </summary>
public sealed record LocalAuthResult(
    string EmployeeId,
    string StoreId,
    string OrganizationId,
    string StoreName,
    string StoreCode,
    string Username,
    string FirstName,
    string LastName,
    string Occupation,
    IReadOnlyList<string> Permissions,
    bool StoreAccessEnabled,
    bool ClockTimeEnabled,
    bool PointOfSaleEnabled,
    string AccessToken,
    DateTimeOffset ExpiresUtc);
