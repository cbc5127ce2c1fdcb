using System.Text.Json.Serialization;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Represents the Kendo-compatible subset of the DataSource request.
/// </summary>
public class DataSourceRequest
{
    /// <summary>
    /// Gets or sets the JSON encoded sort expression.
    /// </summary>
    [JsonPropertyName("sort")]
    public string? Sort { get; set; }

    /// <summary>
    /// Gets or sets the JSON encoded group expression.
    /// </summary>
    [JsonPropertyName("group")]
    public string? Group { get; set; }

    /// <summary>
    /// Gets or sets the page number.
    /// </summary>
    [JsonPropertyName("page")]
    public int? Page { get; set; }

    /// <summary>
    /// Gets or sets the page size.
    /// </summary>
    [JsonPropertyName("pageSize")]
    public int? PageSize { get; set; }

    /// <summary>
    /// Gets or sets the JSON encoded filter expression.
    /// </summary>
    [JsonPropertyName("filter")]
    public string? Filter { get; set; }

    /// <summary>
    /// Gets or sets the response mode.
    /// </summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    /// <summary>
    /// Gets or sets the JSON encoded aggregate expression.
    /// </summary>
    [JsonPropertyName("aggregate")]
    public string? Aggregate { get; set; }

    /// <summary>
    /// Gets or sets whether root grouping participates in paging.
    /// </summary>
    [JsonPropertyName("groupPaging")]
    public bool? GroupPaging { get; set; }

    /// <summary>
    /// Gets or sets an explicit skip override.
    /// </summary>
    [JsonPropertyName("skip")]
    public int? Skip { get; set; }

    /// <summary>
    /// Gets or sets an explicit take override.
    /// </summary>
    [JsonPropertyName("take")]
    public int? Take { get; set; }

    /// <summary>
    /// Gets or sets whether nested groups include subgroup counts.
    /// </summary>
    [JsonPropertyName("includeSubGroupCount")]
    public bool? IncludeSubGroupCount { get; set; }
}
