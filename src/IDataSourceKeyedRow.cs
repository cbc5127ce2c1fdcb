/*
 * Pairs an untyped row with its grouping key, which may be null.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Projected row carrying its grouping key.
/// </summary>
internal interface IDataSourceKeyedRow
{
    object RowObject { get; }
    object? KeyObject { get; }
}
