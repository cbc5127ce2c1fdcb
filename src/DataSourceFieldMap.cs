/*
 * Holds a case-insensitive registry of client-visible fields for T, each a name paired with a
 * selector lambda and a kind computed from the selector's return type. Fields come either in bulk
 * from public properties or one by one through Field, which takes a dotted name from a member-path
 * selector unless one is given. A configure callback can then adjust each field before it is
 * stored. Key and DefaultSort build fields the same way but keep them outside the registry, so
 * TryGetField never finds them. Lookups trim the client's name before matching.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// The fields a controller offers: which properties a client may sort, group or filter by, the
/// key a data item is identified by, and the sort used when none is requested.
/// </summary>
public class DataSourceFieldMap<T>
{
    /// <summary>
    /// Case-insensitive, so "price" and "Price" reach the same field; adding a name again replaces
    /// the earlier field.
    /// </summary>
    private readonly Dictionary<string, DataSourceField> _fields = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DataSourceSortKey> _defaultSorts = [];

    public IReadOnlyCollection<DataSourceField> Fields => _fields.Values;

    /// <summary>The field that identifies an item.</summary>
    public DataSourceField? KeyField { get; private set; }

    /// <summary>The sort used when a query names none.</summary>
    public IReadOnlyList<DataSourceSortKey> DefaultSorts => _defaultSorts;

    /// <summary>Maps every public readable property of <typeparamref name="T"/> whose type can be sorted or filtered.</summary>
    public static DataSourceFieldMap<T> FromProperties()
    {
        var map = new DataSourceFieldMap<T>();

        foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // GetProperties returns a property when any accessor is public, so a public setter
            // with a private getter would slip through without the GetMethod check; indexers are
            // skipped because a selector cannot supply their arguments.
            if (!property.CanRead || property.GetMethod?.IsPublic != true || property.GetIndexParameters().Length != 0)
                continue;
            // Unsupported types are skipped silently here, while an explicit Field call with such
            // a type throws in CreateField.
            if (DataSourceField.KindOf(property.PropertyType) is null)
                continue;

            var parameter = Expression.Parameter(typeof(T), "x");
            // Each property becomes x => x.Name and is stored under the plain property name with
            // no configuration.
            map.Add(property.Name, Expression.Lambda(Expression.Property(parameter, property), parameter), null);
        }

        return map;
    }

    public DataSourceFieldMap<T> Field<TValue>(Expression<Func<T, TValue>> selector,
        Action<DataSourceFieldBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(selector);
        return Add(MemberPath(selector), selector, configure);
    }

    public DataSourceFieldMap<T> Field<TValue>(string name, Expression<Func<T, TValue>> selector,
        Action<DataSourceFieldBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(selector);
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A field needs a name.", nameof(name));
        // The name is trimmed to match TryGetField, which trims the requested name too.
        return Add(name.Trim(), selector, configure);
    }

    public DataSourceFieldMap<T> Remove(string name)
    {
        // Removing a name that was never mapped does nothing.
        _fields.Remove(name);
        return this;
    }

    /// <summary>The field that identifies an item.</summary>
    public DataSourceFieldMap<T> Key<TValue>(Expression<Func<T, TValue>> selector)
    {
        ArgumentNullException.ThrowIfNull(selector);
        // Calling Key again replaces the previous key field.
        KeyField = CreateField(MemberPath(selector), selector);
        return this;
    }

    /// <summary>Adds a sort used when a query names none.</summary>
    public DataSourceFieldMap<T> DefaultSort<TValue>(Expression<Func<T, TValue>> selector, bool descending = false)
    {
        ArgumentNullException.ThrowIfNull(selector);
        // Sorts accumulate in call order, so the first DefaultSort call gives the primary sort.
        _defaultSorts.Add(new DataSourceSortKey(CreateField(MemberPath(selector), selector), descending));
        return this;
    }

    public bool TryGetField(string? name, out DataSourceField field)
    {
        if (name is not null && _fields.TryGetValue(name.Trim(), out var found))
        {
            field = found;
            return true;
        }

        // On a miss the field is null despite its non-nullable type, so callers must check the
        // return value first.
        field = null!;
        return false;
    }

    private DataSourceFieldMap<T> Add(string name, LambdaExpression selector,
        Action<DataSourceFieldBuilder>? configure)
    {
        var field = CreateField(name, selector);
        // The builder gets the field before it is stored and changes it in place; if configure
        // throws, the map is left unchanged.
        configure?.Invoke(new DataSourceFieldBuilder(field));
        _fields[name] = field;
        return this;
    }

    private static DataSourceField CreateField(string name, LambdaExpression selector)
    {
        var kind = DataSourceField.KindOf(selector.ReturnType)
            ?? throw new ArgumentException(
                $"The field {name} has type {selector.ReturnType.Name}, which cannot be sorted or filtered.",
                nameof(selector));
        return new DataSourceField(name, selector, kind);
    }

    /// <summary>The dotted member path of a selector such as <c>x => x.Product.Name</c> → "Product.Name".</summary>
    private static string MemberPath(LambdaExpression selector)
    {
        var parts = new Stack<string>();
        Expression body = selector.Body;

        // Walks from the outermost member inward: for x => x.Product.Name it pushes "Name", then
        // "Product", and stops at the parameter x.
        while (body is MemberExpression member)
        {
            parts.Push(member.Member.Name);
            body = member.Expression!;
        }

        // Rejects a selector that does not end at the lambda's own parameter, such as a method
        // call, a cast or a static member, and rejects the bare x => x, which leaves no parts.
        if (!ReferenceEquals(body, selector.Parameters[0]) || parts.Count == 0)
            throw new ArgumentException(
                "The selector is not a member path such as x => x.Name; use the overload that takes a name.",
                nameof(selector));

        // A Stack enumerates the last-pushed item first, so the parts come out outer to inner,
        // giving "Product.Name".
        return string.Join(".", parts);
    }
}
