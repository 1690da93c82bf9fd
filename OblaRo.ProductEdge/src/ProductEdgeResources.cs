/*
 * Holds the fixed texts the host serves for its local pages: the admin page with its inline
 * script, an offline page, the web manifest, and the security and permissions headers. The
 * Content-Security-Policy allows inline script only by the SHA-256 hash of AdminScript. AdminHtml
 * embeds that same string, so the page's one script always matches the policy. The version shown
 * on the page comes from the assembly's informational version.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.ProductEdge;

/// <summary>
/// The local Back-Office pages in their plainest form: the admin page lists P1's own routes, sends
/// the chosen one with the signed-in bearer token, organization and store, and shows the reply.
/// </summary>
public static class ProductEdgeResources
{
    /// <summary>
    /// The hash in ContentSecurityPolicy is computed from this exact text, so any edit here changes
    /// both together. The script restores token, organization and store from localStorage and saves
    /// them again on each send. It splits the chosen option at its space, so "POST
    /// /api/migration/plan" becomes method POST and path
    /// /api/migration/plan?organizationId=…&amp;storeId=…. "$org" and "$store" in the body are
    /// replaced with the typed ids. GET requests send no body and no Content-Type.
    /// </summary>
    private const string AdminScript = """
        const $ = id => document.getElementById(id);
        for (const k of ["token", "organizationId", "storeId"]) { $(k).value = localStorage.getItem(k) || ""; }
        $("route").onchange = () => { $("body").value = $("route").selectedOptions[0].dataset.body || ""; };
        $("send").onclick = async () => {
          for (const k of ["token", "organizationId", "storeId"]) { localStorage.setItem(k, $(k).value); }
          const [method, path] = $("route").value.split(" ");
          const query = new URLSearchParams({ organizationId: $("organizationId").value, storeId: $("storeId").value });
          const body = $("body").value.replaceAll("$org", $("organizationId").value).replaceAll("$store", $("storeId").value);
          const headers = { "Authorization": "Bearer " + $("token").value };
          if (method !== "GET") { headers["Content-Type"] = "application/json"; }
          try {
            const reply = await fetch(path + (path.includes("?") ? "&" : "?") + query, { method, headers, body: method === "GET" ? undefined : body });
            $("out").textContent = reply.status + " " + reply.statusText + "\n" + await reply.text();
          } catch (error) { $("out").textContent = String(error); }
        };
        """;

    /// <summary>
    /// With $$ interpolation only {{…}} holes are filled, so the single braces in the data-body
    /// JSON stay literal. Each option's data-body is what the script copies into the textarea when
    /// that route is chosen. The page is built once, when the type initializes.
    /// </summary>
    public static string AdminHtml { get; } = $$"""
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8"><title>OblaRo Product Edge</title>
        <meta name="viewport" content="width=device-width, initial-scale=1"><link rel="manifest" href="/site.webmanifest"></head>
        <body><h1>OblaRo Product Edge</h1><p>Version {{Version}}</p>
        <p><label>Bearer token <input id="token" size="70"></label></p>
        <p><label>Organization <input id="organizationId" size="40"></label> <label>Store <input id="storeId" size="40"></label></p>
        <p><select id="route">
        <option>GET /health</option>
        <option>GET /health/setup-check</option>
        <option>GET /api/setup/node</option>
        <option data-body='{"workstationName":"","role":"primary","discoveryEnabled":true,"storeName":"","storeCode":"","legacyDatabasePath":""}'>POST /api/setup/node</option>
        <option>GET /api/setup/firebird</option>
        <option data-body='{"mode":"server","database":"","host":"localhost","port":3050,"user":"SYSDBA","password":"","charset":"NONE"}'>POST /api/setup/firebird/test</option>
        <option>GET /api/setup/firebird/preview</option>
        <option data-body='{"storeName":"","storeCode":""}'>POST /api/setup/complete</option>
        <option>GET /api/product-edge/cloud-link/status</option>
        <option data-body='{"organizationId":"$org","storeId":"$store","remoteStoreName":"","remoteStoreCode":"","replaceExisting":false}'>POST /api/product-edge/cloud-link/pairing</option>
        <option data-body='{"pairingId":"","pairingCode":"","organizationId":"$org","storeId":"$store","confirmed":true,"replaceExisting":false}'>POST /api/product-edge/cloud-link/confirm</option>
        <option data-body='{"organizationId":"$org","storeId":"$store","databasePath":""}'>POST /api/migration/plan</option>
        <option>GET /api/v1/ping</option>
        <option>GET /api/v1/admin/setup</option>
        </select> <button id="send">Send</button></p>
        <p><textarea id="body" rows="6" cols="100"></textarea></p>
        <pre id="out"></pre>
        <script>{{AdminScript}}</script></body></html>
        """;

    /// <summary>
    /// The page carries no script, so the script hash in the policy has nothing to allow here.
    /// </summary>
    public static string OfflineHtml { get; } = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8"><title>OblaRo Product Edge is offline</title></head>
        <body><h1>OblaRo Product Edge is offline</h1><p>The Product Edge service on this computer does not answer. Start it, then reload this page.</p></body></html>
        """;

    /// <summary>
    /// AdminHtml links this manifest at /site.webmanifest, and start_url opens the admin page when
    /// the site runs standalone.
    /// </summary>
    public static string WebManifest { get; } = """
        {"name":"OblaRo Product Edge","short_name":"Product Edge","start_url":"/admin","display":"standalone"}
        """;

    // Only the admin page's own script may run; pages are never framed.
    public static string ContentSecurityPolicy { get; } =
        "default-src 'self'; script-src 'sha256-" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(AdminScript))) +
        "'; style-src 'self'; img-src 'self' data: blob:; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";

    /// <summary>
    /// An empty allowlist () turns camera, microphone, geolocation, payment and USB off for the
    /// page and for anything it would embed.
    /// </summary>
    public static string PermissionsPolicy => "camera=(), microphone=(), geolocation=(), payment=(), usb=()";

    // Drops build metadata after '+', so "1.4.2+a1b2c3" becomes "1.4.2".
    public static string Version => typeof(ProductEdgeResources).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(ProductEdgeResources).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";
}
