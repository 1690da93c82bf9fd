/*
 * Declares promotion data records. MarketPromotion holds integer-cent amounts and string dates,
 * while MarketMixPromotion and MarketPromotionItem use decimal amounts and nullable DateTime
 * values.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record MarketPromotion(
    string Id, string Kind, int Quantity, int TotalCents,
    string? StartsAt, string? EndsAt, int MaxApplications, int MinimumCents, bool LoyaltyOnly);

internal sealed record MarketPromotionItem(int ItemId, decimal Price, int MixCode);

internal sealed record MarketMixPromotion(
    int Code, decimal Price, decimal Quantity, decimal Total,
    DateTime? Starts, DateTime? Ends, decimal Cycles, decimal Minimum, bool Loyalty);
