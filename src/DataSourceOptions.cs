/*
 * Per-request limits and behaviour switches read while parsing and running a request. An instance
 * is plain mutable settings with the defaults shown here, and one instance may be shared across
 * requests.
 */
namespace Talrenia.AspNetCore.DataSource;

public class DataSourceOptions
{
    /// <summary>
    /// Caps the page size a client can request; larger requested takes are clamped.
    /// </summary>
    public int MaxPageSize { get; set; } = 1000;

    /// <summary>
    /// Page size applied when the request does not specify one; 0 applies none.
    /// </summary>
    public int DefaultPageSize { get; set; }

    /// <summary>
    /// Maximum logic filter nesting depth; deeper requests are rejected.
    /// </summary>
    public int MaxFilterDepth { get; set; } = 16;

    /// <summary>
    /// Maximum number of condition leaves in a filter.
    /// </summary>
    public int MaxConditions { get; set; } = 100;

    /// <summary>
    /// Maximum accepted length of a single filter value.
    /// </summary>
    public int MaxFilterValueLength { get; set; } = 4000;

    /// <summary>
    /// Compares strings case-insensitively by lowercasing both sides. Disable for providers
    /// that are already configured case-insensitive.
    /// </summary>
    public bool LowerCaseStrings { get; set; } = true;

    /// <summary>
    /// Behaviour when a sort names a field that is not Sortable in the map.
    /// </summary>
    public DataSourceUnknownSortBehavior UnknownSort { get; set; }

    public int MaxGroupDepth { get; set; } = 3;

    public int MaxAggregates { get; set; } = 20;

    /// <summary>
    /// Optional executor used when none is passed; otherwise the default executor runs the queries.
    /// </summary>
    public IDataSourceQueryExecutor? Executor { get; set; }
}
