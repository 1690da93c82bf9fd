/*
 * Exception with only a message; catch blocks for InvalidOperationException also catch it.
 */
namespace OblaRo.ProductEdge;

public sealed class FirebirdDepartmentDiscountWriteConflictException : InvalidOperationException
{
    public FirebirdDepartmentDiscountWriteConflictException(string message)
        : base(message)
    {
    }
}
