namespace OblaRo.ProductEdge;

/// <summary>
/// Where the Firebird client release shipped with the program lies: OBLARO_FIREBIRD_CLIENT_ROOT
/// when set, else the firebird folder beside the program.
/// </summary>
public static class FirebirdClientRuntime
{
    public static string ResolveReleaseRoot()
        => Environment.GetEnvironmentVariable("OBLARO_FIREBIRD_CLIENT_ROOT") is { Length: > 0 } configured
            ? Path.GetFullPath(configured)
            : Path.Combine(AppContext.BaseDirectory, "firebird");
}
