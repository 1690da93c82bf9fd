/*
 * Pairs the outcome of preparing the MODIFIER.XTRAADONS schema with a process exit code. It maps
 * that outcome to the flags, window title and status text the installer form shows after an
 * install.
 */
namespace OblaRo.ProductEdge.Setup;

internal sealed record ModifierSchemaPreparationResult(
    ModifierSchemaPreparationOutcome Outcome,
    int ExitCode)
{
    internal bool Verified => Outcome == ModifierSchemaPreparationOutcome.Verified;

    /// <summary>
    /// Unlike Verified, this is also true for EvidenceNeedsReview, where the schema exists but its
    /// evidence needs review.
    /// </summary>
    internal bool SchemaVerified => Outcome is
        ModifierSchemaPreparationOutcome.Verified or
        ModifierSchemaPreparationOutcome.EvidenceNeedsReview;

    /// <summary>
    /// Verified falls to the default title; the form reads this title only when Verified is false.
    /// </summary>
    internal string WindowTitle => Outcome switch
    {
        ModifierSchemaPreparationOutcome.DeferredUntilConfiguration =>
            "Product Edge installed - configuration required",
        ModifierSchemaPreparationOutcome.RequiresLocalServer => "Product Edge installed - server setup required",
        ModifierSchemaPreparationOutcome.EvidenceNeedsReview => "Product Edge installed - setup needs review",
        ModifierSchemaPreparationOutcome.FailedOrUnconfirmed => "Product Edge installed - database setup not confirmed",
        _ => "Product Edge is ready"
    };

    /// <summary>
    /// The default arm covers FailedOrUnconfirmed and any other outcome value.
    /// </summary>
    internal string Summary => Outcome switch
    {
        ModifierSchemaPreparationOutcome.Verified => "MODIFIER.XTRAADONS was verified in Firebird.",
        ModifierSchemaPreparationOutcome.DeferredUntilConfiguration => "Configure local PELRAVEL.DAT, then run this installer again to prepare MODIFIER.XTRAADONS.",
        ModifierSchemaPreparationOutcome.RequiresLocalServer => "Run this installer on the configured Firebird server to prepare MODIFIER.XTRAADONS.",
        ModifierSchemaPreparationOutcome.EvidenceNeedsReview => "MODIFIER.XTRAADONS was verified, but its setup evidence needs administrator review.",
        _ => "MODIFIER.XTRAADONS setup was not confirmed. The application is installed; review the setup event before retrying."
    };
}
