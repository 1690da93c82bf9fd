/*
 * Declares the immutable records exchanged by the NMI payment bridge: an enrollment request, a
 * grant, a configuration, an envelope wrapping grant and configuration with a format number, a
 * status view, and the key pair.
 */
namespace OblaRo.ProductEdge;

using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record NmiBridgeEnroll(string MarketStoreId,string OperationId);
public sealed record NmiBridgeGrant(string AssociationId, string AssociationRevision, string MarketStoreId, string State, DateTimeOffset ExpiresAtUtc, NmiBridgeOriginView Origin);
public sealed record NmiBridgeConfiguration(string OperationId, string NmiRevision, string MarketRevision, string CredentialState, string Gateway, string Environment, string ConfigurationHash);
public sealed record NmiBridgeEnvelope(int Format, NmiBridgeGrant Grant, NmiBridgeConfiguration Configuration);
/// <summary>
/// Every parameter after State has a default, so a view for a store that is not enrolled needs only
/// Enrolled and State; both flags default to false.
/// </summary>
public sealed record NmiBridgeView(bool Enrolled,string State,NmiBridgeGrant? Grant=null,NmiBridgeConfiguration? Configuration=null,string? ApprovalUrl=null,bool PendingConfiguration=false,bool LivePaymentsEnabled=false,string? OriginalOperationId=null,string? MarketStoreId=null);
/// <summary>
/// JsonIgnore keeps both keys out of System.Text.Json output, and the ToString override replaces
/// the record's generated text, which would otherwise print both key values.
/// </summary>
internal sealed record NmiBridgeCredentials([property:JsonIgnore]string TokenizationKey,[property:JsonIgnore]string PrivateApiKey){public override string ToString()=>"NMI credentials (redacted)";}
