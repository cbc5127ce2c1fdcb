/*
 * Describes one requested group level and builds the composite key that groups rows by several
 * levels at once. New picks the key class with as many type parameters as there are levels and
 * closes it over each level expression's type. It then binds the levels in order to K1, K2 and
 * onward, giving a parameterless constructor plus property bindings. The key classes compare and
 * hash level by level with each type's default equality, so rows that are equal at every level
 * fall into one group. Parts returns the levels as boxed objects in level order, so the key can be
 * read back.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// One group level, as a request names it: the mapped field and its direction.
/// </summary>
public class DataSourceGroupDescriptor
{
    /// <summary>
    /// The client's field name, empty until set.
    /// </summary>
    public string Field { get; set; } = string.Empty;

    public bool Descending { get; set; }
}

/// <summary>
/// The composite key a grouped query groups by, one typed property per level, up to
/// <see cref="MaxLevels"/>. Named generic types stand in for an anonymous type so the key can be
/// built as an expression tree. Equality is by value, level by level.
/// </summary>
internal static class DataSourceGroupKeys
{
    /// <summary>
    /// Matches the number of key classes listed in Definitions, so a key holds at most eight
    /// levels.
    /// </summary>
    public const int MaxLevels = 8;

    private static readonly Type[] Definitions =
    [
        typeof(DataSourceGroupKey<>), typeof(DataSourceGroupKey<,>), typeof(DataSourceGroupKey<,,>),
        typeof(DataSourceGroupKey<,,,>), typeof(DataSourceGroupKey<,,,,>), typeof(DataSourceGroupKey<,,,,,>),
        typeof(DataSourceGroupKey<,,,,,,>), typeof(DataSourceGroupKey<,,,,,,,>)
    ];

    /// <summary>The expression for the keyed type, each level typed after its own field.</summary>
    public static MemberInitExpression New(IReadOnlyList<Expression> levels)
    {
        // Zero levels, or more than eight, throw before any type is built.
        if (levels.Count is < 1 or > MaxLevels)
            throw new ArgumentOutOfRangeException(nameof(levels), $"A group key holds 1 to {MaxLevels} levels.");

        // Two levels typed string and int, for example, give DataSourceGroupKey<string, int>; the
        // index is the level count minus one.
        var type = Definitions[levels.Count - 1]
            .MakeGenericType(levels.Select(l => l.Type).ToArray());

        // Level i binds to the property "K" + (i + 1), so the first level lands on K1 and the
        // third on K3.
        var bindings = levels.Select((level, i) =>
            (MemberBinding)Expression.Bind(type.GetProperty("K" + (i + 1))!, level));

        return Expression.MemberInit(Expression.New(type), bindings);
    }
}

/// <summary>One level of a grouped query's composite key.</summary>
internal sealed class DataSourceGroupKey<T1> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1>>
{
    /// <summary>
    /// T1 is unconstrained, so T1? adds no Nullable wrapper to a value type: the property type
    /// equals the level's type exactly, as Expression.Bind requires.
    /// </summary>
    public T1? K1 { get; set; }

    /// <summary>
    /// Builds a new array on each read, with null for a null level.
    /// </summary>
    public object?[] Parts => [K1];

    /// <summary>
    /// Uses default equality per level, so two null levels are equal and strings compare ordinally.
    /// </summary>
    public bool Equals(DataSourceGroupKey<T1>? other) =>
        other is not null && EqualityComparer<T1?>.Default.Equals(K1, other.K1);

    /// <summary>
    /// The as cast makes a key with another arity or other type arguments unequal instead of
    /// throwing.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1>);

    /// <summary>
    /// Hashes the same members Equals compares, so equal keys always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(K1);
}

/// <summary>Two levels of a grouped query's composite key.</summary>
internal sealed class DataSourceGroupKey<T1, T2> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2>>
{
    public T1? K1 { get; set; }
    public T2? K2 { get; set; }

    public object?[] Parts => [K1, K2];

    public bool Equals(DataSourceGroupKey<T1, T2>? other) =>
        other is not null && EqualityComparer<T1?>.Default.Equals(K1, other.K1) &&
        EqualityComparer<T2?>.Default.Equals(K2, other.K2);

    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2>);

    public override int GetHashCode() => HashCode.Combine(K1, K2);
}

/// <summary>Three levels of a grouped query's composite key.</summary>
internal sealed class DataSourceGroupKey<T1, T2, T3> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2, T3>>
{
    public T1? K1 { get; set; }
    public T2? K2 { get; set; }
    public T3? K3 { get; set; }

    public object?[] Parts => [K1, K2, K3];

    public bool Equals(DataSourceGroupKey<T1, T2, T3>? other) =>
        other is not null && EqualityComparer<T1?>.Default.Equals(K1, other.K1) &&
        EqualityComparer<T2?>.Default.Equals(K2, other.K2) && EqualityComparer<T3?>.Default.Equals(K3, other.K3);

    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2, T3>);

    public override int GetHashCode() => HashCode.Combine(K1, K2, K3);
}

/// <summary>Four levels of a grouped query's composite key.</summary>
internal sealed class DataSourceGroupKey<T1, T2, T3, T4> :
    IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2, T3, T4>>
{
    public T1? K1 { get; set; }
    public T2? K2 { get; set; }
    public T3? K3 { get; set; }
    public T4? K4 { get; set; }

    public object?[] Parts => [K1, K2, K3, K4];

    /// <summary>
    /// Levels are compared in order, and the &amp;&amp; chain stops at the first level that
    /// differs.
    /// </summary>
    public bool Equals(DataSourceGroupKey<T1, T2, T3, T4>? other) =>
        other is not null && EqualityComparer<T1?>.Default.Equals(K1, other.K1) &&
        EqualityComparer<T2?>.Default.Equals(K2, other.K2) && EqualityComparer<T3?>.Default.Equals(K3, other.K3) &&
        EqualityComparer<T4?>.Default.Equals(K4, other.K4);

    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2, T3, T4>);

    public override int GetHashCode() => HashCode.Combine(K1, K2, K3, K4);
}
