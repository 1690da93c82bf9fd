/*
 * Static helpers for the Product Edge HTTP host: the entry point blocks on async startup, and the
 * rest read the bearer token, map folio and report kinds to permission action names, limit setup
 * actions to callers on this machine, and turn report exceptions into JSON errors. Action mappers
 * normalise input by trimming and lowercasing before matching.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using SkiaSharp;
using ExcelDataReader;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.EventLog;
using OblaRo.PrinterDiscovery;
using FirebirdConnection = FirebirdSql.Data.FirebirdClient.FbConnection;
using FirebirdParameter = FirebirdSql.Data.FirebirdClient.FbParameter;

namespace OblaRo.ProductEdge;

public partial class Program
{
    /// <summary>
    /// GetResult rethrows the task's original exception instead of wrapping it in an
    /// AggregateException.
    /// </summary>
    private static void Main(string[] args)
        => RunAsync(args).GetAwaiter().GetResult();

    internal static string BearerToken(HttpRequest request)
    {
        string authorization = request.Headers.Authorization.ToString();
        // The scheme match ignores case, so "bearer abc " yields "abc"; a missing header or any
        // other scheme yields an empty string.
        return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization["Bearer ".Length..].Trim()
            : "";
    }

    /// <summary>
    /// " Receiving " matches after normalising; unknown kinds return null rather than an action.
    /// </summary>
    internal static string? FolioInvoiceActionForKind(string kind) => kind.Trim().ToLowerInvariant() switch
    {
        "receiving" => "purchasing.manual_receiving",
        "return" => "purchasing.return_to_vendor",
        _ => null
    };

    /// <summary>
    /// Any key not listed falls through to reports.manager, so a new report needs manager
    /// permission until it is added here.
    /// </summary>
    internal static string AccountingReportActionForKey(string reportKey)
        => reportKey.Trim().ToLowerInvariant() switch
        {
            "customer-list" or "customer-statement" or "aged-receivables" or "customer-history"
            or "loyalty-members" => "reports.customer",
            "price-change-audit" or "negative-on-hand" or "mix-match-report"
            or "top-bottom-items" or "item-price-list" or "item-sale-history"
            or "inventory-adjustments" or "inventory-loss-store-use"
            or "inventory-valuation" or "physical-inventory-worksheet"
            or "special-promo-prices" => "reports.inventory",
            _ => "reports.manager"
        };

    internal static IResult? LocalEdgeAdministratorRequired(HttpRequest request)
    {
        IPAddress? remote = request.HttpContext.Connection.RemoteIpAddress;
        if (remote?.IsIPv4MappedToIPv6 == true) remote = remote.MapToIPv4();
        // A null remote address is refused; a null return means the caller may proceed.
        return remote is null || !IPAddress.IsLoopback(remote)
            ? Results.Json(new
            {
                error = "This Product Edge setup action is available only from this computer."
            }, statusCode: StatusCodes.Status403Forbidden)
            : null;
    }

    /// <summary>
    /// Only InvalidOperationException messages reach the client (400); cancellations, including
    /// TaskCanceledException, give 504, and anything else a generic 500.
    /// </summary>
    internal static IResult ReportFailure(Exception error) => Results.Json(new
    {
        error = error switch
        {
            InvalidOperationException invalid => invalid.Message,
            OperationCanceledException => "The report took too long. Narrow the criteria and try again.",
            _ => "The custom report could not be loaded or saved. Check the local server and source table."
        }
    }, statusCode: error switch
    {
        InvalidOperationException => StatusCodes.Status400BadRequest,
        OperationCanceledException => StatusCodes.Status504GatewayTimeout,
        _ => StatusCodes.Status500InternalServerError
    });
}
