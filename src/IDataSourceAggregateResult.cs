/*
 * Describes one computed aggregate for a member: its raw value, a formatted form, an optional
 * caption and an item count.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Aggregate result for a member.
/// </summary>
public interface IDataSourceAggregateResult
{
    string Member { get; }
    string AggregateMethodName { get; }
    string FunctionName { get; }
    object? Value { get; }
    int ItemCount { get; }
    object? FormattedValue { get; }
    string? Caption { get; }
}
