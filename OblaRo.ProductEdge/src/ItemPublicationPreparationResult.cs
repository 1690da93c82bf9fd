/*
 * Carries a readiness flag and an operation identifier as an immutable record.
 */
namespace OblaRo.ProductEdge;

public sealed record ItemPublicationPreparationResult(bool Ready, string OperationId);
