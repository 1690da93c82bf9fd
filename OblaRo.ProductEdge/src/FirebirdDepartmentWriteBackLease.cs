/*
 * Pairs a FirebirdDepartmentWriteBackItem with a stored string; as a record, instances compare by
 * value.
 */
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge
{
    internal sealed record FirebirdDepartmentWriteBackLease(
        FirebirdDepartmentWriteBackItem Item,
        string StoredValue);
}
