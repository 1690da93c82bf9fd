/*
 * Immutable record bundling a workstation name, a file path and a FirebirdConnectionProfileWrite
 * value.
 */
namespace OblaRo.ProductEdge;

public sealed record LocalServerSetupCompleteRequest(
    string WorkstationName,
    string PelravelDatPath,
    FirebirdConnectionProfileWrite Firebird
);
