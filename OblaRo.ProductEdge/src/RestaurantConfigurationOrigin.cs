/*
 * Computes a lowercase hex SHA-256 fingerprint of where a restaurant's configuration goes: a
 * version tag, the node fingerprint of the active connection profile, and the log server host,
 * port and database. The node check runs before and after the read, and the active profile is
 * re-read and compared, so any change while reading throws a 409 instead of returning a hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed class RestaurantConfigurationOrigin(EdgeDatabase database,FirebirdConnectionProfileStore profiles,LegacyPelravelDatParser parser) : IRestaurantConfigurationOrigin
{
 public async Task<string> ReadAsync(string org,string store,CancellationToken ct)
 {
  var node=await database.GetSystemNodeConfigurationAsync();
  NmiBridgeOrigin.RequireNode(node,org,store);
  var active=await profiles.RequireAsync(org,store,ct);
  var saved=await profiles.RequireSavedAsync(org,store,ct);
  var path=await profiles.ReadPelravelDatPathAsync(ct)??"C:\\OblaRo\\PELRAVEL.DAT";
  var pelravel=await parser.ParseAsync(path,ct);
  // Without a LOGSERVER entry, host, port and database all contribute empty strings.
  var log=string.IsNullOrWhiteSpace(pelravel.LOGSERVER)?null:LegacyLogServerWriter.ResolveLogServer(pelravel,saved);
  string normalizedDatabase=log?.Database??"";
  // Only drive-letter paths are normalized, e.g. "c:/data/x.fdb" becomes "C:\DATA\X.FDB"; other
  // forms are hashed as given.
  if(normalizedDatabase.Length>2&&char.IsAsciiLetter(normalizedDatabase[0])&&normalizedDatabase[1]==':'&&(normalizedDatabase[2]=='/'||normalizedDatabase[2]=='\\'))
   normalizedDatabase=normalizedDatabase.Replace('/','\\').ToUpperInvariant();
  string[] canonical=["OblaRo.RestaurantOrigin.v1",NmiBridgeOrigin.Fingerprint(node.NodeId,active),log?.Host.ToUpperInvariant()??"",
   log?.Port.ToString(CultureInfo.InvariantCulture)??"",normalizedDatabase];
  // Serializing the array as JSON quotes each field, so different splits of the same characters
  // yield different digests.
  string digest=JsonSerializer.Serialize(canonical);
  var current=await profiles.RequireAsync(org,store,ct);
  if(active!=current)throw new RestaurantConfigurationException("restaurant_origin_changed",409);
  NmiBridgeOrigin.RequireNode(await database.GetSystemNodeConfigurationAsync(),org,store);
  return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(digest))).ToLowerInvariant();
 }
}
