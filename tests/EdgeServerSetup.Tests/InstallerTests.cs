using System.Diagnostics;
using OblaRo.ProductEdge.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the engine the window's buttons call (clicking the window under Xvfb needs an X automation
// tool this machine lacks); the last test starts the window itself. Each test names its own payload,
// application and data folders through the settings the engine reads.
public sealed class InstallerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "edge-setup-" + Guid.NewGuid().ToString("N"));
    private readonly InstallerEngine _engine = new();
    private string Payload => Path.Combine(_root, "payload");
    private string Application => Path.Combine(_root, "app");
    private string Data => Path.Combine(_root, "data");

    public InstallerTests()
    {
        Environment.SetEnvironmentVariable("OBLARO_SETUP_PAYLOAD", Payload);
        Environment.SetEnvironmentVariable("OBLARO_SETUP_APPLICATION", Application);
        Environment.SetEnvironmentVariable("OBLARO_SETUP_DATA", Data);
        Write(Payload, "ProductEdge.exe", "service v1");
        Write(Payload, "wwwroot/index.html", "<h1>Back Office v1</h1>");
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static void Write(string folder, string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private string App(string relative) => File.ReadAllText(Path.Combine(Application, relative));

    // Without Windows the install runs up to the service step and says so.
    private void Install() => Assert.Contains("no Windows service manager", Assert.Throws<PlatformNotSupportedException>(() => _engine.Install(true, new Progress<InstallProgress>())).Message);

    [Fact]
    public void Install_copies_the_payload_into_the_application_folder()
    {
        Assert.False(InstallerEngine.IsInstalled);
        Install();
        Assert.Equal("service v1", App("ProductEdge.exe"));
        Assert.Equal("<h1>Back Office v1</h1>", App("wwwroot/index.html"));
        Assert.True(InstallerEngine.IsInstalled);
        Assert.False(InstallerEngine.IsFullyInstalled);
    }

    [Fact]
    public void Update_replaces_only_what_changed_and_backs_it_up()
    {
        Install();
        var unchanged = new FileInfo(Path.Combine(Application, "ProductEdge.exe"));
        unchanged.LastWriteTimeUtc = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Write(Payload, "wwwroot/index.html", "<h1>Back Office v2</h1>");
        Write(Payload, "wwwroot/app.js", "start();");
        Install();
        Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), new FileInfo(unchanged.FullName).LastWriteTimeUtc);
        Assert.Equal("<h1>Back Office v2</h1>", App("wwwroot/index.html"));
        Assert.Equal("start();", App("wwwroot/app.js"));
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(Data, "installer-backups"), "*", SearchOption.AllDirectories));
        Assert.Equal("<h1>Back Office v1</h1>", File.ReadAllText(backup));
    }

    [Fact]
    public void Locked_file_stops_the_install_before_anything_is_replaced()
    {
        Install();
        Write(Payload, "ProductEdge.exe", "service v2");
        Write(Payload, "wwwroot/index.html", "<h1>Back Office v2</h1>");
        // Held as a running program holds its files: others may read it, none may write it.
        using (new FileStream(Path.Combine(Application, "wwwroot/index.html"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var error = Assert.Throws<IOException>(() => _engine.Install(true, new Progress<InstallProgress>()));
            Assert.Contains("No application files have been replaced", error.Message);
        }
        Assert.Equal("service v1", App("ProductEdge.exe"));
        Assert.Equal("<h1>Back Office v1</h1>", App("wwwroot/index.html"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Uninstall_removes_the_application_and_the_data_only_when_asked(bool removeData)
    {
        Install();
        Write(Data, "product-edge.db", "local data");
        _engine.Uninstall(removeData, new Progress<InstallProgress>());
        Assert.False(Directory.Exists(Application));
        Assert.Equal(!removeData, File.Exists(Path.Combine(Data, "product-edge.db")));
    }

    [Fact]
    public void Setup_window_opens_and_stays_open_under_Xvfb()
    {
        var setup = typeof(InstallerEngine).Assembly.Location;
        using var process = Process.Start(new ProcessStartInfo("timeout", "6 xvfb-run -a mono \"" + setup + "\"") { UseShellExecute = false, RedirectStandardError = true })!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // 124: still open when timeout closed it.
        Assert.Equal(124, process.ExitCode);
        // Mono's X11 driver now and then warns that it could not set the X locale modifiers; the window opens all the same.
        Assert.Equal("", errors.Replace("Could not set X locale modifiers\n", ""));
    }
}
