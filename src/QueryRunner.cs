/*
 * Runs a parsed grid request against a queryable and builds a page of rows, groups and aggregate
 * results. RunAsync filters first. It then either pages the top-level groups, or it counts,
 * aggregates, sorts and pages rows; for a grouped request it fetches each page row together with
 * its group keys in one projection. Group nests those rows in memory into DataSourceGroupNode
 * trees that hold row indexes rather than rows. Group aggregates come from per-spec GROUP BY
 * queries collected in a lookup keyed by the path of group keys. Queries whose element type is
 * only known at runtime reach the executor through generic methods closed by reflection.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace Talrenia.AspNetCore.DataSource
{
	/// <summary>
	/// Intermediate result of a run. Rows holds the page in query order, and group nodes refer into
	/// it by index.
	/// </summary>
	internal sealed class DataSourcePage<T>
	{
		/// <summary>
		/// The grouped result: one top-level node per value of the first Group
		/// descriptor, each carrying its own aggregates and subgroups.
		/// </summary>
		public List<DataSourceGroupNode>? Groups { get; set; }

		/// <summary>
		/// Flat results for the root aggregates and for every level's aggregates.
		/// </summary>
		public List<DataSourceAggregateResult> Aggregates { get; } = new ();

		public List<T> Rows { get; set; } = new ();

		/// <summary>
		/// The number of matching rows, or, when groups are paged, the number of top-level groups.
		/// </summary>
		public int Total { get; set; }

		/// <summary>
		/// The rows passed in must line up index for index with Rows, because groups resolve their
		/// RowIndexes against this list. When the page is grouped, Data is empty and rows reach the
		/// client only through the groups.
		/// </summary>
		public DataSourceResult<TOut> ToResult<TOut>(IList<TOut> rows)
		{
			return new DataSourceResult<TOut>
			{
				Data = Groups == null ? rows : new List<TOut>(),
				Groups = Groups?.Select(g => g.ToGroup(rows)).ToList(),
				Total = Total,
				AggregateResults = Aggregates
			};
		}
	}

	/// <summary>
	/// One group in the tree. A leaf has RowIndexes and a null Subgroups; an inner node has the
	/// reverse, as HasSubgroups says.
	/// </summary>
	internal sealed class DataSourceGroupNode
	{
		public string Member { get; set; } = "";

		public object? Key { get; set; }

		public bool HasSubgroups { get; set; }

		/// <summary>
		/// In-memory grouping counts only the rows on the page. Paged grouping stores the group's
		/// full count from the database.
		/// </summary>
		public int ItemCount { get; set; }

		/// <summary>
		/// The number of subgroups, set only when the request asks for it; leaves stay 0.
		/// </summary>
		public int SubgroupCount { get; set; }

		public IDictionary<string, DataSourceGroupAggregates> Aggregates { get; set; } =
			new Dictionary<string, DataSourceGroupAggregates>();

		/// <summary>Leaf rows as indexes into the page's row list.</summary>
		public List<int>? RowIndexes { get; set; }

		public List<DataSourceGroupNode>? Subgroups { get; set; }

		/// <summary>
		/// Maps the tree recursively and turns row indexes into rows from the given list. The same
		/// Aggregates dictionary is assigned to the result rather than rebuilt.
		/// </summary>
		public DataSourceGroup<TOut> ToGroup<TOut>(IList<TOut> rows)
		{
			return new DataSourceGroup<TOut>
			{
				Member = Member,
				Key = Key,
				HasSubgroups = HasSubgroups,
				ItemCount = ItemCount,
				SubgroupCount = SubgroupCount,
				Aggregates = Aggregates,
				Rows = RowIndexes?.Select(i => rows[i]).ToList(),
				Subgroups = Subgroups?.Select(g => g.ToGroup(rows)).ToList()
			};
		}
	}

	/// <summary>
	/// Executes a parsed data source against an EF/IQueryable query:
	/// filter → (grouping: group count), sort, page as SQL; a keyed projection
	/// of the page returns every row together with its group keys so the rows
	/// can be grouped in memory.
	/// </summary>
	internal static class DataSourceQueryRunner
	{
		/// <summary>
		/// Serves as the dictionary key for rows whose group value is null, because Dictionary
		/// rejects null keys. Group turns it back into null on the node.
		/// </summary>
		private static readonly object NullKey = new ();
		/// <summary>
		/// Open generic methods that ListAsync, CountAsync and ScalarAsync close over runtime
		/// types.
		/// </summary>
		private static readonly MethodInfo ListOf = typeof(DataSourceQueryRunner)
			.GetMethod(nameof(ListTypedAsync), BindingFlags.Static | BindingFlags.NonPublic)!;
		private static readonly MethodInfo CountOf = typeof(DataSourceQueryRunner)
			.GetMethod(nameof(CountTypedAsync), BindingFlags.Static | BindingFlags.NonPublic)!;
		private static readonly MethodInfo ScalarOf = typeof(DataSourceQueryRunner)
			.GetMethod(nameof(ScalarTypedAsync), BindingFlags.Static | BindingFlags.NonPublic)!;

		/// <summary>
		/// Runs without a projection, so the rows returned are the query's own elements.
		/// </summary>
		public static Task<DataSourcePage<T>> RunAsync<T>(
			IQueryable<T> query,
			DataSourceParseResult<T> parsed,
			IDataSourceQueryExecutor executor,
			CancellationToken cancellationToken)
			=> RunAsync<T, T>(query, parsed, null, executor, cancellationToken);

		public static async Task<DataSourcePage<TRow>> RunAsync<T, TRow>(
			IQueryable<T> query,
			DataSourceParseResult<T> parsed,
			Expression<Func<T, TRow>>? projection,
			IDataSourceQueryExecutor executor,
			CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(query);

			// Every later query builds on the filtered query, so counts and aggregates describe
			// the whole filtered set rather than the page.
			var filtered = query.ApplyDataSourceFilter(parsed);
			// True when the query runs in memory through LINQ to Objects. The flag is handed to
			// every field body and aggregate builder.
			var linqToObjects = query.Provider is EnumerableQuery;

			// Fields are resolved by name before any query runs. An unknown group or aggregate
			// field throws InvalidOperationException here.
			var levels = parsed.Groups.Select(g => Field(parsed, g.Field)).ToList();
			var specs = parsed.Aggregates.Select(a => new DataSourceAggregateSpec(Field(parsed, a.Field), a.Function)).ToList();

			var page = new DataSourcePage<TRow>();

			// Paged grouping takes its own path and never fetches rows. Its groups come back with
			// empty row lists or empty subgroup lists.
			if (parsed.PagesGroups)
			{
				await RunGroupPagesAsync(filtered, parsed, levels, specs, linqToObjects, executor, page, cancellationToken)
					.ConfigureAwait(false);
				return page;
			}

			// The count runs before paging, so Total is the full filtered row count.
			page.Total = await executor.CountAsync(filtered, cancellationToken).ConfigureAwait(false);

			DataSourceGroupAggregateLookup? lookup = null;
			// An empty result skips all aggregate queries and leaves Aggregates empty.
			if (page.Total > 0 && specs.Count > 0)
			{
				if (levels.Count == 0)
				{
					// Without grouping, each aggregate is one scalar query over the filtered set;
					// two specs mean two round-trips.
					foreach (var spec in specs)
					{
						var value = await ScalarAsync(executor, filtered, DataSourceAggregation.Scalar<T>(spec, linqToObjects), cancellationToken)
							.ConfigureAwait(false);
						page.Aggregates.Add(Result(spec, value));
					}
				}
				else
				{
					// With grouping, partials come per combination of keys across all levels. The
					// lookup supplies both the flat results and each node's values.
					lookup = await AggregateByLeafAsync(filtered, levels, specs, linqToObjects, executor, cancellationToken).ConfigureAwait(false);
					page.Aggregates.AddRange(lookup.FlatResults());
				}
			}

			// Sorting comes before paging, so the page is a slice of the requested order.
			var paged = filtered.ApplyDataSourceSort(parsed).ApplyDataSourcePage(parsed);
			if (levels.Count == 0)
			{
				// With no projection, TRow must be T, because the cast through object fails
				// otherwise.
				var queryable = projection == null ? (IQueryable<TRow>) (object) paged : paged.Select(projection);
				page.Rows = await executor.ToListAsync(queryable, cancellationToken).ConfigureAwait(false);
				return page;
			}

			// Each row is fetched with its key tuple in the same query, so grouping the page needs
			// no second round-trip.
			var keyedRows = await ListAsync(executor, KeyedQuery(paged, levels, linqToObjects, projection), cancellationToken).ConfigureAwait(false);

			var keys = new List<object[]>(keyedRows.Count);
			// The elements have a keyed row type built at runtime. The interface gives untyped
			// access to the row and the key.
			foreach (IDataSourceKeyedRow row in keyedRows)
			{
				page.Rows.Add((TRow) row.RowObject);
				// keys[i] belongs to Rows[i], and Group reads the entry at each level's position.
				keys.Add(DataSourceAggregation.KeyParts(row.KeyObject));
			}

			// Group receives the indexes 0 to n-1 so nodes can refer back to Rows. The empty path
			// starts the recursion at the top level.
			page.Groups = Group(keys, Enumerable.Range(0, page.Rows.Count).ToList(), levels, specs, lookup, 0, Array.Empty<object>(), parsed.IncludeSubGroupCount);
			return page;
		}

		/// <summary>
		/// Selects every row of the page (projected when a projection is given)
		/// together with the keys of all group levels.
		/// </summary>
		internal static IQueryable KeyedQuery<T>(IQueryable<T> paged, IReadOnlyList<DataSourceField> levels, bool linqToObjects, LambdaExpression? projection = null)
		{
			var param = Expression.Parameter(typeof(T), "x");
			// One key object is built from every level's body, so a single Select carries all
			// levels.
			var key = DataSourceGroupKeys.New(levels.Select(f => f.Body(param, linqToObjects)).ToList());
			// A projection's body is reused with its parameter replaced by x, so the row and the
			// keys come from the same element.
			var rowExpression = projection == null
				? (Expression) param
				: ParameterReplacer.Replace(projection.Body, projection.Parameters[0], param);

			// The keyed row type is closed over the row and key types, which exist only once the
			// expressions are built. Its Row and Key properties are bound by name.
			var resultType = typeof(DataSourceKeyedRow<,>).MakeGenericType(rowExpression.Type, key.Type);
			var select = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.Select),
				new [] { typeof(T), resultType },
				paged.Expression,
				Expression.Quote(Expression.Lambda(
					Expression.MemberInit(
						Expression.New(resultType),
						Expression.Bind(resultType.GetProperty("Row")!, rowExpression),
						Expression.Bind(resultType.GetProperty("Key")!, key)),
					param)));

			return paged.Provider.CreateQuery(select);
		}

		/// <summary>
		/// Paged grouping: the top level pages the group keys themselves
		/// (count of groups, then the key page with a per-group row count).
		/// Aggregates are computed per top-level group and attached to each node.
		/// </summary>
		private static async Task RunGroupPagesAsync<T, TRow>(
			IQueryable<T> filtered,
			DataSourceParseResult<T> parsed,
			List<DataSourceField> levels,
			List<DataSourceAggregateSpec> specs,
			bool linqToObjects,
			IDataSourceQueryExecutor executor,
			DataSourcePage<TRow> page,
			CancellationToken cancellationToken)
		{
			// Only the first level is paged. Deeper levels are flagged through HasSubgroups but
			// left as empty lists.
			var top = levels[0];
			var param = Expression.Parameter(typeof(T), "x");
			var keyBody = top.Body(param, linqToObjects);

			// Builds filtered.GroupBy(x => key) by hand because the key type is only known at
			// runtime.
			var groupBy = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.GroupBy),
				new [] { typeof(T), keyBody.Type },
				filtered.Expression,
				Expression.Quote(Expression.Lambda(keyBody, param)));

			var groupingType = typeof(IGrouping<,>).MakeGenericType(keyBody.Type, typeof(T));
			var grouping = Expression.Parameter(groupingType, "g");
			// Counting the selected keys counts groups, not rows: for example, 500 rows in 7
			// categories give a Total of 7.
			var keysOnly = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.Select),
				new [] { groupingType, keyBody.Type },
				groupBy,
				Expression.Quote(Expression.Lambda(Expression.Property(grouping, "Key"), grouping)));

			page.Total = await CountAsync(executor, filtered.Provider.CreateQuery(keysOnly), cancellationToken).ConfigureAwait(false);
			page.Groups = new List<DataSourceGroupNode>();
			// With no groups, no aggregate or key query runs, and Groups stays an empty list
			// rather than null.
			if (page.Total == 0)
			{
				return;
			}

			DataSourceGroupAggregateLookup? lookup = null;
			if (specs.Count > 0)
			{
				// Aggregates are grouped by the top level only.
				lookup = await AggregateByLeafAsync(filtered, new List<DataSourceField> { top }, specs, linqToObjects, executor, cancellationToken)
					.ConfigureAwait(false);
				// Flat results go onto the page, and the same lookup feeds each top-level node
				// below.
				page.Aggregates.AddRange(lookup.FlatResults());
			}

			// Per top-level group: its key and its row count.
			var countType = typeof(DataSourceGroupCount<>).MakeGenericType(keyBody.Type);
			// Each group becomes a Key with Count = g.Count(), so ItemCount covers the whole group
			// and not just a page of rows.
			var countSelect = CountPerGroup(groupBy, keyBody.Type, typeof(T));

			var counted = Expression.Parameter(countType, "c");
			// Groups are ordered by key alone, in the direction of the first group descriptor. The
			// request's row sort plays no part here.
			var topDescending = parsed.Groups![0].Descending;
			Expression ordered = Expression.Call(
				typeof(Queryable),
				topDescending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy),
				new [] { countType, keyBody.Type },
				countSelect,
				Expression.Quote(Expression.Lambda(Expression.Property(counted, "Key"), counted)));
			// Skip and Take count groups here: Skip 20 with Take 10 returns the 21st to 30th
			// groups in key order.
			if (parsed.Skip > 0)
			{
				ordered = Expression.Call(
					typeof(Queryable),
					nameof(Queryable.Skip),
					new [] { countType },
					ordered,
					ValueParameter.Create(parsed.Skip, typeof(int)));
			}
			// A null Take returns every group after the skip.
			if (parsed.Take != null)
			{
				ordered = Expression.Call(
					typeof(Queryable),
					nameof(Queryable.Take),
					new [] { countType },
					ordered,
					ValueParameter.Create(parsed.Take.Value, typeof(int)));
			}

			// The elements have the runtime count type, so Key and Count are read back through
			// reflection.
			var groupKeys = await ListAsync(executor, filtered.Provider.CreateQuery(ordered), cancellationToken).ConfigureAwait(false);

			var hasSubgroups = levels.Count > 1;
			// The subgroups are not fetched here, so their counts come from one more grouped query
			// over the whole filtered set, keyed like the aggregate lookup's one-part paths.
			var subgroupCounts = new Dictionary<DataSourceAggregation.KeyPath, int>();
			if (parsed.IncludeSubGroupCount && hasSubgroups)
			{
				foreach (var row in await ListAsync(executor, SubgroupCountQuery(filtered, levels, linqToObjects), cancellationToken).ConfigureAwait(false))
				{
					subgroupCounts[new ([countType.GetProperty("Key")!.GetValue(row)], 1)] = (int) countType.GetProperty("Count")!.GetValue(row)!;
				}
			}

			foreach (var group in groupKeys)
			{
				var key = countType.GetProperty("Key")!.GetValue(group);
				// A node's aggregates are found by a one-element path holding its key, which
				// matches the single-level lookup built above.
				page.Groups.Add(new DataSourceGroupNode
				{
					Member = top.Name,
					Key = key,
					HasSubgroups = hasSubgroups,
					ItemCount = (int) countType.GetProperty("Count")!.GetValue(group)!,
					SubgroupCount = subgroupCounts.GetValueOrDefault(new ([key], 1)),
					Aggregates = Aggregates(specs, lookup, new [] { key }),
					RowIndexes = hasSubgroups ? null : new List<int>(),
					Subgroups = hasSubgroups ? new List<DataSourceGroupNode>() : null
				});
			}
		}

		/// <summary>Groups the page's rows by this level's key in first-seen order, then recurses into the next level.</summary>
		private static List<DataSourceGroupNode> Group(
			List<object[]> keys,
			List<int> indexes,
			List<DataSourceField> levels,
			List<DataSourceAggregateSpec> specs,
			DataSourceGroupAggregateLookup? lookup,
			int level,
			object[] path,
			bool countSubgroups)
		{
			// Buckets the given rows by this level's key. order records first appearance, so
			// groups follow the page's sort order.
			var field = levels[level];
			var order = new List<object>();
			var members = new Dictionary<object, List<int>>();
			foreach (var row in indexes)
			{
				// For example, level keys A, null, A for rows 0, 1, 2 give bucket A with {0, 2},
				// then bucket NullKey with {1}.
				var key = keys[row][level] ?? NullKey;
				if (!members.TryGetValue(key, out var bucket))
				{
					members[key] = bucket = new List<int>();
					order.Add(key);
				}
				bucket.Add(row);
			}

			var hasSubgroups = level + 1 < levels.Count;
			var nodes = new List<DataSourceGroupNode>(order.Count);
			foreach (var entry in order)
			{
				var key = entry == NullKey ? null : entry;
				var rows = members[entry];
				// The path gains this key, with null kept as null, and identifies the node in the
				// aggregate lookup at every depth.
				var nodePath = path.Append(key!).ToArray();
				// A leaf keeps its index bucket. An inner node recurses with that bucket at the
				// next level, so each row ends up in exactly one leaf.
				var subgroups = hasSubgroups ? Group(keys, rows, levels, specs, lookup, level + 1, nodePath, countSubgroups) : null;
				nodes.Add(new DataSourceGroupNode
				{
					Member = field.Name,
					Key = key,
					HasSubgroups = hasSubgroups,
					ItemCount = rows.Count,
					SubgroupCount = countSubgroups ? subgroups?.Count ?? 0 : 0,
					Aggregates = Aggregates(specs, lookup, nodePath),
					RowIndexes = hasSubgroups ? null : rows,
					Subgroups = subgroups
				});
			}

			return nodes;
		}

		/// <summary>
		/// Keyed by <see cref="DataSourceField.Name"/>, one entry per aggregated member.
		/// </summary>
		private static IDictionary<string, DataSourceGroupAggregates> Aggregates(
			List<DataSourceAggregateSpec> specs,
			DataSourceGroupAggregateLookup? lookup,
			object[] path)
		{
			// Several specs on one field share an entry: a Sum and an Average of Price both land
			// under Price.
			var result = new Dictionary<string, DataSourceGroupAggregates>(StringComparer.Ordinal);
			// Without a lookup, every node gets an empty dictionary.
			if (lookup == null)
			{
				return result;
			}

			// A path with no partials still gets one entry per member, just with no functions set.
			var entry = lookup.Find(path);
			for (var i = 0; i < specs.Count; i++)
			{
				var member = specs[i].Field.Name;
				if (!result.TryGetValue(member, out var aggregates))
				{
					result[member] = aggregates = new DataSourceGroupAggregates();
				}
				if (entry != null)
				{
					// entry[i] pairs with specs[i] because partials are added to the lookup by
					// spec index.
					aggregates.Set(specs[i].Function, entry[i].Result());
				}
			}

			return result;
		}

		/// <summary>
		/// One round-trip per aggregate, grouped by the keys of all given levels
		/// together; every partial is added to the lookup.
		/// </summary>
		private static async Task<DataSourceGroupAggregateLookup> AggregateByLeafAsync<T>(
			IQueryable<T> filtered,
			List<DataSourceField> levels,
			List<DataSourceAggregateSpec> specs,
			bool linqToObjects,
			IDataSourceQueryExecutor executor,
			CancellationToken cancellationToken)
		{
			var lookup = new DataSourceGroupAggregateLookup(specs, levels.Count);
			for (var i = 0; i < specs.Count; i++)
			{
				// One grouped query per spec: three specs mean three round-trips, each returning
				// one row per distinct key combination.
				var keyed = await ListAsync(executor, PartialQuery(filtered, levels, specs[i], linqToObjects), cancellationToken).ConfigureAwait(false);
				foreach (IDataSourceAggregatePartial row in keyed)
				{
					// The spec index tells the lookup which slot this partial fills.
					lookup.Add(i, row);
				}
			}

			return lookup;
		}

		/// <summary>
		/// Builds filtered.GroupBy(keys).Select(g =&gt; new { Key, Value, Count }), with Value and
		/// Count taken from the spec's partial expressions over g.
		/// </summary>
		internal static IQueryable PartialQuery<T>(IQueryable<T> filtered, IReadOnlyList<DataSourceField> levels, DataSourceAggregateSpec spec, bool linqToObjects)
		{
			var param = Expression.Parameter(typeof(T), "x");
			var key = DataSourceGroupKeys.New(levels.Select(f => f.Body(param, linqToObjects)).ToList());
			var groupBy = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.GroupBy),
				new [] { typeof(T), key.Type },
				filtered.Expression,
				Expression.Quote(Expression.Lambda(key, param)));

			var groupingType = typeof(IGrouping<,>).MakeGenericType(key.Type, typeof(T));
			var grouping = Expression.Parameter(groupingType, "g");
			var (aggregateExpression, countExpression) = DataSourceAggregation.Partial<T>(spec, grouping, linqToObjects);

			// The result type is closed over the aggregate expression's own type, which depends on
			// the spec.
			var resultType = typeof(DataSourceAggregatePartial<,>).MakeGenericType(key.Type, aggregateExpression.Type);
			var select = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.Select),
				new [] { groupingType, resultType },
				groupBy,
				Expression.Quote(Expression.Lambda(
					Expression.MemberInit(
						Expression.New(resultType),
						Expression.Bind(resultType.GetProperty("Key")!, Expression.Property(grouping, "Key")),
						Expression.Bind(resultType.GetProperty("Value")!, aggregateExpression),
						Expression.Bind(resultType.GetProperty("Count")!, countExpression)),
					grouping)));

			return filtered.Provider.CreateQuery(select);
		}

		/// <summary>
		/// Builds filtered.Select(x =&gt; key of the first two levels).Distinct().GroupBy(k =&gt; k.K1)
		/// .Select(g =&gt; new { Key, Count }): each top-level key with its number of distinct
		/// second-level keys, a null key counted like any other.
		/// </summary>
		internal static IQueryable SubgroupCountQuery<T>(IQueryable<T> filtered, IReadOnlyList<DataSourceField> levels, bool linqToObjects)
		{
			var param = Expression.Parameter(typeof(T), "x");
			var key = DataSourceGroupKeys.New(levels.Take(2).Select(f => f.Body(param, linqToObjects)).ToList());
			var distinct = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.Distinct),
				new [] { key.Type },
				Expression.Call(typeof(Queryable), nameof(Queryable.Select), new [] { typeof(T), key.Type },
					filtered.Expression, Expression.Quote(Expression.Lambda(key, param))));

			var pair = Expression.Parameter(key.Type, "k");
			var top = Expression.Property(pair, "K1");
			var groupBy = Expression.Call(
				typeof(Queryable),
				nameof(Queryable.GroupBy),
				new [] { key.Type, top.Type },
				distinct,
				Expression.Quote(Expression.Lambda(top, pair)));

			return filtered.Provider.CreateQuery(CountPerGroup(groupBy, top.Type, key.Type));
		}

		/// <summary>
		/// Selects each group of a GroupBy call as a DataSourceGroupCount holding its key and its
		/// number of elements.
		/// </summary>
		private static MethodCallExpression CountPerGroup(Expression groupBy, Type keyType, Type elementType)
		{
			var groupingType = typeof(IGrouping<,>).MakeGenericType(keyType, elementType);
			var grouping = Expression.Parameter(groupingType, "g");
			var countType = typeof(DataSourceGroupCount<>).MakeGenericType(keyType);
			return Expression.Call(
				typeof(Queryable),
				nameof(Queryable.Select),
				new [] { groupingType, countType },
				groupBy,
				Expression.Quote(Expression.Lambda(
					Expression.MemberInit(
						Expression.New(countType),
						Expression.Bind(countType.GetProperty("Key")!, Expression.Property(grouping, "Key")),
						Expression.Bind(countType.GetProperty("Count")!, Expression.Call(
							typeof(Enumerable),
							nameof(Enumerable.Count),
							new [] { elementType },
							grouping))),
					grouping)));
		}

		/// <summary>
		/// Used for root aggregates. FormattedValue repeats the raw value, and ItemCount stays
		/// zero.
		/// </summary>
		internal static DataSourceAggregateResult Result(DataSourceAggregateSpec spec, object? value)
		{
			return new DataSourceAggregateResult
			{
				Member = spec.Field.Name,
				AggregateMethodName = spec.MethodName,
				FunctionName = spec.FunctionName,
				Value = value,
				FormattedValue = value,
				ItemCount = 0
			};
		}

		private static DataSourceField Field<T>(DataSourceParseResult<T> parsed, string name)
		{
			if (!parsed.Map.TryGetField(name, out var field))
			{
				throw new InvalidOperationException($"The field {name} is not in the map.");
			}

			return field;
		}

		// The element type of an IQueryable is only known at runtime, so the
		// generic entry points are invoked through reflection.
		private static Task<IList> ListAsync(IDataSourceQueryExecutor executor, IQueryable query, CancellationToken cancellationToken)
		{
			// The task's result is the typed List<TElement>, seen through IList.
			return (Task<IList>) ListOf.MakeGenericMethod(query.ElementType).Invoke(null, new object [] { executor, query, cancellationToken })!;
		}

		private static Task<int> CountAsync(IDataSourceQueryExecutor executor, IQueryable query, CancellationToken cancellationToken)
		{
			return (Task<int>) CountOf.MakeGenericMethod(query.ElementType).Invoke(null, new object [] { executor, query, cancellationToken })!;
		}

		private static Task<object?> ScalarAsync<T>(IDataSourceQueryExecutor executor, IQueryable<T> query, LambdaExpression aggregate, CancellationToken cancellationToken)
		{
			// Closed over the element type and the lambda's return type, so ScalarTypedAsync can
			// cast the lambda back to its typed form.
			return (Task<object?>) ScalarOf.MakeGenericMethod(typeof(T), aggregate.ReturnType).Invoke(
				null, new object [] { executor, query, aggregate, cancellationToken })!;
		}

		private static async Task<IList> ListTypedAsync<TElement>(IDataSourceQueryExecutor executor, IQueryable query, CancellationToken cancellationToken)
		{
			// Awaiting lets a List<TElement> come back as Task<IList>; a Task<List<TElement>>
			// cannot be cast to that.
			return await executor.ToListAsync((IQueryable<TElement>) query, cancellationToken).ConfigureAwait(false);
		}

		private static Task<int> CountTypedAsync<TElement>(IDataSourceQueryExecutor executor, IQueryable query, CancellationToken cancellationToken)
		{
			// The executor's Task<int> already has the needed type, so it is returned as is.
			return executor.CountAsync((IQueryable<TElement>) query, cancellationToken);
		}

		private static async Task<object?> ScalarTypedAsync<TSource, TResult>(IDataSourceQueryExecutor executor, IQueryable<TSource> query, LambdaExpression aggregate, CancellationToken cancellationToken)
		{
			// Awaiting boxes the TResult into object, because Task<TResult> cannot be cast to
			// Task<object?>.
			return await executor.ScalarAsync(query, (Expression<Func<IQueryable<TSource>, TResult>>) aggregate, cancellationToken).ConfigureAwait(false);
		}
	}
}
