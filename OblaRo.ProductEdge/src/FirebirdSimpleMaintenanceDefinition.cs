namespace OblaRo.ProductEdge;

/// <summary>Immutable definition of a simple Firebird maintenance (uppercase Firebird table and columns).</summary>
/// <param name="Entity">Payload entity name.</param>
/// <param name="Table">Uppercase Firebird table.</param>
/// <param name="Permission">Required permission.</param>
/// <param name="ValuePayloadField">Payload value property.</param>
/// <param name="ValueColumn">Firebird column receiving the value.</param>
/// <param name="UnitPayloadField">Optional payload unit property.</param>
/// <param name="UnitColumn">Optional Firebird unit column.</param>
/// <param name="MaximumDescriptionLength">Maximum description length.</param>
/// <param name="MaximumValue">Maximum accepted monetary/weight value.</param>
public sealed record FirebirdSimpleMaintenanceDefinition(string Entity, string Table, string Permission, string ValuePayloadField, string ValueColumn, string? UnitPayloadField, string? UnitColumn, int MaximumDescriptionLength, decimal MaximumValue)
{
    /// <summary>Operator-visible maintenance label.</summary>
    public string Label => Entity == "tare_weights" ? "tare weight" : "container deposit";
}
