/*
 * Holds the outcome of parsing one request against a field map: validation errors, the filter tree
 * and its composed predicate, sorts, groups, aggregates and the page window. Parsing code fills it
 * through the internal setters and mutable lists, while callers see read-only views of the same
 * lists. The Apply methods refuse it while any error is present. It also caches a second,
 * simplified predicate for in-memory queries, built from the filter tree on first use.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

public class DataSourceParseResult<T>
{
    /// <summary>
    /// Ordinal keys, so error members that differ only in case stay separate.
    /// </summary>
    private readonly Dictionary<string, string[]> _errors = new(StringComparer.Ordinal);

    private readonly List<DataSourceSortDescriptor> _sorts = [];

    private readonly List<string> _ignoredSortFields = [];

    private readonly List<DataSourceGroupDescriptor> _groups = [];

    private readonly List<DataSourceAggregateDescriptor> _aggregates = [];

    // Simplified predicate for LINQ-to-Objects, built on first use.
    private Expression<Func<T, bool>>? _inMemoryPredicate;

    internal DataSourceParseResult(DataSourceFieldMap<T> map, DataSourceOptions options)
    {
        Map = map;
        Options = options;
    }

    public DataSourceFieldMap<T> Map { get; }

    public DataSourceOptions Options { get; }

    /// <summary>
    /// True only when no error was recorded; ignored sort fields do not count as errors.
    /// </summary>
    public bool IsValid => _errors.Count == 0;

    public IReadOnlyDictionary<string, string[]> Errors => _errors;

    public DataSourceFilterNode? Filter { get; internal set; }

    /// <summary>
    /// Composed filter lambda for query providers.
    /// </summary>
    public Expression<Func<T, bool>>? Predicate { get; internal set; }

    public IReadOnlyList<DataSourceSortDescriptor> Sorts => _sorts;

    public IReadOnlyList<string> IgnoredSortFields => _ignoredSortFields;

    public IReadOnlyList<DataSourceGroupDescriptor> Groups => _groups;

    public IReadOnlyList<DataSourceAggregateDescriptor> Aggregates => _aggregates;

    /// <summary>
    /// True when the request grouped rows AND opted into group paging.
    /// </summary>
    public bool PagesGroups => GroupPaging && _groups.Count > 0;

    /// <summary>
    /// The number of rows to skip; ApplyDataSourcePage adds no Skip when this is 0.
    /// </summary>
    public int Skip { get; internal set; }

    /// <summary>
    /// Null leaves the page unbounded, so ApplyDataSourcePage then adds no Take.
    /// </summary>
    public int? Take { get; internal set; }

    /// <summary>
    /// The client's groupPaging flag; effective only when grouping is present.
    /// </summary>
    internal bool GroupPaging { get; set; }

    /// <summary>
    /// The client's includeSubGroupCount flag: groups that have subgroups carry their count.
    /// </summary>
    internal bool IncludeSubGroupCount { get; set; }

    /// <summary>
    /// The internal list views expose the same backing lists as the read-only properties, so the
    /// parser's changes show through them.
    /// </summary>
    internal List<DataSourceSortDescriptor> SortList => _sorts;

    internal List<DataSourceGroupDescriptor> GroupList => _groups;

    internal List<DataSourceAggregateDescriptor> AggregateList => _aggregates;

    internal void AddError(string key, string message)
    {
        // The first error per member wins, matching validation-problem conventions.
        if (!_errors.ContainsKey(key))
        {
            _errors[key] = [message];
        }
    }

    /// <summary>
    /// Duplicates are removed case-insensitively: "Name" followed by "name" is recorded once, with
    /// the first spelling kept.
    /// </summary>
    internal void AddIgnoredSortField(string field)
    {
        if (!_ignoredSortFields.Contains(field, StringComparer.OrdinalIgnoreCase))
        {
            _ignoredSortFields.Add(field);
        }
    }

    /// <summary>
    /// The predicate that suits the query's provider: for LINQ-to-Objects a simplified lambda,
    /// built once and cached; for other providers the composed predicate.
    /// </summary>
    internal Expression<Func<T, bool>>? PredicateFor(bool linqToObjects)
    {
        // Providers other than the in-memory one, and requests without a filter, get the composed
        // predicate unchanged.
        if (!linqToObjects || Filter is null || Predicate is null)
        {
            return Predicate;
        }

        if (_inMemoryPredicate is null)
        {
            // The true argument asks for the in-memory form; the build's message output is
            // discarded here.
            DataSourceFilterBuilder.TryBuild(Filter, Map, Options, true, out Expression<Func<T, bool>>? simplified, out string? _);
            _inMemoryPredicate = simplified;
        }

        return _inMemoryPredicate;
    }
}
