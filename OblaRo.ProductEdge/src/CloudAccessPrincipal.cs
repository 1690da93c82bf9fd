/*
 * Immutable positional record holding five strings: identifier, username, first and last name, and
 * role.
 */
namespace OblaRo.ProductEdge;

using System.Text.Json.Serialization;

public sealed record CloudAccessPrincipal(
    string PrincipalId,
    string Username,
    string FirstName,
    string LastName,
    string Role
);
