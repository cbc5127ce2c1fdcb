/*
 * ValueParameter builds a closed ValueHolder of the target type around the converted value and
 * returns a read of its Value property.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Internal expression builder: holds a filter literal so that it is read
/// through a member of a constant rather than embedded as a bare constant.
/// </summary>
internal sealed class ValueHolder<TValue>(TValue value)
{
    public TValue Value { get; } = value;
}

/// <summary>
/// Internal expression builder: typed value source for a filter's comparison.
/// </summary>
internal static class ValueParameter
{
    public static Expression Create(object? value, Type type)
    {
        var holder = Activator.CreateInstance(typeof(ValueHolder<>).MakeGenericType(type), value);
        // The property is resolved on the constant's closed holder type; nameof only supplies the
        // name.
        return Expression.Property(Expression.Constant(holder), nameof(ValueHolder<object>.Value));
    }
}
