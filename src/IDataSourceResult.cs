/*
 * Shapes one response to a grid request: rows or groups, a total, aggregate results and any
 * errors.
 */
using System.Collections.Generic;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Output contract of a data source request.
/// </summary>
public interface IDataSourceResult<T>
{
    IReadOnlyList<T> Data { get; }
    IReadOnlyList<IDataSourceGroup<T>> Groups { get; }
    int Total { get; }
    IReadOnlyList<IDataSourceAggregateResult> AggregateResults { get; }
    object? Errors { get; }
}
