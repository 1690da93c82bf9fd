/*
 * Immutable records carry a modifier class's detail rows with a checksum, plus write and delete
 * requests that each carry an expected checksum.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

public sealed record FirebirdModifierDetails(
    int ClassId,
    string ClassName,
    string Checksum,
    IReadOnlyList<FirebirdModifierDetail> Rows);

public sealed record FirebirdModifierDetailsWrite(
    string ExpectedChecksum,
    IReadOnlyList<FirebirdModifierDetail> Rows);

public sealed record FirebirdModifierDelete(string ExpectedChecksum);
