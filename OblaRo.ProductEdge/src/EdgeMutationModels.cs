/*
 * Immutable records carry local sign-in requests, each scoped to a store: creating an
 * administrator login, resetting an employee's password, or setting a new one by username.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

public sealed record LocalAdministratorCredentialWrite(
    string PrincipalId,
    string OrganizationId,
    string StoreId,
    string Username,
    string Password,
    string FirstName,
    string LastName,
    string Role);

public sealed record LocalPasswordResetRequest(
    string StoreId,
    string EmployeeId);

public sealed record LocalPasswordSetupRequest(
    string StoreId,
    string Username,
    string NewPassword);
