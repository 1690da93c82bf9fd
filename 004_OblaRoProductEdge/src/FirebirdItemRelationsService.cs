namespace OblaRo.ProductEdge;

/// <summary>Item relations (promotions, vendors, auxiliary barcodes, modifiers) of ITEMS.</summary>
public sealed class FirebirdItemRelationsService
{
    /// <summary>
    /// The ITEMS_AUX row changes that turn previous into current, matched by trimmed barcode
    /// ignoring case: DELETE for a barcode that is gone, then INSERT for a new one and UPDATE for
    /// one whose unit price changed.
    /// </summary>
    public static IReadOnlyList<(string Operation, FirebirdItemAuxCode Value)> AuxCodeChanges(
        IReadOnlyList<FirebirdItemAuxCode> previous,
        IReadOnlyList<FirebirdItemAuxCode> current)
    {
        var before = previous.GroupBy(code => code.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var after = current.GroupBy(code => code.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var changes = new List<(string, FirebirdItemAuxCode)>();
        changes.AddRange(before.Where(pair => !after.ContainsKey(pair.Key)).Select(pair => ("DELETE", pair.Value)));
        foreach (var (barcode, value) in after)
        {
            if (!before.TryGetValue(barcode, out var old))
                changes.Add(("INSERT", value));
            else if (old.UnitPrice != value.UnitPrice)
                changes.Add(("UPDATE", value));
        }
        return changes;
    }
}
