/*
 * Lets queries be counted, listed and aggregated without tying the library to one data store;
 * every terminal is asynchronous and takes a cancellation token.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Executes query terminals against the concrete data source.
/// <see cref="ScalarAsync{TSource, TResult}"/> receives the composed aggregate
/// expression to apply to the query.
/// </summary>
public interface IDataSourceQueryExecutor
{
    Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken);
    Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken);
    /// <summary>
    /// The aggregate receives the whole query rather than a single row, so one call yields one
    /// value.
    /// </summary>
    Task<TResult?> ScalarAsync<TSource, TResult>(
        IQueryable<TSource> query,
        Expression<Func<IQueryable<TSource>, TResult>> aggregate,
        CancellationToken cancellationToken);
}
