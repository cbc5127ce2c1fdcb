/*
 * Sums aggregate partials into one overall total per spec and, for each grouping depth, into
 * per-path totals. Add sends each partial to the overall total and to every key-path prefix up to
 * levelCount. Find then reads one group's values by its exact path, and FlatResults reads the
 * overall totals. Each accumulator array holds one slot per spec, in spec order.
 */
using System.Linq;
namespace Talrenia.AspNetCore.DataSource;
/// <summary>
/// Aggregate values keyed by a full observed group key path from the grouped query layer.
/// </summary>
internal sealed class DataSourceGroupAggregateLookup(List<DataSourceAggregateSpec> specs, int levelCount)
{
    private readonly DataSourceAggregation.Accumulator[] _flat = [.. specs.Select(s => new DataSourceAggregation.Accumulator(s))];
    private readonly Dictionary<DataSourceAggregation.KeyPath, DataSourceAggregation.Accumulator[]>[] _levels =
        [.. Enumerable.Range(0, levelCount).Select(_ => new Dictionary<DataSourceAggregation.KeyPath, DataSourceAggregation.Accumulator[]>())];

    /// <summary>
    /// Adds one precomputed group partial to the flat total and every exact key-path level.
    /// </summary>
    public void Add(int specIndex, IDataSourceAggregatePartial partial)
    {
        _flat[specIndex].Add(partial);
        var parts = DataSourceAggregation.KeyParts(partial.KeyObject);
        // With levelCount 2, a partial is counted once under its one-part path and once under its
        // two-part path, so parent groups also collect their children's values.
        for (var length = 1; length <= _levels.Length; length++)
        {
            var path = new DataSourceAggregation.KeyPath(parts, length);
            if (!_levels[length - 1].TryGetValue(path, out var item))
                _levels[length - 1][path] = item = [.. specs.Select(s => new DataSourceAggregation.Accumulator(s))];
            item[specIndex].Add(partial);
        }
    }

    /// <summary>
    /// Finds predefined aggregate values for one exact key path.
    /// </summary>
    public DataSourceAggregation.Accumulator[]? Find(object?[] path) =>
        path.Length is >= 1 and var l && l <= _levels.Length && _levels[l - 1].TryGetValue(new(path, l), out var item) ? item : null;

    /// <summary>
    /// Gets the flat total aggregate values.
    /// </summary>
    public IEnumerable<DataSourceAggregateResult> FlatResults() =>
        specs.Select((spec, i) => DataSourceQueryRunner.Result(spec, _flat[i].Result()));
}
