/*
 * Saves a stock document of the kind named in the route, passing through early-return gates: kind
 * normalization, endpoint authorization, then a receiving price-change permission check. After the
 * Firebird save, price or vendor history changes are recorded to the log server. The file also
 * declares generated regexes for legacy config keys.
 */
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Threading.RateLimiting;
using System.Threading.Channels;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Text.Json;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using SkiaSharp;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.PrinterDiscovery;
using ExcelDataReader;
using OblaRo.KitchenHub;
using OblaRo.Core;
using OblaRo.ProductEdge;
using OblaRo.Core.Models;

public partial class Program
{
    /// <summary>
    /// The \k&lt;key&gt; backreference makes the closing tag repeat the opening name, and the lazy,
    /// Singleline value spans lines but stops at the first closing tag, e.g. &lt;DB&gt;x&lt;/DB&gt;
    /// gives key DB and value x.
    /// </summary>
    [GeneratedRegex(@"<\s*(?<key>PRODUCTEDGETOKEN|SOCKETSERVER|DBSALE|LOGSERVER|STATION|STATUS|IPSERVER|RDBSALE|IDPARTNET|DB|RDB)\s*>(?<value>.*?)<\s*/\s*\k<key>\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegacyXmlTag();
    /// <summary>
    /// The key must be followed by =, : or whitespace, so 'STATION = 3' gives key STATION and value
    /// 3.
    /// </summary>
    [GeneratedRegex(@"^(?<key>PRODUCTEDGETOKEN|SOCKETSERVER|DBSALE|LOGSERVER|STATION|STATUS|IPSERVER|RDBSALE|IDPARTNET|DB|RDB)(?:\s*(?:=|:)\s*|\s+)(?<value>.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegacyTextLine();
    /// <summary>
    /// IgnoreCase lets lowercase pass, so 'app_1' matches but '1app' does not.
    /// </summary>
    [GeneratedRegex("^[A-Z][A-Z0-9_]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SafeAppFolderPattern();

    private static async Task<IResult> SaveDocumentEndpointAsync(
        HttpRequest request,
        string organizationId,
        string storeId,
        string kind,
        FirebirdStockDocumentService service,
        FirebirdStockDocument input)
    {
        // A null kind stops the request before any auth or database work.
        var normalizedKind = NormalizeDocumentKind(kind);
        if (normalizedKind is null)
            return Results.BadRequest(new { message = "Choose receiving or return stock document type." });

        var authResult = await AuthorizeAndEnforceEndpointAsync(request, organizationId, storeId, normalizedKind);
        if (authResult is not null) return authResult;

        // Runs only after authorization; a non-null result blocks the save.
        var rejectedPriceChange = await RejectReceivingPriceChangesWithoutPermissionAsync(request, organizationId, storeId, input);
        if (rejectedPriceChange is not null)
            return rejectedPriceChange;

        var result = await service.SaveAsync(organizationId, storeId, normalizedKind, input, request.HttpContext.RequestAborted);
        // ItemPriceChanges may be null, so it uses a pattern test.
        if (result.ItemPriceChanges is { Count: > 0 } || result.VendorHistoryChanges.Count > 0)
        {
            var logWriter = request.HttpContext.RequestServices.GetRequiredService<LegacyLogServerWriter>();
            // The response reports whether the log write succeeded.
            result = result with { LogServerRecorded = await logWriter.TryRecordReceivingChangesAsync(organizationId, storeId, result) };
        }

        return Results.Ok(result);
    }
}
