using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.DataProtection;

namespace OblaRo.ProductEdge;

public enum DatabaseSetupState { NotConfigured, ServerFound, Configured, Validated, Failed }

/// <summary>
/// The first-time local database setup as the management app shows it; the password never
/// leaves the server.
/// </summary>
public sealed record DatabaseSetupStatus(DatabaseSetupState State, bool LocalServiceReady, string? Database, string? User, bool CredentialsGenerated, string Message);

/// <summary>
/// The local Firebird server: ready when it answers on its port (RuntimeConfiguration.FirebirdHost
/// and FirebirdPort).
/// </summary>
public sealed record FirebirdLauncherStatus(bool Ready, string Host, int Port, string Message);

public sealed class FirebirdLauncher(RuntimeConfiguration runtime)
{
    public FirebirdLauncherStatus Status()
    {
        try
        {
            using var client = new TcpClient();
            var ready = client.ConnectAsync(runtime.FirebirdHost, runtime.FirebirdPort).Wait(TimeSpan.FromSeconds(2));
            return new(ready, runtime.FirebirdHost, runtime.FirebirdPort, ready ? "The local Firebird server is running." : "The local Firebird server does not answer.");
        }
        catch (AggregateException) { return new(false, runtime.FirebirdHost, runtime.FirebirdPort, "The local Firebird server does not answer."); }
    }
}

/// <summary>
/// First-time setup of the local POS database: find the server, create or choose the database
/// file, keep its credentials (protected in database-setup.json) and validate the connection.
/// </summary>
public sealed class DatabaseSetupService(RuntimeConfiguration runtime)
{
    private readonly Lock gate = new();
    private string File => Path.Combine(runtime.DataDirectory, "database-setup.json");

    private sealed record Saved(DatabaseSetupState State, string? Database, string? User, string? Password, string Message);

    public DatabaseSetupStatus Status() => Status(Read());

    /// <summary>
    /// An update waits while the configured database fails its validation.
    /// </summary>
    public bool UpdateBlocked() => Read().State == DatabaseSetupState.Failed;

    /// <summary>
    /// The legacy POS syncs through the validated local database; in any other state its sync is stopped.
    /// </summary>
    public bool LegacySyncStopped() => Read().State != DatabaseSetupState.Validated;

    /// <summary>
    /// The database this installation describes itself (POS.FDB in RuntimeConfiguration.FirebirdDataDirectory).
    /// </summary>
    public DatabaseSetupStatus ObserveSelfDescribedLocal()
    {
        var current = Read();
        var database = runtime.FirebirdDataDirectory is { } directory ? Path.Combine(directory, "POS.FDB") : null;
        if (current.State != DatabaseSetupState.NotConfigured || database is null || !System.IO.File.Exists(database)) return Status(current);
        return Write(current with { State = DatabaseSetupState.Configured, Database = database, Message = "The installation's own database was found." });
    }

    public DatabaseSetupStatus RecordObservation(FirebirdLauncherStatus launcher)
        => Write(Read() with { State = launcher.Ready ? DatabaseSetupState.ServerFound : DatabaseSetupState.NotConfigured, Message = launcher.Message });

    /// <summary>
    /// The service manager is not driven from here: the configured server is checked, and the
    /// owner is told to start its service when it does not answer.
    /// </summary>
    public DatabaseSetupStatus StartConfigured() => Status() with { Message = new FirebirdLauncher(runtime).Status() is { Ready: true } ? "The local Firebird server is running." : "Start the Firebird service, then validate." };

    public async Task<DatabaseSetupStatus> ValidateConfiguredAsync(CancellationToken cancellationToken)
    {
        var current = Read();
        if (current.Database is null || current.User is null) return Status(current with { Message = "Choose or create the database first." });
        try
        {
            await using var connection = new FbConnection(ConnectionString(current));
            await connection.OpenAsync(cancellationToken);
            return Write(current with { State = DatabaseSetupState.Validated, Message = "The local database answers with the saved credentials." });
        }
        catch (FbException exception) { return Write(current with { State = DatabaseSetupState.Failed, Message = exception.Message }); }
    }

