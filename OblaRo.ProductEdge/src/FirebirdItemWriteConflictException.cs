/*
 * Exception type derived from InvalidOperationException; sealed, so no further subclasses.
 */
using System;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge
{
    public sealed class FirebirdItemWriteConflictException : InvalidOperationException
    {
        /// <summary>
        /// Keeps only the message; no inner exception is attached.
        /// </summary>
        public FirebirdItemWriteConflictException(string message) : base(message)
        {
        }
    }
}
