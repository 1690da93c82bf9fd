using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("OblaRo.ProductEdge.Server")]
[assembly: InternalsVisibleTo("OblaRo.ProductEdge.Tests")]

namespace OblaRo.ProductEdge;

/// <summary>
/// The product's name as /health reports it, and the name its Windows service is installed under.
/// </summary>
public static class ProductInformation
{
    public const string Name = "OblaRo.ProductEdge";

    public const string WindowsServiceName = "OblaRoProductEdge";
}
