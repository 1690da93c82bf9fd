// OblaRo.ProductEdge.Results stands beside ASP.NET Core's Results; a bare Results in the entry files
// means ASP.NET Core's. Program.ManagementMain.cs calls WindowsServiceHelpers without its using.
global using Results = Microsoft.AspNetCore.Http.Results;
global using Microsoft.Extensions.Hosting.WindowsServices;

// Program.StockDocumentEndpoint.cs imports this namespace; it holds no type of its own.
namespace OblaRo.Core.Models { }
