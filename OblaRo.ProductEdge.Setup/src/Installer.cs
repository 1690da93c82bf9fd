/*
 * Records that report installer progress as a percentage with a message, and the final
 * installation outcome.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace OblaRo.ProductEdge.Setup;

internal sealed record InstallProgress(int Percent, string Message);

internal sealed record InstallResult(
    bool FirstInstallation,
    string Version,
    ModifierSchemaPreparationResult? ModifierSchemaPreparation = null);
