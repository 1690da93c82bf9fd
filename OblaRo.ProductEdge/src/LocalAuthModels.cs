/*
 * Immutable record types for local credential writes and views, login requests, an employee
 * identity with its permissions, and a server check summary; they hold no logic, and as C# records
 * they compare by value.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using FirebirdSql.Data.FirebirdClient;
using SkiaSharp;
using OblaRo.PrinterDiscovery;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

public sealed record LocalCredentialWrite(
    string StoreId,
    string EmployeeId,
    string Username,
    string Password,
    string Pin,
    bool StoreAccessEnabled,
    bool ClockTimeEnabled,
    bool PointOfSaleEnabled);

/// <summary>
/// Carries the username and the three access flags from a credential write, but no password, pin,
/// store id or employee id.
/// </summary>
public sealed record LocalCredentialView(
    string Username,
    bool StoreAccessEnabled,
    bool ClockTimeEnabled,
    bool PointOfSaleEnabled);

public sealed record LocalAuthRequest(string StoreId, string Username, string Password);

public sealed record FirebirdEmployeeLoginRequest(string AccessCode);

/// <summary>
/// EmployeeId is an int here, whereas LocalCredentialWrite keeps it as a string.
/// </summary>
public sealed record FirebirdEmployeePrincipal(
    int EmployeeId,
    string Name,
    string Occupation,
    IReadOnlyList<string> Permissions,
    bool BackOfficeEnabled,
    bool ClockTimeEnabled,
    bool PointOfSaleEnabled);

public sealed record LocalFirebirdServerValidation(
    string FirebirdVersion,
    int EmployeeCount,
    string StoreCode,
    string StoreName,
    IReadOnlyList<string> EmployeeColumns);
