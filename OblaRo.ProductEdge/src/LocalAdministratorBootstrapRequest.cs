/*
 * Immutable record pairing a username with a password; generated equality compares both strings.
 */
namespace OblaRo.ProductEdge;

public sealed record LocalAdministratorBootstrapRequest(
    string Username,
    string Password
);
