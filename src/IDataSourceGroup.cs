/*
 * Describes one node of a grouped result: the member and key it groups on, its rows, its nested
 * subgroups and their count, and aggregate values keyed by string.
 */
using System.Collections.Generic;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Group node of a grouped result.
/// </summary>
public interface IDataSourceGroup<TRow>
{
    string Member { get; }
    object? Key { get; }
    bool HasSubgroups { get; }
    int ItemCount { get; }
    int SubgroupCount { get; }
    IDictionary<string, IDataSourceGroupAggregates> Aggregates { get; }
    IReadOnlyList<TRow> Rows { get; }
    IReadOnlyList<IDataSourceGroup<TRow>> Subgroups { get; }
}
