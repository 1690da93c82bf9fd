/*
 * Immutable records carry node configuration, legacy database selection and Firebird connection
 * profile data; the profile has an input shape holding a password and a view shape that only
 * reports whether one is set.
 */
using System;

namespace OblaRo.ProductEdge;

public sealed record SystemNodeConfigurationWrite(
    string WorkstationName,
    string Role,
    bool DiscoveryEnabled,
    string? StoreName = null,
    string? StoreCode = null,
    string? LegacyDatabasePath = null);

public sealed record LegacyDatabaseSelectionWrite(string DatabasePath);

/// <summary>
/// Charset falls back to NONE when omitted; every other field is required.
/// </summary>
public sealed record FirebirdConnectionProfileWrite(
    string Mode,
    string Database,
    string Host,
    int Port,
    string User,
    string Password,
    string Charset = "NONE");

public sealed record FirebirdConnectionProfileView(
    string Mode,
    string Database,
    string Host,
    int Port,
    string User,
    string Charset,
    bool PasswordConfigured,
    bool WriteBackEnabled,
    string? OrganizationId,
    string? StoreId,
    DateTimeOffset UpdatedUtc);
