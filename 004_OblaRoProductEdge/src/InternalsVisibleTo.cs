// The store host (hosts/OblaRo.ProductEdge.Store) builds its own pieces on the shared Firebird helpers.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.Store")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.Store.Tests")]
