/*
 * Marks a Mix & Match write conflict as its own type of InvalidOperationException.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed class FirebirdMixMatchWriteConflictException :
    InvalidOperationException
{
    public FirebirdMixMatchWriteConflictException(string message)
        : base(message)
    {
    }
}
