using System.Diagnostics;

namespace OblaRo.ProductEdge;

/// <summary>How the firewall rule stands: found, on the private profile, on TCP at the port, or closed.</summary>
public sealed record FirewallPolicy(string RuleName, string ServiceName, int LocalPort, bool Exists, bool IsSuitableProfile, bool IsSuitableProtocol, bool IsClosed, string Message);

/// <summary>
/// The Windows Firewall rule that lets the LAN reach Product Edge, the one Setup creates: inbound,
/// allowed, TCP on the service port, private profile. Evaluate reads that rule by its name only;
/// EnsureIncludingDhcp recreates it as Setup does, for remote addresses on the local subnet (with
/// includeLocalDhcp also the DHCP server's). Where Windows is absent there is no firewall: the rule
/// reads as missing with that reason and a repair is refused.
/// </summary>
public sealed class FirewallService
{
    private const string RuleName = "OblaRo Product Edge", ServiceName = "OblaRoProductEdge";
    private const int Tcp = 6, PrivateProfile = 2, Allow = 1, ErrorFileNotFound = unchecked((int)0x80070002);
    private static readonly int LocalPort = new EdgeOptions().Port;

    /// <summary>A repair needs a user at this computer who can confirm it (no Windows service session).</summary>
    public static bool IsInteractive() => OperatingSystem.IsWindows() && Environment.UserInteractive;

    public IReadOnlyList<FirewallPolicy> Evaluate()
    {
        if (!OperatingSystem.IsWindows()) return [Policy(false, false, false, false, "Windows Firewall is not available on this computer.")];
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        dynamic rule;
        try { rule = policy.Rules.Item(RuleName); }
        catch (Exception error) when ((error.InnerException ?? error).HResult == ErrorFileNotFound) { return [Policy(false, false, false, false, "The rule is missing.")]; }
        bool profile = ((int)rule.Profiles & PrivateProfile) != 0;
        bool protocol = (int)rule.Protocol == Tcp && ((string)rule.LocalPorts).Split(',').Contains(LocalPort.ToString());
        bool closed = !(bool)rule.Enabled || (int)rule.Action != Allow;
        return [Policy(true, profile, protocol, closed, !profile ? "The rule does not cover private networks." : !protocol ? $"The rule does not open TCP port {LocalPort}." : "open")];
    }

    public FirewallRepairResponse EnsureIncludingDhcp(bool includeLocalDhcp)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Windows Firewall is not available on this computer.");
        Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
        Netsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={LocalPort} profile=private remoteip=localsubnet{(includeLocalDhcp ? ",dhcp" : "")} program=\"{Environment.ProcessPath}\"");
        return new FirewallRepairResponse(Evaluate());
    }

    private static FirewallPolicy Policy(bool exists, bool profile, bool protocol, bool closed, string message)
        => new(RuleName, ServiceName, LocalPort, exists, profile, protocol, closed, message);

    private static void Netsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        process.WaitForExit();
    }
}
