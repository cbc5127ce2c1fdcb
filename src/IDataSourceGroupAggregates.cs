/*
 * Holds one untyped, nullable value per aggregate function for a group.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Aggregate values shown for a group.
/// </summary>
public interface IDataSourceGroupAggregates
{
    object? Sum { get; }
    object? Count { get; }
    object? Min { get; }
    object? Max { get; }
    object? Average { get; }
}
