/*
 * Immutable record of Firebird version, database, procedure and output columns; equality compares
 * OutputColumns by reference.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

public sealed record LocalFirebirdSalesValidation(
    string FirebirdVersion,
    string Database,
    string Procedure,
    IReadOnlyList<string> OutputColumns
);
