/*
 * Exposes, untyped, one grouping key's partial aggregate value together with its count.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Partial aggregate value computed for a grouping key.
/// </summary>
internal interface IDataSourceAggregatePartial
{
    object KeyObject { get; }
    object ValueObject { get; }
    int Count { get; }
}
