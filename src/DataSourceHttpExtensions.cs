/*
 * Endpoint helpers that run a data source request against a query and turn the outcome into an
 * HTTP result: a 200 JSON body with the selected page, or a 400 validation problem built from the
 * request's errors. The two run methods differ only in whether rows are projected before they are
 * returned. ProducesDataSource declares those same two response shapes as endpoint metadata.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Talrenia.AspNetCore.DataSource;

public static class DataSourceHttpExtensions
{
    /// <summary>
    /// Executes a data source request and returns the projected result or the validation problem.
    /// </summary>
    public static async Task<IResult> ToDataSourceHttpResultAsync<TEntity, TRow>(
        this IQueryable<TEntity> query,
        DataSourceRequest request,
        DataSourceFieldMap<TEntity> map,
        Expression<Func<TEntity, TRow>> projection,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        // Only DataSourceRequestException becomes a 400; any other exception, including
        // cancellation, reaches the caller unchanged.
        try
        {
            // Nothing after the await needs the original synchronization context, so the
            // continuation may run on any thread.
            DataSourceResult<TRow> result = await query
                .ToDataSourceResultAsync(request, map, projection, options, executor, cancellationToken)
                .ConfigureAwait(false);

            return new DataSourceHttpResult<TRow>(result);
        }
        catch (DataSourceRequestException exception)
        {
            // The errors are copied into an ordinal dictionary, so members that differ only in
            // case stay separate keys in the problem body.
            return TypedResults.ValidationProblem(DataSourceJson.Errors(exception));
        }
    }

    /// <summary>
    /// Executes a data source request without projection and returns the result or the validation problem.
    /// </summary>
    public static async Task<IResult> ToDataSourceHttpResultAsync<T>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            DataSourceResult<T> result = await query
                .ToDataSourceResultAsync(request, map, options, executor, cancellationToken)
                .ConfigureAwait(false);

            return new DataSourceHttpResult<T>(result);
        }
        catch (DataSourceRequestException exception)
        {
            return TypedResults.ValidationProblem(DataSourceJson.Errors(exception));
        }
    }

    /// <summary>
    /// Declares the endpoint's documented response shapes: 200 with <see cref="DataSourceResult{TRow}"/>
    /// and 400 with the validation problem.
    /// </summary>
    public static RouteHandlerBuilder ProducesDataSource<TRow>(this RouteHandlerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Declares metadata only; it does not change what the handler returns, so it must match
        // the run methods' two outcomes.
        return builder.Produces<DataSourceResult<TRow>>(StatusCodes.Status200OK)
            .ProducesValidationProblem();
    }
}
