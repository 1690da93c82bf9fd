using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public static class Results
{
    /// <summary>
    /// Answers with the work's value once it is done, or with a problem reply when the store's
    /// transaction was refused (409), the request was wrong (its own status) or a database was
    /// unreachable (503).
    /// </summary>
    public static IResult TransactionProblem<T>(HttpRequest request, Task<T> work, JsonSerializerOptions options) => new TransactionResult<T>(request, work, options);

    private sealed class TransactionResult<T>(HttpRequest request, Task<T> work, JsonSerializerOptions options) : IResult
    {
        public async Task ExecuteAsync(HttpContext httpContext)
        {
            IResult result;
            try
            {
                result = Microsoft.AspNetCore.Http.Results.Json(await work, options);
            }
            catch (FirebirdAdministrationException exception)
            {
                result = Microsoft.AspNetCore.Http.Results.Problem(exception.Message, request.Path, exception.StatusCode, exception.ResponseTitle);
            }
            catch (InvalidOperationException exception)
            {
                result = Microsoft.AspNetCore.Http.Results.Problem(exception.Message, request.Path, StatusCodes.Status409Conflict, "The store transaction was refused");
            }
            catch (Exception exception) when (exception is FbException or SqliteException)
            {
                result = Microsoft.AspNetCore.Http.Results.Problem(exception.Message, request.Path, StatusCodes.Status503ServiceUnavailable, "The store database is unavailable");
            }
            await result.ExecuteAsync(httpContext);
        }
    }
}
