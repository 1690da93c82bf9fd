using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// What a station token is bound to: the store, the station and the menu keys (permissions such as
/// "management.stations") the station may use.
/// </summary>
public sealed record StationBinding(string OrganizationId, string StoreId, int StationId, string[] MenuKeys);

public static class StationScope
{
    /// <summary>The binding is of this store and, when a menu key is asked for, holds it.</summary>
    public static bool Authorizes(StationBinding binding, string organizationId, string storeId, string? menuKey)
        => binding.OrganizationId == organizationId && binding.StoreId == storeId && (menuKey is null || binding.MenuKeys.Contains(menuKey));
}

/// <summary>
/// Station bindings, read from the POS store or from the files the POS writes to the
/// station-bindings folder of the data directory: one JSON file per binding, named by the
/// lowercase hex SHA-256 of its token, so the token itself is never on disk.
/// </summary>
public sealed class StationBindingStore
{
    private readonly string folder = "";
    private readonly LinuxDatabase? database;

    public StationBindingStore(HttpRequest request)
        => folder = Path.Combine(request.HttpContext.RequestServices.GetRequiredService<IOptions<EdgeOptions>>().Value.DataDirectory, "station-bindings");

    public StationBindingStore(LinuxDatabase database) => this.database = database;

    private static string FileName(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token))) + ".json";

    public async Task<StationBinding?> ReadFileBackedAsync(string token)
    {
        string path = Path.Combine(folder, FileName(token));
        return File.Exists(path) ? JsonSerializer.Deserialize<StationBinding>(await File.ReadAllTextAsync(path), JsonSerializerOptions.Web) : null;
    }

    public Task<StationBinding?> ReadAsync(string token) => database!.ReadStationBindingAsync(token);
}

/// <summary>
/// This machine's identity, written once to machine-identity.json in the data directory. The
/// binding files are read only under an identity of the binding contract this build reads.
/// </summary>
public sealed record EdgeMachineIdentity(Guid Id, DateTime CreatedUtc, int PresenceBindingContract)
{
    public const int CurrentPresenceBindingContract = 1;

    public bool ArePresenceBindingsContractCompliant() => PresenceBindingContract == CurrentPresenceBindingContract;
}

public sealed class EdgeMachineIdentityStore(HttpRequest request)
{
    private static readonly object Gate = new();

    public EdgeMachineIdentity GetOrCreate()
    {
        string folder = request.HttpContext.RequestServices.GetRequiredService<IOptions<EdgeOptions>>().Value.DataDirectory;
        string path = Path.Combine(folder, "machine-identity.json");
        lock (Gate)
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<EdgeMachineIdentity>(File.ReadAllText(path))!;
            EdgeMachineIdentity created = new(Guid.NewGuid(), DateTime.UtcNow, EdgeMachineIdentity.CurrentPresenceBindingContract);
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonSerializer.Serialize(created));
            return created;
        }
    }
}
