/*
 * Defines GalaxyMarketSetup, a record holding a token, an enabled flag defaulting to true, and a
 * price level defaulting to 1.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record GalaxyMarketSetup(string Token, bool Enabled = true, int PriceLevel = 1);