    /// <summary>
    /// Takes the server's administrator account with a new random password for the local database;
    /// refused once the database was validated.
    /// </summary>
    public DatabaseSetupStatus GenerateLocalCredentials()
    {
        var current = Read();
        if (current.State == DatabaseSetupState.Validated) throw new InvalidOperationException("The local database is already set up.");
        return Write(current with { User = "SYSDBA", Password = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), Message = "Credentials generated. Set them on the local Firebird server, then start the database." });
    }

    public DatabaseSetupStatus StartLocalDatabase()
    {
        var current = Read();
        if (current.Database is null || current.User is null) throw new InvalidOperationException("Generate the credentials and choose the database file first.");
        if (!new FirebirdLauncher(runtime).Status().Ready) throw new InvalidOperationException("The local Firebird server does not answer.");
        return Write(current with { State = DatabaseSetupState.Configured, Message = "The local database is ready to validate." });
    }

    /// <summary>
    /// Creates the chosen file on the local server; no choice (null) leaves the setup as it is.
    /// </summary>
    public DatabaseSetupStatus CreateLocalDatabase(string? filename)
    {
        var current = Read();
        if (filename is null) return Status(current with { Message = "No database file was chosen." });
        if (current.User is null) throw new InvalidOperationException("Generate the credentials first.");
        var created = current with { Database = filename };
        FbConnection.CreateDatabase(ConnectionString(created), 16384, true, false);
        return Write(created with { State = DatabaseSetupState.Configured, Message = "The local database was created." });
    }

    private string ConnectionString(Saved value) => new FbConnectionStringBuilder
    {
        DataSource = runtime.FirebirdHost, Port = runtime.FirebirdPort, Database = value.Database, UserID = value.User,
        Password = value.Password, Charset = "UTF8", Pooling = false, ConnectionTimeout = 15
    }.ConnectionString;

    private DatabaseSetupStatus Status(Saved value) => new(value.State, new FirebirdLauncher(runtime).Status().Ready, value.Database, value.User, value.Password != null, value.Message);

    private Saved Read()
    {
        lock (gate)
            return System.IO.File.Exists(File) && JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(File)) is { } saved
                ? saved with { Password = saved.Password is null ? null : Protector().Unprotect(saved.Password) }
                : new(DatabaseSetupState.NotConfigured, null, null, null, "The local database is not set up.");
    }

    private DatabaseSetupStatus Write(Saved value)
    {
        lock (gate)
        {
            Directory.CreateDirectory(runtime.DataDirectory);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(value with { Password = value.Password is null ? null : Protector().Protect(value.Password) }));
        }
        return Status(value);
    }

    private IDataProtector Protector()
        => new ServiceCollection().AddProductEdgeKeyRing().Services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("OblaRo.ProductEdge.DatabaseSetup.v1");
}

public sealed class FirebirdSetupService
{
    public const string WindowsDefaultDataDirectory = @"C:\OblaRo\Data";

    /// <summary>
    /// The folder this program was installed to.
    /// </summary>
    public string SelfDescribedProjectPath => AppContext.BaseDirectory;

    /// <summary>
    /// The Firebird service account must be able to write the chosen folder; when it cannot, the
    /// owner chooses another folder (null: none chosen).
    /// </summary>
    public string? ValidateMatchingSqlServiceAccountPath(string selected, Func<string, string?> chooseFolder)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(selected))!;
        if (Writable(folder)) return selected;
        return chooseFolder(folder) is { } other ? Path.Combine(other, Path.GetFileName(selected)) : null;
    }

    private static bool Writable(string folder)
    {
        try
        {
            var probe = Path.Combine(folder, $".oblaro-{Guid.NewGuid():N}");
            System.IO.File.WriteAllText(probe, "");
            System.IO.File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>
/// The owner's desktop dialogs, shown through Windows PowerShell. Where there is no desktop (no
/// Windows, or a service without a user session) no dialog opens: nothing is chosen.
/// </summary>
public sealed class NativeDialogs
{
    public static string? SaveFile(string title, string description, string initialDirectory, string fileName, string filter, string extension)
        => Show($"$d=New-Object System.Windows.Forms.SaveFileDialog;$d.Title='{Quote(title)}';$d.InitialDirectory='{Quote(initialDirectory)}';$d.FileName='{Quote(fileName)}';$d.Filter='{Quote(filter)}';$d.DefaultExt='{Quote(extension)}';if($d.ShowDialog() -eq 'OK'){{$d.FileName}}");

    public string? ChooseSqlServiceAccountPath(string initialDirectory)
        => Show($"$d=New-Object System.Windows.Forms.FolderBrowserDialog;$d.Description='Choose a folder the Firebird service can write.';$d.SelectedPath='{Quote(initialDirectory)}';if($d.ShowDialog() -eq 'OK'){{$d.SelectedPath}}");

    public static void Error(string message)
    {
        if (Show($"[System.Windows.Forms.MessageBox]::Show('{Quote(message)}','OblaRo Product Edge')") is null) Console.Error.WriteLine(message);
    }

    private static string Quote(string value) => value.Replace("'", "''");

    private static string? Show(string script)
    {
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive) return null;
        using var process = Process.Start(new ProcessStartInfo("powershell.exe", ["-NoProfile", "-STA", "-Command", "Add-Type -AssemblyName System.Windows.Forms;" + script]) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
        var output = process?.StandardOutput.ReadToEnd().Trim();
        process?.WaitForExit();
        return string.IsNullOrEmpty(output) ? null : output;
    }
}

public sealed record UpdateSnapshotStatus(bool BlocksUpdateSetup, string State, string? Snapshot);

/// <summary>
/// The database snapshots taken before updates (update-snapshots in the data folder, each with its
/// snapshot.json). The newest one decides: until it is complete, the update setup blocks management.
/// </summary>
public sealed class UpdateSnapshotRetentionService(RuntimeConfiguration runtime)
{
    public UpdateSnapshotStatus ReadStatus()
    {
        var root = new DirectoryInfo(Path.Combine(runtime.DataDirectory, "update-snapshots"));
        var newest = root.Exists ? root.GetDirectories().OrderByDescending(folder => folder.CreationTimeUtc).FirstOrDefault() : null;
        if (newest is null) return new(false, "none", null);
        var marker = Path.Combine(newest.FullName, "snapshot.json");
        var state = System.IO.File.Exists(marker) && JsonDocument.Parse(System.IO.File.ReadAllText(marker)).RootElement.TryGetProperty("state", out var value) ? value.GetString() ?? "incomplete" : "incomplete";
        return new(state != "complete", state, newest.Name);
    }
}
