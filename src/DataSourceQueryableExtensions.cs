/*
 * Entry points that take a queryable from request to result. Each request overload parses with
 * DataSourceRequestParser and passes the parse result to an overload that resolves an executor,
 * runs DataSourceQueryRunner and turns the returned page into a DataSourceResult. Rows come back
 * as entities, through an expression projection, or through a page mapper that sees only the
 * selected rows. The Apply methods expose the filter, sort and page steps separately for callers
 * who compose their own query; each throws DataSourceRequestException while the parse result holds
 * errors. The synchronous overloads block on the same runner with a synchronous executor.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

public static class DataSourceQueryableExtensions
{
    /// <summary>
    /// Parses the request against the map and executes it against the queryable.
    /// </summary>
    public static Task<DataSourceResult<T>> ToDataSourceResultAsync<T>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        // Parsing and running are split, so the parse-result overloads can also be called with a
        // result the caller parsed and inspected.
        DataSourceParseResult<T> parsed = DataSourceRequestParser.Parse(request, map, options);

        return query.ToDataSourceResultAsync(parsed, executor, cancellationToken);
    }

    /// <summary>
    /// Pages/groups/aggregates and maps ONLY the selected rows: <paramref name="mapPage"/>
    /// receives at most one page. When the page is grouped, the outputs must correspond
    /// one-to-one, in order, with the page's rows.
    /// </summary>
    public static Task<DataSourceResult<TOut>> ToDataSourceResultAsync<T, TOut>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Func<IReadOnlyList<T>, CancellationToken, Task<IEnumerable<TOut>>> mapPage,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        DataSourceParseResult<T> parsed = DataSourceRequestParser.Parse(request, map, options);

        return query.ToDataSourceResultAsync(parsed, mapPage, executor, cancellationToken);
    }

    /// <summary>
    /// Runs a parsed request against the queryable with the chosen executor.
    /// </summary>
    public static async Task<DataSourceResult<T>> ToDataSourceResultAsync<T>(
        this IQueryable<T> query,
        DataSourceParseResult<T> parsed,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        // The executor resolves in order: the argument, then the options' executor, then the
        // library default.
        DataSourcePage<T> page = await DataSourceQueryRunner.RunAsync(query, parsed, Executor(parsed, executor), cancellationToken)
            .ConfigureAwait(false);

        // Entity rows go out as they are, with no mapping step.
        return page.ToResult(page.Rows);
    }

    /// <summary>
    /// The shape-changing (projected) overload: parses the request, runs it on the entity
    /// query and projects the selected page's rows.
    /// </summary>
    public static Task<DataSourceResult<TRow>> ToDataSourceResultAsync<T, TRow>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Expression<Func<T, TRow>> projection,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        DataSourceParseResult<T> parsed = DataSourceRequestParser.Parse(request, map, options);

        return query.ToDataSourceResultAsync(parsed, projection, executor, cancellationToken);
    }

    public static async Task<DataSourceResult<TRow>> ToDataSourceResultAsync<T, TRow>(
        this IQueryable<T> query,
        DataSourceParseResult<T> parsed,
        Expression<Func<T, TRow>> projection,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        // A null projection is rejected before any query runs.
        ArgumentNullException.ThrowIfNull(projection);

        // The projection is handed to the runner, so it shapes only the rows of the page that was
        // selected.
        DataSourcePage<TRow> page = await DataSourceQueryRunner.RunAsync(query, parsed, projection, Executor(parsed, executor), cancellationToken)
            .ConfigureAwait(false);

        return page.ToResult(page.Rows);
    }

    public static async Task<DataSourceResult<TOut>> ToDataSourceResultAsync<T, TOut>(
        this IQueryable<T> query,
        DataSourceParseResult<T> parsed,
        Func<IReadOnlyList<T>, CancellationToken, Task<IEnumerable<TOut>>> mapPage,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mapPage);

        // The entity query runs first; mapping happens afterwards, so mapPage receives at most one
        // page.
        DataSourcePage<T> page = await DataSourceQueryRunner.RunAsync(query, parsed, Executor(parsed, executor), cancellationToken)
            .ConfigureAwait(false);

        // The mapper receives the same cancellation token; its output is materialised and checked
        // by MapRows.
        IEnumerable<TOut> mapped = await mapPage(page.Rows, cancellationToken).ConfigureAwait(false);

        return page.ToResult(MapRows(page, mapped));
    }

    /// <summary>
    /// Synchronous execution for in-memory collections; for IQueryable sources (EF Core, MongoDB)
    /// prefer the async overload.
    /// </summary>
    public static DataSourceResult<T> ToDataSourceResult<T>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        DataSourceOptions? options = null)
    {
        DataSourceParseResult<T> parsed = DataSourceRequestParser.Parse(request, map, options);

        return query.ToDataSourceResult(parsed);
    }

    /// <summary>
    /// Synchronous execution for in-memory collections with the shape-changing mapping.
    /// For IQueryable sources (EF Core, MongoDB) prefer the async overload.
    /// </summary>
    public static DataSourceResult<TOut> ToDataSourceResult<T, TOut>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Func<IReadOnlyList<T>, IEnumerable<TOut>> mapPage,
        DataSourceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(mapPage);

        DataSourceParseResult<T> parsed = DataSourceRequestParser.Parse(request, map, options);
        // Runs with the synchronous executor; the mapper is then called directly, with no token.
        DataSourcePage<T> page = RunSynchronously(query, parsed);

        return page.ToResult(MapRows(page, mapPage(page.Rows)));
    }

    /// <summary>
    /// Runs a parsed request synchronously against the queryable. The provider must
    /// not require async execution.
    /// </summary>
    public static DataSourceResult<T> ToDataSourceResult<T>(this IQueryable<T> query, DataSourceParseResult<T> parsed)
    {
        DataSourcePage<T> page = RunSynchronously(query, parsed);

        return page.ToResult(page.Rows);
    }

    /// <summary>
    /// Applies only the filter predicate, without paging or sorting.
    /// </summary>
    public static IQueryable<T> ApplyDataSourceFilter<T>(this IQueryable<T> query, DataSourceParseResult<T> parsed)
    {
        ArgumentNullException.ThrowIfNull(query);
        ThrowIfInvalid(parsed);

        // The in-memory provider gets the simplified predicate and other providers the composed
        // one; a request without a filter leaves the query untouched.
        Expression<Func<T, bool>>? predicate = parsed.PredicateFor(IsLinqToObjects(query));

        return predicate is null ? query : query.Where(predicate);
    }

    /// <summary>
    /// Applies group sorts, remaining sorts (or the map's defaults), and the key tie-break (skipping duplicates).
    /// </summary>
    public static IQueryable<T> ApplyDataSourceSort<T>(this IQueryable<T> query, DataSourceParseResult<T> parsed)
    {
        ArgumentNullException.ThrowIfNull(query);
        ThrowIfInvalid(parsed);

        // Keys are collected in priority order: group fields first, so the rows of a group stay
        // together, then requested sorts, then the map's defaults, then the key field.
        var keys = new List<DataSourceSortKey>();
        foreach (DataSourceGroupDescriptor group in parsed.Groups)
        {
            // Group and sort fields missing from the map are skipped here without an error.
            if (parsed.Map.TryGetField(group.Field, out DataSourceField? groupField))
            {
                keys.Add(new DataSourceSortKey(groupField, group.Descending));
            }
        }

        // Records how many keys came from groups, so the default-sort check below looks only at
        // what the request's sorts added.
        int explicitSorts = keys.Count;
        foreach (DataSourceSortDescriptor sort in parsed.Sorts)
        {
            if (parsed.Map.TryGetField(sort.Field, out DataSourceField? field))
            {
                keys.Add(new DataSourceSortKey(field, sort.Descending));
            }
        }

        // The map's default sorts fill in only when the request's sorts contributed no ordering.
        if (keys.Count == explicitSorts)
        {
            // For example, one group and no sorts leave keys.Count at 1, equal to explicitSorts,
            // so the defaults are appended after the group key.
            keys.AddRange(parsed.Map.DefaultSorts);
        }

        // The key field goes last, ascending, as a tie-break, so rows with equal sort values still
        // come in a fixed order and pages stay stable.
        DataSourceField? key = parsed.Map.KeyField;
        if (key is not null)
        {
            keys.Add(new DataSourceSortKey(key, false));
        }

        bool linqToObjects = IsLinqToObjects(query);
        // Names are compared case-insensitively and only the first direction of a field counts: a
        // group on Name descending plus a sort on name ascending orders by Name descending once.
        var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Expression expression = query.Expression;
        bool ordered = false;

        foreach (DataSourceSortKey sortKey in keys)
        {
            if (!applied.Add(sortKey.Field.Name))
            {
                continue;
            }

            // Each key gets a fresh parameter; the field builds its body against it, and the
            // in-memory flag chooses the form of body that suits the provider.
            ParameterExpression parameter = Expression.Parameter(typeof(T), "x");
            LambdaExpression selector = Expression.Lambda(sortKey.Field.Body(parameter, linqToObjects), parameter);

            // The first applied key uses OrderBy and later ones ThenBy, so each key refines the
            // ordering instead of replacing it.
            string method = (ordered, sortKey.Descending) switch
            {
                (false, false) => "OrderBy",
                (false, true) => "OrderByDescending",
                (true, false) => "ThenBy",
                _ => "ThenByDescending",
            };

            // The call to Queryable is built by name, with the selector's return type as the key
            // type, because that type differs per field and is known only at run time; Quote keeps
            // the lambda as an expression tree for the provider.
            expression = Expression.Call(
                typeof(Queryable),
                method,
                [typeof(T), selector.ReturnType],
                expression,
                Expression.Quote(selector));
            ordered = true;
        }

        // When no key was applied, the original query is returned without a new expression.
        return ordered ? query.Provider.CreateQuery<T>(expression) : query;
    }

    /// <summary>
    /// Applies skip/take.
    /// </summary>
    public static IQueryable<T> ApplyDataSourcePage<T>(this IQueryable<T> query, DataSourceParseResult<T> parsed)
    {
        ArgumentNullException.ThrowIfNull(query);
        ThrowIfInvalid(parsed);

        // A Skip of 0 is left out, so the expression gains no step that does nothing.
        if (parsed.Skip > 0)
        {
            query = query.Skip(parsed.Skip);
        }

        return parsed.Take is { } take ? query.Take(take) : query;
    }

    private static DataSourcePage<T> RunSynchronously<T>(IQueryable<T> query, DataSourceParseResult<T> parsed)
    {
        // Blocks on the runner's task using the synchronous executor and no cancellation token.
        return DataSourceQueryRunner.RunAsync(query, parsed, SynchronousQueryExecutor.Default, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// a grouped page maps to a grouped page: the one-to-one row/group correspondence is
    /// the contract, so a mapper that filters, reorders, or adds rows fails here loudly
    /// instead of leaving callers to re-pair outputs to groups by mapped identity.
    /// </summary>
    private static IList<TOut> MapRows<T, TOut>(DataSourcePage<T> page, IEnumerable<TOut> mapped)
    {
        // The mapper's output is materialised once, so a lazy sequence is enumerated a single
        // time.
        List<TOut> rows = mapped.ToList();

        // Only grouped pages enforce the count: groups over 10 rows with 9 outputs throw, while an
        // ungrouped page may return any number of rows.
        if (page.Groups is not null && rows.Count != page.Rows.Count)
        {
            throw new InvalidOperationException(
                $"mapPage returned {rows.Count} rows for a grouped page of {page.Rows.Count}; it must map each row once, in order.");
        }

        return rows;
    }

    private static IDataSourceQueryExecutor Executor<T>(DataSourceParseResult<T> parsed, IDataSourceQueryExecutor? executor)
    {
        ArgumentNullException.ThrowIfNull(parsed);

        // An explicit argument wins over the options' executor, which wins over
        // DataSourceQueryExecutor.Default.
        return executor ?? parsed.Options.Executor ?? DataSourceQueryExecutor.Default;
    }

    private static void ThrowIfInvalid<T>(DataSourceParseResult<T> parsed)
    {
        ArgumentNullException.ThrowIfNull(parsed);

        if (!parsed.IsValid)
        {
            // Carries all recorded errors, which the HTTP extensions turn into a validation
            // problem.
            throw new DataSourceRequestException(parsed.Errors);
        }
    }

    private static bool IsLinqToObjects<T>(IQueryable<T> query)
    {
        // EnumerableQuery is the provider that AsQueryable gives in-memory sequences, so its
        // presence marks a LINQ-to-Objects query.
        return query.Provider is EnumerableQuery;
    }
}
