/*
 * Composite group keys of five to eight typed parts, each comparing and hashing by the values of
 * its parts, so two instances built from equal parts count as the same group. Each type exposes
 * its parts as an object array in K1..Kn order through IDataSourceGroupKey, so code that reads a
 * key needs neither its arity nor its part types. Equality uses each part type's default comparer
 * and hashing uses each part's own hash code, so the two agree whenever every part type's Equals
 * and GetHashCode agree.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>Group key with value equality over its five parts.</summary>
internal sealed class DataSourceGroupKey<T1, T2, T3, T4, T5> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2, T3, T4, T5>>
{
    /// <summary>
    /// Parts are settable, so a key can be filled in after it is constructed; set every part before
    /// the key goes into a dictionary or grouping, because changing a part changes its hash and
    /// equality.
    /// </summary>
    public T1 K1 { get; set; }
    public T2 K2 { get; set; }
    public T3 K3 { get; set; }
    public T4 K4 { get; set; }
    public T5 K5 { get; set; }

    /// <summary>
    /// Builds a new array on every read and boxes value-type parts; array positions follow the K
    /// index, so K3 is Parts[2].
    /// </summary>
    public object?[] Parts => [K1, K2, K3, K4, K5];

    /// <summary>
    /// Compares the parts in order and stops at the first mismatch; a null other is never equal,
    /// and two nulls in the same slot compare equal.
    /// </summary>
    public bool Equals(DataSourceGroupKey<T1, T2, T3, T4, T5>? other)
    {
        return other is not null
               && EqualityComparer<T1>.Default.Equals(K1, other.K1)
               && EqualityComparer<T2>.Default.Equals(K2, other.K2)
               && EqualityComparer<T3>.Default.Equals(K3, other.K3)
               && EqualityComparer<T4>.Default.Equals(K4, other.K4)
               && EqualityComparer<T5>.Default.Equals(K5, other.K5);
    }

    /// <summary>
    /// Any object that is not this exact closed generic type is unequal, including a key of another
    /// arity or with other part types.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2, T3, T4, T5>);

    /// <summary>
    /// HashCode.Combine hashes a null part as 0, so keys with nulls in the same slots hash alike,
    /// just as they compare equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(K1, K2, K3, K4, K5);
}

/// <summary>Group key with value equality over its six parts.</summary>
internal sealed class DataSourceGroupKey<T1, T2, T3, T4, T5, T6> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2, T3, T4, T5, T6>>
{
    /// <summary>
    /// Same contract as the five-part key, with K6 added to equality, hashing and Parts.
    /// </summary>
    public T1 K1 { get; set; }
    public T2 K2 { get; set; }
    public T3 K3 { get; set; }
    public T4 K4 { get; set; }
    public T5 K5 { get; set; }
    public T6 K6 { get; set; }

    public object?[] Parts => [K1, K2, K3, K4, K5, K6];

    public bool Equals(DataSourceGroupKey<T1, T2, T3, T4, T5, T6>? other)
    {
        return other is not null
               && EqualityComparer<T1>.Default.Equals(K1, other.K1)
               && EqualityComparer<T2>.Default.Equals(K2, other.K2)
               && EqualityComparer<T3>.Default.Equals(K3, other.K3)
               && EqualityComparer<T4>.Default.Equals(K4, other.K4)
               && EqualityComparer<T5>.Default.Equals(K5, other.K5)
               && EqualityComparer<T6>.Default.Equals(K6, other.K6);
    }

    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2, T3, T4, T5, T6>);

    public override int GetHashCode() => HashCode.Combine(K1, K2, K3, K4, K5, K6);
}

/// <summary>Group key with value equality over its seven parts.</summary>
internal sealed class DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7>>
{
    /// <summary>
    /// Same contract as the five-part key, extended through K7.
    /// </summary>
    public T1 K1 { get; set; }
    public T2 K2 { get; set; }
    public T3 K3 { get; set; }
    public T4 K4 { get; set; }
    public T5 K5 { get; set; }
    public T6 K6 { get; set; }
    public T7 K7 { get; set; }

    public object?[] Parts => [K1, K2, K3, K4, K5, K6, K7];

    public bool Equals(DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7>? other)
    {
        return other is not null
               && EqualityComparer<T1>.Default.Equals(K1, other.K1)
               && EqualityComparer<T2>.Default.Equals(K2, other.K2)
               && EqualityComparer<T3>.Default.Equals(K3, other.K3)
               && EqualityComparer<T4>.Default.Equals(K4, other.K4)
               && EqualityComparer<T5>.Default.Equals(K5, other.K5)
               && EqualityComparer<T6>.Default.Equals(K6, other.K6)
               && EqualityComparer<T7>.Default.Equals(K7, other.K7);
    }

    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7>);

    public override int GetHashCode() => HashCode.Combine(K1, K2, K3, K4, K5, K6, K7);
}

/// <summary>Group key with value equality over its eight parts.</summary>
internal sealed class DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7, T8> : IDataSourceGroupKey, IEquatable<DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7, T8>>
{
    /// <summary>
    /// Same contract as the five-part key, extended through K8.
    /// </summary>
    public T1 K1 { get; set; }
    public T2 K2 { get; set; }
    public T3 K3 { get; set; }
    public T4 K4 { get; set; }
    public T5 K5 { get; set; }
    public T6 K6 { get; set; }
    public T7 K7 { get; set; }
    public T8 K8 { get; set; }

    public object?[] Parts => [K1, K2, K3, K4, K5, K6, K7, K8];

    public bool Equals(DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7, T8>? other)
    {
        return other is not null
               && EqualityComparer<T1>.Default.Equals(K1, other.K1)
               && EqualityComparer<T2>.Default.Equals(K2, other.K2)
               && EqualityComparer<T3>.Default.Equals(K3, other.K3)
               && EqualityComparer<T4>.Default.Equals(K4, other.K4)
               && EqualityComparer<T5>.Default.Equals(K5, other.K5)
               && EqualityComparer<T6>.Default.Equals(K6, other.K6)
               && EqualityComparer<T7>.Default.Equals(K7, other.K7)
               && EqualityComparer<T8>.Default.Equals(K8, other.K8);
    }

    public override bool Equals(object? obj) => Equals(obj as DataSourceGroupKey<T1, T2, T3, T4, T5, T6, T7, T8>);

    public override int GetHashCode() => HashCode.Combine(K1, K2, K3, K4, K5, K6, K7, K8);
}
