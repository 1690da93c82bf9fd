/*
 * Keeps one Firebird connection profile per organization and store as a data-protected JSON file
 * under the data directory. It also keeps one plain-text file, shared by the whole device, that
 * holds the selected PELRAVEL.DAT location. SaveAsync validates and normalizes the input, writes
 * it through a temporary file, then reads it back to confirm it decrypts. Import code gets
 * profiles through SpreadsheetImportConnections.ConfigurationAsync under "saved:" or "main:" keys
 * built from the two ids. The main profile lays the location fields found in PELRAVEL.DAT over the
 * saved credentials, and every validation or read failure surfaces as InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Stores Firebird credentials only on this device and does not treat
/// PELRAVEL.DAT or its encrypted value as a usable password.
/// Passwords are protected with the Product Edge device-specific data protection key and are
/// never returned by the API.
/// </summary>
public sealed class FirebirdConnectionProfileStore(
    IDataProtectionProvider protectionProvider,
    LegacyFirebirdPathResolver pathResolver,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Web defaults use camelCase names; saving and reading must share these options so the
    /// property names in the protected JSON match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The purpose string separates these payloads from other protected data, so changing it makes
    /// existing profile files fail Unprotect and be reported as unreadable.
    /// </summary>
    private readonly IDataProtector _protector = protectionProvider.CreateProtector("OblaRo.ProductEdge.FirebirdConnection.v1");
    private readonly string _directory = Path.Combine(options.Value.DataDirectory, "protected", "firebird");
    /// <summary>
    /// This single file is not per organization or store, and it is written as plain text, not
    /// through the protector.
    /// </summary>
    private readonly string _pelravelDatPathFile = Path.Combine(options.Value.DataDirectory, "protected", "firebird", "pelravel-dat.path");

    /// <summary>The photo host (PhotoHostUrl) whose links the item photo stores accept.</summary>
    internal string PhotoHostUrl => options.Value.PhotoHostUrl.TrimEnd('/');

    /// <summary>The program's data folder, where the store's digital menu files are kept.</summary>
    internal string DataDirectory => options.Value.DataDirectory;

    public async Task<FirebirdConnectionProfileView> SaveAsync(
        string organizationId,
        string storeId,
        FirebirdConnectionProfileWrite input,
        CancellationToken cancellationToken = default)
    {
        // The identifiers are checked before they are used to build a file name.
        ValidateScope(organizationId, storeId);
        // The existing profile is read first so an omitted password can keep the stored one; an
        // unreadable existing file throws here and blocks the save.
        var existing = await ReadProtectedAsync(organizationId, storeId, cancellationToken);
        var mode = NormalizeMode(input.Mode);
        // File mode hands the path to the resolver; server mode only checks length and control
        // characters, so aliases are accepted.
        var database = mode == "file"
            ? pathResolver.ValidateDatabasePath(input.Database)
            : ValidateDatabaseIdentifier(input.Database);
        var host = ValidateHost(input.Host);
        // An out-of-range port is not an error: 0 or 70000 both become the default 3050.
        var port = input.Port > 0 && input.Port <= 65535 ? input.Port : 3050;
        var user = input.User?.Trim() ?? "";
        if (user is not { Length: >= 1 and <= 63 } || user.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new InvalidOperationException("Enter a valid Firebird user.");
        // Only a null password falls back to the stored one; an explicit "" is kept and then fails
        // the length check below.
        var password = input.Password ?? existing?.Password ?? "";
        // Firebird credentials can contain leading or trailing characters, so retain the exact submitted value.
        if (password is not { Length: >= 1 and <= 256 } || password.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new InvalidOperationException("Enter the Firebird password. It will be protected by Product Edge.");
        // The timestamp is taken at save time, so every save refreshes UpdatedUtc even when
        // nothing else changed.
        var charset = NormalizeCharset(input.Charset);
        var protectedProfile = new ProtectedFirebirdConnectionProfile(
            mode,
            database,
            host,
            port,
            user,
            password,
            charset,
            organizationId,
            storeId,
            DateTimeOffset.UtcNow);

        Directory.CreateDirectory(_directory);
        var path = ProfilePath(organizationId, storeId);
        // A unique temporary name in the same directory lets the move replace the profile in one
        // step, so readers never see a partly written file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var encrypted = _protector.Protect(JsonSerializer.Serialize(protectedProfile, JsonOptions));
        await File.WriteAllTextAsync(temporary, encrypted, new UTF8Encoding(false), cancellationToken);
        try
        {
            // The overwrite flag is passed only when the target exists.
            if (File.Exists(path)) File.Move(temporary, path, true);
            else File.Move(temporary, path);
        }
        finally
        {
            // If the move throws, this removes the orphaned temporary file; after a successful
            // move the file no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }

        // Reading back proves the written file decrypts and parses, and the returned view is built
        // from what was stored rather than from the input.
        var persisted = await ReadProtectedAsync(organizationId, storeId, cancellationToken)
            ?? throw new InvalidOperationException("Product Edge could not verify the protected Firebird connection profile.");
        return ToView(persisted);
    }

    public async Task<FirebirdConnectionProfileView?> ReadViewAsync(
        string organizationId,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(organizationId, storeId);
        var protectedProfile = await ReadProtectedAsync(organizationId, storeId, cancellationToken);
        // A missing profile yields null, while a present but unreadable one throws from
        // ReadProtectedAsync.
        return protectedProfile is null ? null : ToView(protectedProfile);
    }

    public Task<bool> DeleteAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        ValidateScope(organizationId, storeId);
        cancellationToken.ThrowIfCancellationRequested();
        var profilePath = ProfilePath(organizationId, storeId);
        // The result is true only when a profile file was present before deletion.
        var existed = File.Exists(profilePath);
        if (existed)
        {
            // PELRAVEL.DAT location removal below runs whether or not a profile existed, and the result
            // reports only the profile file.
            File.Delete(profilePath);
        }

        // Removing the profile invalidates the local PELRAVEL.DAT location selection as well.
        if (File.Exists(_pelravelDatPathFile))
        {
            File.Delete(_pelravelDatPathFile);
        }

        return Task.FromResult(existed);
    }

    /// <summary>
    /// Returns the combined profile: saved credentials with the location from PELRAVEL.DAT.
    /// </summary>
    internal Task<ProtectedFirebirdConnectionProfile> RequireAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        return SpreadsheetImportConnections.ConfigurationAsync(this, "main:" + organizationId + ":" + storeId,
            () => ReadMainAsync(organizationId, storeId, cancellationToken), false);
    }

    /// <summary>
    /// Both keys are resolved with the flag set to true, where RequireAsync and RequireSavedAsync
    /// pass false.
    /// </summary>
    internal async Task VerifyImportProfilesAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // The saved profile is checked before the combined one, so a missing login is reported
        // ahead of any PELRAVEL.DAT problem.
        await SpreadsheetImportConnections.ConfigurationAsync(this, "saved:" + organizationId + ":" + storeId,
            () => ReadRequiredSavedAsync(organizationId, storeId, cancellationToken), true);
        await SpreadsheetImportConnections.ConfigurationAsync(this, "main:" + organizationId + ":" + storeId,
            () => ReadMainAsync(organizationId, storeId, cancellationToken), true);
    }

    private async Task<ProtectedFirebirdConnectionProfile> ReadMainAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Going through RequireSavedAsync means a missing saved profile fails before PELRAVEL.DAT
        // is read.
        var saved = await RequireSavedAsync(organizationId, storeId, cancellationToken);
        // With no selected PELRAVEL.DAT location, the fixed default path is tried.
        var pelravelDatPath = await ReadPelravelDatPathAsync(cancellationToken) ?? @"C:\OblaRo\PELRAVEL.DAT";
        // Detection runs on every call, and the second argument is always null here.
        var detection = await pathResolver.DetectOblaRoConfigurationAsync(pelravelDatPath, null, cancellationToken);
        if (!detection.Detected || detection.Firebird is null) throw new InvalidOperationException("PELRAVEL.DAT does not contain a usable Firebird connection.");
        // Only the location fields come from PELRAVEL.DAT; user, password and charset always come from
        // the saved profile.
        return saved with { Mode = detection.Firebird.Mode, Database = detection.Firebird.Database, Host = detection.Firebird.Host, Port = detection.Firebird.Port };
    }

    internal Task<ProtectedFirebirdConnectionProfile> RequireSavedAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        return SpreadsheetImportConnections.ConfigurationAsync(this, "saved:" + organizationId + ":" + storeId,
            () => ReadRequiredSavedAsync(organizationId, storeId, cancellationToken), false);
    }

    /// <summary>
    /// This is the only path that turns a missing profile into an error; ReadProtectedAsync itself
    /// returns null.
    /// </summary>
    private async Task<ProtectedFirebirdConnectionProfile> ReadRequiredSavedAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        ValidateScope(organizationId, storeId);
        return await ReadProtectedAsync(organizationId, storeId, cancellationToken)
            ?? throw new InvalidOperationException("Configure and test the Firebird connection before analysis.");
    }

    internal async Task<string?> ReadPelravelDatPathAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_pelravelDatPathFile)) {
            return null;
        }
        // Surrounding whitespace is trimmed, and a blank file counts as no selection.
        var value = (await File.ReadAllTextAsync(_pelravelDatPathFile, cancellationToken)).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    internal async Task SavePelravelDatPathAsync(string path, CancellationToken cancellationToken = default)
    {
        // Only the file name is checked, case-insensitively, so "D:\data\pelravel.dat" passes; the
        // file's existence is not checked.
        if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetFileName(path), "PELRAVEL.DAT", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("A valid PELRAVEL.DAT path is required.");
        }
        Directory.CreateDirectory(_directory);
        // A relative path is stored as a full path resolved against the current directory, and any
        // previous selection is overwritten.
        await File.WriteAllTextAsync(_pelravelDatPathFile, Path.GetFullPath(path), new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// Returns null only when the file is absent; decryption, JSON and I/O failures become one
    /// InvalidOperationException that keeps the cause as its inner exception.
    /// </summary>
    private async Task<ProtectedFirebirdConnectionProfile?> ReadProtectedAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var path = ProfilePath(organizationId, storeId);
        if (!File.Exists(path)) return null;
        try
        {
            var encrypted = await File.ReadAllTextAsync(path, cancellationToken);
            return JsonSerializer.Deserialize<ProtectedFirebirdConnectionProfile>(_protector.Unprotect(encrypted), JsonOptions);
        }
        catch (Exception error) when (error is CryptographicException or JsonException or IOException)
        {
            throw new InvalidOperationException("The protected Firebird connection profile is unreadable.", error);
        }
    }

    /// <summary>
    /// Both ids are lowercased so differently cased GUIDs map to the same file, named
    /// "&lt;org&gt;-&lt;store&gt;.protected".
    /// </summary>
    private string ProfilePath(string organizationId, string storeId) =>
        Path.Combine(_directory, organizationId.ToLowerInvariant() + "-" + storeId.ToLowerInvariant() + ".protected");

    /// <summary>
    /// The view never carries the password, only whether a non-blank one is stored.
    /// </summary>
    private static FirebirdConnectionProfileView ToView(ProtectedFirebirdConnectionProfile profile) =>
        new(
            profile.Mode,
            profile.Database,
            profile.Host,
            profile.Port,
            profile.User,
            profile.Charset,
            !string.IsNullOrWhiteSpace(profile.Password),
            false,
            profile.OrganizationId,
            profile.StoreId,
            profile.UpdatedUtc);

    /// <summary>
    /// Input is trimmed and case-insensitive, so " FILE " becomes "file"; anything else, including
    /// null, throws.
    /// </summary>
    private static string NormalizeMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "file" => "file",
        "server" => "server",
        _ => throw new InvalidOperationException("Choose Firebird file or server connection mode.")
    };

    private static string ValidateHost(string? value)
    {
        value = string.IsNullOrWhiteSpace(value) ? "127.0.0.1" : value.Trim();
        // Reject ill-formed host names without restricting valid internationalized names.
        if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase)
            || System.Net.IPAddress.TryParse(value, out _)
            || Uri.CheckHostName(value) == UriHostNameType.Dns)
        {
            return value;
        }
        throw new InvalidOperationException("Enter a valid Firebird server address.");
    }

    private static string ValidateDatabaseIdentifier(string? value)
    {
        // Null becomes empty, which then fails the 1 to 1024 length check.
        value = value?.Trim() ?? "";
        if (value is not { Length: >= 1 and <= 1024 } || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new InvalidOperationException("Enter a valid Firebird database path or alias.");
        return value;
    }

    private static string NormalizeCharset(string? value)
    {
        // A blank charset becomes "NONE", and others are uppercased, so "utf8" is stored as
        // "UTF8"; at most 31 letters, digits or underscores are allowed.
        value = string.IsNullOrWhiteSpace(value) ? "NONE" : value.Trim().ToUpperInvariant();
        if (value.Length > 31 || !value.All(static character => char.IsLetterOrDigit(character) || character == '_'))
            throw new InvalidOperationException("Enter a valid Firebird character set.");
        return value;
    }

    private static void ValidateScope(string organizationId, string storeId)
    {
        // Requiring GUIDs also keeps path separators and ".." out of the file names built by
        // ProfilePath.
        if (!Guid.TryParse(organizationId, out _) || !Guid.TryParse(storeId, out _)) throw new InvalidOperationException("The organization and store identifiers are invalid.");
    }
}

/// <summary>
/// Holds the plaintext password, so this record is only serialized inside the protected payload and
/// is turned into the view by ToView before it leaves the store.
/// </summary>
internal sealed record ProtectedFirebirdConnectionProfile(
    string Mode,
    string Database,
    string Host,
    int Port,
    string User,
    string Password,
    string Charset,
    string OrganizationId,
    string StoreId,
    DateTimeOffset UpdatedUtc);
