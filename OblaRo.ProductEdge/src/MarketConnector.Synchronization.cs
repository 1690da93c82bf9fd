/*
 * Declares records for a sequenced batch of market products and departments, and a priced special.
 */
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed record MarketBatch(
    string BatchId,
    long Sequence,
    MarketProduct[] Products,
    MarketDepartment[] Departments);

internal sealed record MarketSimpleSpecial(int Price, string Start, string End);
