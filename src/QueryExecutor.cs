/*
 * Turns composed queries into results. Counts and scalar aggregates run synchronously and are
 * returned as completed tasks. Row lists stream asynchronously when the query supports it. An
 * aggregate arrives as a lambda over the whole query, and Bind combines it with the query's
 * expression tree so the provider executes a single expression. A synchronous subclass always
 * materializes rows with ToList.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource
{
	/// <summary>
	/// Executes the Queryable a data source parse composes (sort, filter,
	/// page, aggregate).
	/// </summary>
	public class DataSourceQueryExecutor : IDataSourceQueryExecutor
	{
		public static DataSourceQueryExecutor Default { get; } = new ();

		public virtual Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(query);
			cancellationToken.ThrowIfCancellationRequested();

			return Task.FromResult(query.Count());
		}

		public virtual async Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(query);
			cancellationToken.ThrowIfCancellationRequested();

			// Queries that implement IAsyncEnumerable are streamed with the token attached. Any
			// other query, such as an in-memory one, is materialized synchronously.
			if (query is not IAsyncEnumerable<T> asyncQuery)
			{
				return query.ToList();
			}

			var rows = new List<T>();
			await foreach (var row in asyncQuery.WithCancellation(cancellationToken).ConfigureAwait(false))
			{
				rows.Add(row);
			}

			return rows;
		}

		/// <summary>
		/// Combines the query with an aggregate expression whose parameter is the
		/// query itself (x =&gt; x.Sum(r =&gt; r.Value)).
		/// </summary>
		public virtual Task<TResult> ScalarAsync<TSource, TResult>(
			IQueryable<TSource> query,
			Expression<Func<IQueryable<TSource>, TResult>> aggregate,
			CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(query);
			ArgumentNullException.ThrowIfNull(aggregate);
			cancellationToken.ThrowIfCancellationRequested();

			var bound = Bind(query, aggregate);
			return Task.FromResult(query.Provider.Execute<TResult>(bound));
		}

		public static Expression Bind<TSource, TResult>(
			IQueryable<TSource> query,
			Expression<Func<IQueryable<TSource>, TResult>> aggregate)
		{
			ArgumentNullException.ThrowIfNull(query);
			ArgumentNullException.ThrowIfNull(aggregate);
			// Only the lambda body goes on, together with its single parameter and the query's
			// expression. The provider then executes the returned tree directly as a TResult.
			return ParameterReplacer.Replace(aggregate.Body, aggregate.Parameters[0], query.Expression);
		}
	}

	/// <summary>
	/// Executes every query through the synchronous terminal operators.
	/// </summary>
	internal sealed class SynchronousQueryExecutor : DataSourceQueryExecutor
	{
		/// <summary>
		/// Hides the base Default, so this subclass exposes its own shared instance.
		/// </summary>
		public static new SynchronousQueryExecutor Default { get; } = new ();

		/// <summary>
		/// Count and scalar calls are inherited. Only row lists change: they go through ToList even
		/// for queries that support async enumeration.
		/// </summary>
		public override Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(query);

			return Task.FromResult(query.ToList());
		}
	}
}
