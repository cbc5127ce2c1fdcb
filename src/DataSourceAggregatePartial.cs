/*
 * Carries one group's key, aggregate value and accompanying count; KeyObject and ValueObject box
 * them so the accumulator can read partials without their generic types.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// One group's partial aggregate: the group key, the aggregate's value and the count that goes with it.
/// </summary>
internal sealed class DataSourceAggregatePartial<TKey, TValue> : IDataSourceAggregatePartial
{
    public TKey? Key { get; set; }
    public TValue? Value { get; set; }
    public int Count { get; set; }
    public object? KeyObject => Key;
    public object? ValueObject => Value;
}
