/*
 * Records bundle an employee save's organization, mutation and credential, then return its outbox
 * operation together with the employee as raw JSON.
 */
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed record ProductEdgeEmployeeWrite(
    string OrganizationId,
    EdgeMutation Mutation,
    LocalCredentialWrite Credential,
    string? StoreName = null,
    string? StoreCode = null);

public sealed record ProductEdgeEmployeeSaveResult(
    OutboxItem Operation,
    JsonElement Employee);
