// OblaRo.ProductEdge.Results (TransactionProblem) stands beside ASP.NET Core's Results; a bare
// Results in the entry files means ASP.NET Core's.
global using Results = Microsoft.AspNetCore.Http.Results;
