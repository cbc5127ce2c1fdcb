/*
 * Shapes grouped results for JSON output: each group carries its key, the field it belongs to,
 * counts, per-field aggregates, and either leaf rows or nested subgroups. Aggregates are filled
 * one function at a time through Set. A function left null is dropped from the output, as are Rows
 * or Subgroups when null. Explicit property names fix the JSON casing whatever the serializer's
 * naming policy is. The interface view hands out read-only projections built on each access.
 */
using System.Text.Json.Serialization;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// The aggregates of one field within a group; a function the client never asked for is left
/// out of the output.
/// </summary>
public class DataSourceGroupAggregates : IDataSourceGroupAggregates
{
    [JsonPropertyName("Sum")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Sum { get; set; }

    [JsonPropertyName("Count")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Count { get; set; }

    [JsonPropertyName("Min")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Min { get; set; }

    [JsonPropertyName("Max")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Max { get; set; }

    [JsonPropertyName("Average")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Average { get; set; }

    /// <summary>
    /// A function without a case here is ignored, and every property keeps its value.
    /// </summary>
    internal void Set(DataSourceAggregateFunction function, object? value)
    {
        switch (function)
        {
            // Storing null for a function is the same as never asking for it, because null is not
            // written.
            case DataSourceAggregateFunction.Sum: Sum = value; break;
            case DataSourceAggregateFunction.Count: Count = value; break;
            case DataSourceAggregateFunction.Min: Min = value; break;
            case DataSourceAggregateFunction.Max: Max = value; break;
            case DataSourceAggregateFunction.Average: Average = value; break;
        }
    }
}

/// <summary>
/// A group of rows, or a subgroup: <c>Key</c> and <c>Member</c> beside <c>HasSubgroups</c>,
/// <c>ItemCount</c>, <c>SubgroupCount</c> and <c>Aggregates</c>, then <c>Rows</c> on a leaf and
/// <c>Subgroups</c> in every other node. <c>Aggregates</c> is keyed by field.
/// </summary>
public class DataSourceGroup<TRow> : IDataSourceGroup<TRow>
{
    /// <summary>The group value; <c>Member</c> names the field it belongs to.</summary>
    [JsonPropertyName("Key")]
    public object? Key { get; set; }

    [JsonPropertyName("Member")]
    public string Member { get; set; } = string.Empty;

    [JsonPropertyName("HasSubgroups")]
    public bool HasSubgroups { get; set; }

    /// <summary>
    /// ItemCount and SubgroupCount have no ignore condition, so they are always written, even as
    /// zero.
    /// </summary>
    [JsonPropertyName("ItemCount")]
    public int ItemCount { get; set; }

    [JsonPropertyName("SubgroupCount")]
    public int SubgroupCount { get; set; }

    /// <summary>
    /// Keyed by field name; for example "Price" maps to that field's Sum and Max within this group.
    /// </summary>
    [JsonPropertyName("Aggregates")]
    public IDictionary<string, DataSourceGroupAggregates> Aggregates { get; set; } =
        new Dictionary<string, DataSourceGroupAggregates>();

    /// <summary>The rows of a leaf group. Null beside Subgroups.</summary>
    [JsonPropertyName("Rows")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IList<TRow>? Rows { get; set; }

    /// <summary>The next level's groups. Null on a leaf, beside Rows.</summary>
    [JsonPropertyName("Subgroups")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IList<DataSourceGroup<TRow>>? Subgroups { get; set; }

    /// <summary>
    /// Builds a new dictionary on every access, so changes made through the interface view never
    /// reach the group's own Aggregates.
    /// </summary>
    IDictionary<string, IDataSourceGroupAggregates> IDataSourceGroup<TRow>.Aggregates =>
        Aggregates.ToDictionary(a => a.Key, a => (IDataSourceGroupAggregates)a.Value, StringComparer.Ordinal);

    /// <summary>
    /// A null Rows stays null through the interface instead of becoming an empty list.
    /// </summary>
    IReadOnlyList<TRow>? IDataSourceGroup<TRow>.Rows => Rows is null ? null : ReadOnlyLists.Of(Rows);

    IReadOnlyList<IDataSourceGroup<TRow>>? IDataSourceGroup<TRow>.Subgroups =>
        Subgroups is null ? null : ReadOnlyLists.Of(Subgroups);
}
