/*
 * Defines the JSON shape returned to the grid: rows, optional groups, a total, aggregate results
 * and errors. Each sits under a fixed property name that a serializer naming policy does not
 * change. Groups is omitted when null, and Errors is typed object, so System.Text.Json writes
 * whatever runtime value it holds.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>The serialized outcome of a data-source read.</summary>
/// <typeparam name="T">The row type.</typeparam>
public class DataSourceResult<T> : IDataSourceResult<T>
{
    /// <summary>Gets or sets the rows.</summary>
    [JsonPropertyName("Data")]
    public IList<T> Data { get; set; } = new List<T>();

    /// <summary>Gets or sets the group rows.</summary>
    [JsonPropertyName("Groups")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IList<DataSourceGroup<T>>? Groups { get; set; }

    /// <summary>Gets or sets the total row count.</summary>
    [JsonPropertyName("Total")]
    public int Total { get; set; }

    /// <summary>Gets or sets the aggregate results.</summary>
    [JsonPropertyName("AggregateResults")]
    public IList<DataSourceAggregateResult> AggregateResults { get; set; } = new List<DataSourceAggregateResult>();

    /// <summary>Gets or sets the model errors.</summary>
    [JsonPropertyName("Errors")]
    public object? Errors { get; set; }

    /// <summary>
    /// The interface members expose the same settable lists through ReadOnlyLists.Of; the null
    /// checks cover lists set to null through the setters.
    /// </summary>
    IReadOnlyList<T> IDataSourceResult<T>.Data => ReadOnlyLists.Of(Data);

    IReadOnlyList<IDataSourceGroup<T>>? IDataSourceResult<T>.Groups => Groups is null ? null : ReadOnlyLists.Of(Groups);

    IReadOnlyList<IDataSourceAggregateResult>? IDataSourceResult<T>.AggregateResults => AggregateResults is null ? null : ReadOnlyLists.Of(AggregateResults);
}
