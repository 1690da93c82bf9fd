/*
 * Immutable record of Firebird version, database, table and a read-only column list; equality
 * compares Columns by reference.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

public sealed record LocalFirebirdLogServerValidation(
    string FirebirdVersion,
    string Database,
    string Table,
    IReadOnlyList<string> Columns
);
