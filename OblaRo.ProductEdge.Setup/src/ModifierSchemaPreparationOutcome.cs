namespace OblaRo.ProductEdge.Setup;

internal enum ModifierSchemaPreparationOutcome
{
    Verified,
    DeferredUntilConfiguration,
    RequiresLocalServer,
    EvidenceNeedsReview,
    FailedOrUnconfirmed
}
