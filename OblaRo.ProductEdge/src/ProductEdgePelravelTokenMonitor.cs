/*
 * Polls PELRAVEL.DAT once a second as a hosted background service and keeps
 * EdgeOptions.DeviceToken in step with the token it holds. Each pass resolves the file through the
 * coordinator, skips it when path, length and last write time match the previous pass, and
 * otherwise reads the token. A token whose hash differs from the last one applied replaces
 * DeviceToken. The observed-file fields, the token hash and the loaded flag are instance state
 * carried across passes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Reloads the device token from PELRAVEL.DAT whenever the file changes and clears it
/// when the link tag disappears. The plaintext tag is never logged or reported.
/// </summary>
public sealed class ProductEdgePelravelTokenMonitor : BackgroundService
{
    private readonly ProductEdgeCloudLinkCoordinator cloudLink;
    private readonly LegacyPelravelDatLinkWriter writer;
    private readonly EdgeDatabase database;
    private readonly IOptions<EdgeOptions> options;
    private readonly ILogger<ProductEdgePelravelTokenMonitor> logger;
    private string? _observedPath;
    /// <summary>
    /// -1 and DateTime.MinValue can never match a real file, so the first pass always reads it.
    /// </summary>
    private long _observedLength = -1;
    private DateTime _observedWriteUtc = DateTime.MinValue;
    private string? _observedTokenHash;
    private bool _loadedFromPelravelDat;

    public ProductEdgePelravelTokenMonitor(
        ProductEdgeCloudLinkCoordinator cloudLink,
        LegacyPelravelDatLinkWriter writer,
        EdgeDatabase database,
        IOptions<EdgeOptions> options,
        ILogger<ProductEdgePelravelTokenMonitor> logger)
    {
        this.cloudLink = cloudLink;
        this.writer = writer;
        this.database = database;
        this.options = options;
        this.logger = logger;
    }

    public async Task<bool> RefreshAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var pelravelPath = await cloudLink.ResolvePelravelDatPathAsync(cancellationToken);
        // When the file does not exist this returns without touching the observed state or
        // DeviceToken, so a deleted file does not clear the token.
        if (string.IsNullOrWhiteSpace(pelravelPath) || !File.Exists(pelravelPath)) return false;

        var file = new FileInfo(pelravelPath);
        if (string.Equals(_observedPath, file.FullName, StringComparison.OrdinalIgnoreCase) &&
            _observedLength == file.Length &&
            _observedWriteUtc == file.LastWriteTimeUtc)
            return false;

        var token = await writer.ReadTokenFromPelravelDatAsync(file.FullName, cancellationToken);
        // The observed values are recorded before the token is checked, so a file without a token
        // is not read again until it changes.
        _observedPath = file.FullName;
        _observedLength = file.Length;
        _observedWriteUtc = file.LastWriteTimeUtc;

        if (string.IsNullOrWhiteSpace(token))
        {
            // Clears the token only if this monitor loaded it, so a token set by another path is
            // not wiped because PELRAVEL.DAT lacks one.
            if (_loadedFromPelravelDat)
            {
                options.Value.DeviceToken = "";
                _observedTokenHash = null;
                _loadedFromPelravelDat = false;
                await database.WriteLogAsync(
                    "Warning",
                    "Core",
                    "The Product Edge link tag is no longer present in PELRAVEL.DAT. Cloud synchronization was paused.");
            }
            return false;
        }

        // A rewrite that keeps the same token, such as an edit to another setting, matches the
        // stored hash and returns false without logging.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        if (string.Equals(_observedTokenHash, hash, StringComparison.Ordinal)) return false;

        options.Value.DeviceToken = token;
        _observedTokenHash = hash;
        _loadedFromPelravelDat = true;
        await database.WriteLogAsync(
            "Information",
            "Core",
            "The Product Edge cloud link was loaded from PELRAVEL.DAT.");
        logger.LogInformation("Product Edge reloaded its cloud link from PELRAVEL.DAT.");
        // True only when a new token was applied.
        return true;
    }

    protected override async Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RefreshAsync(stoppingToken); }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            { logger.LogWarning(exception,"Product Edge could not refresh its PELRAVEL.DAT link."); }
            await Task.Delay(TimeSpan.FromSeconds(1),stoppingToken);
        }
    }
}
