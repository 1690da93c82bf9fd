// The store host (hosts/OblaRo.ProductEdge.Store) builds its own pieces on the shared Firebird helpers.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.Store")]
// So does the local console host (hosts/OblaRo.ProductEdge.LocalConsole): the player's direct-LAN check, the dashboard widgets.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.LocalConsole")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.Store.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.Management")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OblaRo.ProductEdge.Tools.Tests")]
