/*
 * A field pairs a request-facing name with a selector lambda and a value kind derived from the
 * selector's type. The kind decides which aggregate functions apply and seeds the default operator
 * set. A builder may later narrow that set and change the permission flags. Body rebinds the
 * selector's body to the caller's parameter, optionally using a null-lifted form that is computed
 * once and cached.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>A mapped member that a request may sort, filter, group or aggregate by.</summary>
public class DataSourceField
{
    private Expression? _liftedBody;

    /// <summary>Whether a request may sort by this field.</summary>
    public bool IsSortable { get; internal set; } = true;

    /// <summary>Whether a request may filter by this field.</summary>
    public bool IsFilterable { get; internal set; } = true;

    /// <summary>Whether a request may group by this field.</summary>
    public bool IsGroupable { get; internal set; } = true;

    /// <summary>Whether a request may aggregate this field.</summary>
    public bool IsAggregatable { get; internal set; } = true;

    internal DataSourceField(string name, LambdaExpression selector, DataSourceValueKind kind)
    {
        Name = name;
        Selector = selector;
        Kind = kind;
        // Operators start as every operator the kind allows.
        Operators = DataSourceFilterOperator.For(kind);
    }

    /// <summary>The name a request uses for this field.</summary>
    public string Name { get; }

    /// <summary>Selects the field's value from an entity.</summary>
    public LambdaExpression Selector { get; }

    /// <summary>The type of the field's value.</summary>
    public Type ValueType => Selector.ReturnType;

    /// <summary>The kind of the field's value.</summary>
    public DataSourceValueKind Kind { get; }

    /// <summary>Whether <paramref name="function"/> can be applied to this field's kind of value.</summary>
    public bool Supports(DataSourceAggregateFunction function) => function switch
    {
        DataSourceAggregateFunction.Count => true,
        DataSourceAggregateFunction.Sum or DataSourceAggregateFunction.Average => Kind == DataSourceValueKind.Number,
        DataSourceAggregateFunction.Min or DataSourceAggregateFunction.Max => Kind is DataSourceValueKind.String
            or DataSourceValueKind.Number
            or DataSourceValueKind.DateTime
            or DataSourceValueKind.DateTimeOffset
            or DataSourceValueKind.DateOnly
            or DataSourceValueKind.TimeOnly,
        _ => false,
    };

    /// <summary>The filter operators a request may use on this field.</summary>
    public IReadOnlySet<string> Operators { get; internal set; }

    /// <summary>The selector's body over <paramref name="parameter"/>, optionally with null-safe member access.</summary>
    internal Expression Body(ParameterExpression parameter, bool liftNulls)
    {
        var body = Selector.Body;
        if (liftNulls)
        {
            // The lifted body is built on first use and reused by later calls.
            body = _liftedBody ??= NullLiftingVisitor.Lift(Selector.Body, Selector.Parameters[0]);
        }

        // Rebinding lets the body be inlined into another lambda, such as the aggregate builder's
        // x parameter.
        return ParameterReplacer.Replace(body, Selector.Parameters[0], parameter);
    }

    /// <summary>The kind of value a type holds, or <c>null</c> when the type is not supported.</summary>
    internal static DataSourceValueKind? KindOf(Type type)
    {
        // Nullable wrappers are unwrapped, so int? and int are both Number.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;

        if (underlying == typeof(string))
        {
            return DataSourceValueKind.String;
        }

        if (underlying == typeof(bool))
        {
            return DataSourceValueKind.Boolean;
        }

        if (underlying == typeof(Guid))
        {
            return DataSourceValueKind.Guid;
        }

        // Enums are tested before the numeric range because Type.GetTypeCode returns an enum's
        // underlying integer code, so an int-backed enum would otherwise be Number.
        if (underlying.IsEnum)
        {
            return DataSourceValueKind.Enum;
        }

        if (underlying == typeof(DateTime))
        {
            return DataSourceValueKind.DateTime;
        }

        if (underlying == typeof(DateTimeOffset))
        {
            return DataSourceValueKind.DateTimeOffset;
        }

        if (underlying == typeof(DateOnly))
        {
            return DataSourceValueKind.DateOnly;
        }

        if (underlying == typeof(TimeOnly))
        {
            return DataSourceValueKind.TimeOnly;
        }

        // The TypeCode range SByte through Decimal covers the integer types, float, double and
        // decimal. Char lies below it and gets null, as does any other type not matched above.
        return Type.GetTypeCode(underlying) is >= TypeCode.SByte and <= TypeCode.Decimal
            ? DataSourceValueKind.Number
            : null;
    }
}
