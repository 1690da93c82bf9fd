/*
 * Immutable record combining a completion flag, node configuration, file path with checksum,
 * string tags, and three Firebird validation records.
 */
namespace OblaRo.ProductEdge;

using System.Collections.Generic;

/// <summary>
/// Generated equality compares Tags by dictionary reference, not by its entries.
/// </summary>
public sealed record LocalServerSetupResult(
    bool SetupCompleted,
    SystemNodeConfiguration Node,
    string PelravelDatPath,
    string PelravelDatChecksum,
    IReadOnlyDictionary<string, string> Tags,
    LocalFirebirdServerValidation Firebird,
    LocalFirebirdSalesValidation SalesFirebird,
    LocalFirebirdLogServerValidation LogServerFirebird
);
