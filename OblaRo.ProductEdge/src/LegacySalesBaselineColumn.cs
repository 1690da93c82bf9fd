/*
 * Immutable record that holds one column's name, data type and value as strings.
 */
namespace OblaRo.ProductEdge;

public sealed record LegacySalesBaselineColumn(
    string Name,
    string DataType,
    string Value);
