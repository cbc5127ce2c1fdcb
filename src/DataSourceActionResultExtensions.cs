/*
 * Two extension overloads run a data-source request against a query and wrap the outcome in an MVC
 * action result. One projects each entity to a separate row type. The other uses the entity type
 * itself as the row. Both await the same result-building call and hand a success to a 200 result
 * that writes JSON. A DataSourceRequestException becomes a 400 validation-problem result built
 * from the exception's keyed messages. Only that exception is caught, so cancellation and query
 * failures reach the host's own error handling.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>Helpers that turn a data-source query into an MVC <see cref="IActionResult"/>.</summary>
public static class DataSourceActionResultExtensions
{
    /// <summary>
    /// Applies the incoming <paramref name="request"/> to an <see cref="IQueryable{T}"/>, executes it, and
    /// returns a <c>200 OK</c> response holding the result.
    /// </summary>
    /// <param name="query">The queryable to page, with a mapped row shape <c>TRow</c>.</param>
    /// <param name="request">The parsed or bound data-source request.</param>
    /// <param name="map">The allow-list of sortable, filterable and groupable members.</param>
    /// <param name="projection">Projects each entity to its row type <c>TRow</c>.</param>
    /// <param name="options">Optional safety limits.</param>
    /// <param name="executor">Optional execution strategy.</param>
    /// <param name="cancellationToken">Cancels the query.</param>
    /// <returns>A <c>200 OK</c> action result holding the <see cref="DataSourceResult{TRow}"/>; when the request is invalid,
    /// a <c>400 Bad Request</c> carrying a problem-details body. Any other exception propagates.</returns>
    public static async Task<IActionResult> ToDataSourceActionResultAsync<TEntity, TRow>(
        this IQueryable<TEntity> query,
        DataSourceRequest request,
        DataSourceFieldMap<TEntity> map,
        Expression<Func<TEntity, TRow>> projection,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        // An invalid request surfaces while the query is built and run, so it is caught here
        // before anything is written to the response.
        try
        {
            // The continuation only wraps the result, so it needs no captured synchronization
            // context.
            var result = await query.ToDataSourceResultAsync(request, map, projection, options, executor, cancellationToken)
                .ConfigureAwait(false);
            // Nothing is serialized yet; the body is written when MVC executes the returned
            // result.
            return new DataSourceActionResult<TRow>(result);
        }
        catch (DataSourceRequestException exception)
        {
            // The exception's errors become the problem body's keyed messages; the 400 status and
            // content type come from DataSourceProblemActionResult.
            return new DataSourceProblemActionResult(DataSourceJson.Errors(exception));
        }
    }

    /// <summary>
    /// Applies the incoming <paramref name="request"/> to an <see cref="IQueryable{T}"/>, executes it, and returns
    /// a <c>200 OK</c> response holding the result.
    /// </summary>
    /// <param name="query">The queryable to page, with its own member shape <c>T</c>.</param>
    /// <param name="request">The parsed or bound data-source request.</param>
    /// <param name="map">The allow-list of sortable, filterable and groupable members.</param>
    /// <param name="options">Optional safety limits.</param>
    /// <param name="executor">Optional execution strategy.</param>
    /// <param name="cancellationToken">Cancels the query.</param>
    /// <returns>
    /// A <c>200 OK</c> action result holding a <see cref="DataSourceResult{TRow}"/> of row shape <c>T</c>; or a
    /// <c>400 Bad Request</c> result carrying a problem-details body when the request is invalid.
    /// </returns>
    public static async Task<IActionResult> ToDataSourceActionResultAsync<T>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same flow as the projecting overload, with T serving as both the entity and the row
            // shape.
            var result = await query.ToDataSourceResultAsync(request, map, options, executor, cancellationToken)
                .ConfigureAwait(false);
            return new DataSourceActionResult<T>(result);
        }
        catch (DataSourceRequestException exception)
        {
            return new DataSourceProblemActionResult(DataSourceJson.Errors(exception));
        }
    }
}
