/*
 * Immutable records carry NMI gateway setup data as a write request, a read view, a validation
 * result, an internal bridge source and a stored row.
 */
namespace OblaRo.ProductEdge;

public sealed record NmiSetupWrite(
    string Gateway,
    string? TokenizationKey,
    string? PrivateApiKey,
    string? ExpectedRevision,
    string OperationId);

public sealed record NmiSetupView(
    bool SchemaReady,
    string Environment,
    string Gateway,
    bool TokenizationKeyConfigured,
    bool PrivateApiKeyConfigured,
    string CredentialState,
    string Revision,
    bool LogServerPending,
    bool PaymentsEnabled = false);

/// <summary>
/// PaymentsEnabled and TokenizationKeyVerified default to false when a caller omits them.
/// </summary>
public sealed record NmiSetupValidation(
    bool GatewayVerified,
    string Code,
    bool PaymentsEnabled = false,
    bool TokenizationKeyVerified = false);

internal sealed record NmiBridgeSource(
    int SetupId,
    string Revision,
    string Environment,
    string Gateway,
    string CredentialState);

/// <summary>
/// JsonIgnore drops both cipher properties from System.Text.Json output, while Revision and
/// LoggedRevision still serialize.
/// </summary>
public sealed record NmiStored(
    int Id,
    string Environment,
    string Gateway,
    [property: System.Text.Json.Serialization.JsonIgnore] string PublicCipher,
    [property: System.Text.Json.Serialization.JsonIgnore] string PrivateCipher,
    string Revision,
    string LoggedRevision);
