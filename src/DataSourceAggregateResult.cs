using System.Text.Json.Serialization;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// One computed aggregate, shaped to the Kendo UI data source's
/// <c>aggregateResult</c> (<c>Value</c>, <c>ItemCount</c>, <c>FormattedValue</c>, <c>Caption</c>).
/// </summary>
public class DataSourceAggregateResult : IDataSourceAggregateResult
{
    /// <summary>The computed value.</summary>
    [JsonPropertyName("Value")]
    public object? Value { get; set; }

    /// <summary>The number of items the aggregate covers.</summary>
    [JsonPropertyName("ItemCount")]
    public int ItemCount { get; set; }

    /// <summary>The value rendered for display.</summary>
    [JsonPropertyName("FormattedValue")]
    public object? FormattedValue { get; set; }

    /// <summary>What the UI prints, for example <c>Min: 1</c> or <c>Count: 2</c>.</summary>
    [JsonPropertyName("Caption")]
    public string? Caption { get; set; }

    /// <summary>The field's name in the query's <see cref="DataSourceFieldMap{T}"/>.</summary>
    [JsonPropertyName("Member")]
    public string Member { get; set; } = string.Empty;

    /// <summary>The method's name, capitalized, for example <c>Sum</c> or <c>Count</c>.</summary>
    [JsonPropertyName("AggregateMethodName")]
    public string AggregateMethodName { get; set; } = string.Empty;

    /// <summary>The aggregate's function name.</summary>
    [JsonPropertyName("FunctionName")]
    public string FunctionName { get; set; } = string.Empty;
}
