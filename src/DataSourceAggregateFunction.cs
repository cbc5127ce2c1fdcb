/*
 * Names the five aggregates a caller can request for a member.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Aggregate function requested for a member.
/// </summary>
public enum DataSourceAggregateFunction
{
    Count,
    Sum,
    Min,
    Max,
    Average,
}
