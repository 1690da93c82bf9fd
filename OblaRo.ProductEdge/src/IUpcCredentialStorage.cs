/*
 * Async read and save of an encrypted credential string per org and store; a read may yield null.
 */
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public interface IUpcCredentialStorage
{
    Task<string?> ReadAsync(string org, string store, CancellationToken ct);
    Task SaveAsync(string org, string store, string encrypted, CancellationToken ct);
}
