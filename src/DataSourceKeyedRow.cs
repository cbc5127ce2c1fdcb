/*
 * Typed holders for a projected row with its group key, and for a group key with its row count;
 * the object properties box the values for non-generic callers.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>A projected row together with its group key.</summary>
internal sealed class DataSourceKeyedRow<TRow, TKey> : IDataSourceKeyedRow
{
    public TRow? Row { get; set; }
    public TKey? Key { get; set; }
    public object? RowObject => Row;
    public object? KeyObject => Key;
}

/// <summary>A group's key and its row count.</summary>
internal sealed class DataSourceGroupCount<TKey>
{
    public TKey? Key { get; set; }
    public int Count { get; set; }
}
