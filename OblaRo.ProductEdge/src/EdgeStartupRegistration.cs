using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;

namespace OblaRo.ProductEdge;

/// <summary>
/// The machine folders Product Edge starts from. Data is OblaRo\ProductEdge under the folder that
/// the named machine variable points at (%ProgramData% on Windows), the same folder the installer
/// and EdgeOptions.DataDirectory use.
/// </summary>
public sealed record EdgeStartupRegistration(string Data)
{
    public static EdgeStartupRegistration MachineConfiguration(string variable) => new(Path.Combine(
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } root
            ? root
            : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "OblaRo",
        "ProductEdge"));
}

/// <summary>
/// SecureToken is the token the local admin API (/api/v1/admin) is called with.
/// </summary>
public sealed record ProductEdgeRuntimeConfiguration(string SecureToken);

/// <summary>
/// Reads runtime.json in the machine data folder. The first start writes it with a new random
/// token, so the file, readable by this machine's administrators, is where the admin token is found.
/// </summary>
public static class ProductEdgeRuntimeConfigurationStore
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(EdgeStartupRegistration.MachineConfiguration("ProgramData").Data, "runtime.json");

    public static ProductEdgeRuntimeConfiguration RequireConfigured()
    {
        lock (Gate)
        {
            if (File.Exists(FilePath) &&
                JsonSerializer.Deserialize<ProductEdgeRuntimeConfiguration>(File.ReadAllText(FilePath)) is { SecureToken.Length: > 0 } saved)
                return saved;

            var created = new ProductEdgeRuntimeConfiguration(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(created));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return created;
        }
    }
}

public static class ProductEdgeStartupExtensions
{
    public static IServiceCollection AddProductEdgeMachineIdentity(this IServiceCollection services, string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        return services.AddSingleton(new EdgeStartupRegistration(dataFolder));
    }

    public static IServiceCollection AddProductEdgeAccessLog(this IServiceCollection services)
        => services.AddSingleton<AdminAccessLogFilter>();

    public static IServiceCollection AddProductEdgeRegistration(this IServiceCollection services)
        => services.AddSingleton(_ => ProductEdgeRuntimeConfigurationStore.RequireConfigured()).AddSingleton<AdminTokenFilter>();

    /// <summary>
    /// The one key ring of every program: application OblaRo.ProductEdge, its keys in product-edge/keys under the
    /// machine data folder, so what one program protects (tokens, Firebird profiles) the others read.
    /// </summary>
    public static IDataProtectionBuilder AddProductEdgeKeyRing(this IServiceCollection services)
        => services.AddDataProtection().SetApplicationName("OblaRo.ProductEdge").PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(EdgeStartupRegistration.MachineConfiguration("ProgramData").Data, "product-edge", "keys"))).BuildWindowsDataProtectorFactory();

    /// <summary>
    /// On Windows the keys are protected with DPAPI-NG for this user ("LOCAL=user"). Elsewhere
    /// there is no DPAPI: the key folder is made readable by this user only.
    /// </summary>
    public static IDataProtectionBuilder BuildWindowsDataProtectorFactory(this IDataProtectionBuilder builder)
    {
        if (OperatingSystem.IsWindows())
            return builder.ProtectKeysWithDpapiNG("LOCAL=user", DpapiNGProtectionDescriptorFlags.None);

        builder.Services.PostConfigure<KeyManagementOptions>(options =>
        {
            if (options.XmlRepository is FileSystemXmlRepository repository)
            {
                repository.Directory.Create();
                File.SetUnixFileMode(repository.Directory.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        });
        return builder;
    }
}
