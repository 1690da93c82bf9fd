/*
 * Immutable records for restaurant areas and their tables, each table linking to an area by
 * AreaId.
 */
using Microsoft.Data.Sqlite;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Core;

public sealed record RestaurantCentralArea(string Id, string Name, bool Deleted);
public sealed record RestaurantCentralTable(string Id, string AreaId, string Name, int Seats, bool Deleted);
