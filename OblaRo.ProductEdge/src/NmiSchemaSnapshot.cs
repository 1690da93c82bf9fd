/*
 * Groups column snapshots, missing names and a setup row count into one record value.
 */
namespace OblaRo.ProductEdge;

internal sealed record NmiSchemaSnapshot(NmiColumnSnapshot[] Columns, string[] Missing, int SetupRows);
