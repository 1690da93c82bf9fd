using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>CAS scale connection test request.</summary>
public sealed record CasConnectionTestRequest(string Ip, int TcpPort);
