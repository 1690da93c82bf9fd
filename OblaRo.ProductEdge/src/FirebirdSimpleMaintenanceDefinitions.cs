/*
 * Holds the supported simple maintenances keyed by payload entity name, and resolves a requested
 * entity to its definition or rejects it.
 */
namespace OblaRo.ProductEdge;

/// <summary>Supported maintenance definitions by public payload entity.</summary>
public static class FirebirdSimpleMaintenanceDefinitions
{
    /// <summary>
    /// ToDictionary throws if two definitions share an Entity, which would fail type
    /// initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FirebirdSimpleMaintenanceDefinition> Values = new[]
    {
        new FirebirdSimpleMaintenanceDefinition("tare_weights", "TWEIGHT", "inventory.tare_weight", "tare", "TARE", null, null, 20, 999999.9999m),
        new FirebirdSimpleMaintenanceDefinition("container_deposits", "CONTDEP", "inventory.container_deposits", "price", "PRICE", "unit", "IDCODE", 30, 9999999999.99m)
    }.ToDictionary(static value => value.Entity, StringComparer.Ordinal);
    public static IReadOnlyList<FirebirdSimpleMaintenanceDefinition> All { get; } = Values.Values.ToArray();
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Tare_Weights" is rejected with
    /// InvalidOperationException.
    /// </summary>
    public static FirebirdSimpleMaintenanceDefinition Require(string entity) =>
        Values.TryGetValue(entity, out var value) ? value : throw new InvalidOperationException("This Firebird maintenance is not supported.");
}
