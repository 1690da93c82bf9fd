/*
 * Carries one scale's id, description, IP address, status and message.
 */
namespace OblaRo.ProductEdge;

public sealed record CasScaleResult(int? Id, string Description, string Ip, string Status, string Message);
