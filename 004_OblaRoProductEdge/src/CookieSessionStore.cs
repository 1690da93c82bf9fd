namespace OblaRo.ProductEdge;

/// <summary>
/// The POS bridge's cookie sessions: the bridge token (POS_BRIDGE_TOKEN) they are opened with, the
/// local store beside them and the file that keeps them. No route opens one yet.
/// </summary>
public sealed class CookieSessionStore(string bridgeToken, string databasePath, string sessionPath)
{
    public string BridgeToken { get; } = bridgeToken;

    public string DatabasePath { get; } = databasePath;

    public string SessionPath { get; } = sessionPath;
}
