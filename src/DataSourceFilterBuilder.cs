/*
 * Turns a filter tree into one Expression<Func<T, bool>> over a single shared parameter, recursing
 * through groups and building each condition from its mapped field. Groups fold their children
 * left to right with OrElse or AndAlso. A condition is rejected unless its field is mapped and
 * filterable and its operator is in the field's operator set. Unary operators become null and
 * empty tests, string fields get string method calls with optional lowering, and other kinds get
 * comparisons against a converted value. The first failure stops the whole build and returns its
 * message through error, with a null predicate.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Builds the LINQ predicate for a filter tree against the model, so the query — EF Core's
/// included — translates it to SQL. Field names are checked against the field map, never trusted.
/// </summary>
public static class DataSourceFilterBuilder
{
    public static bool TryBuild<T>(DataSourceFilterNode node, DataSourceFieldMap<T> map,
        DataSourceOptions options, bool linqToObjects,
        out Expression<Func<T, bool>>? predicate, out string? error)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(map);

        // Every condition shares this one parameter, so all field bodies refer to the same lambda
        // input; a separate parameter per condition would leave them unbound in the final lambda.
        var parameter = Expression.Parameter(typeof(T), "x");
        // A null options falls back to a default DataSourceOptions.
        var body = BuildNode(node, map, options ?? new DataSourceOptions(), linqToObjects, parameter, out error);
        predicate = body is null ? null : Expression.Lambda<Func<T, bool>>(body, parameter);
        return body is not null;
    }

    private static Expression? BuildNode<T>(DataSourceFilterNode node, DataSourceFieldMap<T> map,
        DataSourceOptions options, bool linqToObjects, ParameterExpression parameter, out string? error)
    {
        if (!node.IsComposite)
            return BuildCondition(node, map, options, linqToObjects, parameter, out error);

        // A group whose child list is null or empty fails, rather than matching everything or
        // nothing.
        if (node.Children is not { Count: > 0 })
        {
            error = "A filter group has no conditions.";
            return null;
        }

        Expression? combined = null;
        foreach (var child in node.Children)
        {
            var body = BuildNode(child, map, options, linqToObjects, parameter, out error);
            // The child's error is already in the out parameter, so returning here stops at the
            // first bad condition without building the rest.
            if (body is null)
                return null;

            // Folds left: three Or children A, B, C give OrElse(OrElse(A, B), C); any Logic other
            // than Or combines with AndAlso.
            combined = combined is null ? body
                : node.Logic == DataSourceFilterLogic.Or ? Expression.OrElse(combined, body)
                : Expression.AndAlso(combined, body);
        }

        // Set again because the compiler cannot prove the loop ran, even though the last child
        // already left it null.
        error = null;
        return combined;
    }

    private static Expression? BuildCondition<T>(DataSourceFilterNode node, DataSourceFieldMap<T> map,
        DataSourceOptions options, bool linqToObjects, ParameterExpression parameter, out string? error)
    {
        if (!map.TryGetField(node.Field, out var field) || !field.IsFilterable)
        {
            error = "Filtering by this field is not supported.";
            return null;
        }

        // Lowering makes operator matching case-insensitive; a missing operator becomes the empty
        // string, which no set contains, so the next check fails it.
        var op = node.Operator?.ToLowerInvariant() ?? string.Empty;
        if (!field.Operators.Contains(op))
        {
            error = $"The operator '{op}' is not supported for {field.Name}.";
            return null;
        }

        var member = field.Body(parameter, linqToObjects);
        var memberType = member.Type;
        // Reference types and Nullable<T> can hold null; a plain value type cannot.
        var isNullable = !memberType.IsValueType || Nullable.GetUnderlyingType(memberType) is not null;

        // For a plain value type the null test is the constant false, so isnull on an int field
        // matches no rows and isnotnull matches all of them.
        var isNull = isNullable
            ? Expression.Equal(member, Expression.Constant(null, memberType))
            : (Expression)Expression.Constant(false);
        var isNotNull = isNullable
            ? Expression.NotEqual(member, Expression.Constant(null, memberType))
            : (Expression)Expression.Constant(true);

        // Unary operators take no argument.
        if (DataSourceFilterOperator.Unary.Contains(op))
        {
            error = null;

            if (op == DataSourceFilterOperator.IsNull)
                return isNull;
            if (op == DataSourceFilterOperator.IsNotNull)
                return isNotNull;

            // Comparing with a string constant requires a string member; Expression.Equal throws
            // for any other member type.
            var isEmpty = Expression.Equal(member, Expression.Constant(string.Empty, typeof(string)));
            var isNotEmpty = Expression.NotEqual(member, Expression.Constant(string.Empty, typeof(string)));

            return op switch
            {
                DataSourceFilterOperator.IsEmpty => isEmpty,
                DataSourceFilterOperator.IsNotEmpty => Expression.OrElse(isNull, isNotEmpty),
                DataSourceFilterOperator.IsNullOrEmpty => Expression.OrElse(isNull, isEmpty),
                _ => Expression.AndAlso(isNotNull, isNotEmpty)
            };
        }

        // eq / neq without a value compare against null.
        if (node.ValueKind is DataSourceFilterValueKind.Null or DataSourceFilterValueKind.Undefined
            && op is DataSourceFilterOperator.Eq or DataSourceFilterOperator.Neq)
        {
            error = null;
            return op == DataSourceFilterOperator.Eq ? isNull : isNotNull;
        }

        // A condition without a value fails here for any other operator, such as lt or contains.
        if (node.ValueKind is DataSourceFilterValueKind.Null or DataSourceFilterValueKind.Undefined)
        {
            error = $"The operator '{op}' needs a value for {field.Name}.";
            return null;
        }

        // String fields take the string path; every other kind goes through value conversion and
        // comparison.
        return field.Kind == DataSourceValueKind.String
            ? StringCondition(node, field, member, op, isNull, isNotNull, options, linqToObjects, out error)
            : ValueCondition(node, field, member, op, out error);
    }

    private static Expression? StringCondition(DataSourceFilterNode node, DataSourceField field,
        Expression member, string op, Expression isNull, Expression isNotNull,
        DataSourceOptions options, bool linqToObjects, out string? error)
    {
        // A string field accepts only a string value; a value of any other kind is refused, not
        // converted.
        if (node.ValueKind != DataSourceFilterValueKind.Quoted)
        {
            error = $"{field.Name} must be compared with a quoted string.";
            return null;
        }

        // A null value searches for the empty string, so contains with it matches every non-null
        // row.
        var pattern = node.Value ?? string.Empty;
        var comparand = member;

        if (options.LowerCaseStrings)
        {
            // Both sides are lowered, so the pattern "ABC" matches "abc"; the pattern is lowered
            // once here, the member once per row.
            pattern = pattern.ToLowerInvariant();
            // In memory the invariant lowering avoids culture effects; SQL providers translate
            // ToLower but not ToLowerInvariant.
            comparand = Expression.Call(member, linqToObjects ? ToLowerInvariantMethod : ToLowerMethod);
        }

        var value = ValueParameter.Create(pattern, typeof(string));
        error = null;

        // Each positive test runs its null check first, and each negative test lets null through
        // first; the short-circuit keeps in-memory evaluation from calling string methods on a
        // null member, and makes neq and doesnotcontain match null rows.
        return op switch
        {
            DataSourceFilterOperator.Eq => Expression.AndAlso(isNotNull,
                Expression.Equal(comparand, value)),
            DataSourceFilterOperator.Neq => Expression.OrElse(isNull,
                Expression.NotEqual(comparand, value)),
            DataSourceFilterOperator.Contains => Expression.AndAlso(isNotNull,
                Expression.Call(comparand, ContainsMethod, value)),
            DataSourceFilterOperator.DoesNotContain => Expression.OrElse(isNull,
                Expression.Not(Expression.Call(comparand, ContainsMethod, value))),
            DataSourceFilterOperator.StartsWith => Expression.AndAlso(isNotNull,
                Expression.Call(comparand, StartsWithMethod, value)),
            _ => Expression.AndAlso(isNotNull, Expression.Call(comparand, EndsWithMethod, value))
        };
    }

    private static Expression? ValueCondition(DataSourceFilterNode node, DataSourceField field,
        Expression member, string op, out string? error)
    {
        // The value is converted to the underlying type, so an int? field takes an int value.
        var memberType = Nullable.GetUnderlyingType(member.Type) ?? member.Type;

        if (!FilterValueConverter.TryConvert(node, field, memberType, out var value, out error))
            return null;

        // For an int? member the int value is converted to int?, since Expression.Equal and the
        // comparison builders throw when the operand types differ.
        Expression constant = ValueParameter.Create(value, memberType);
        if (constant.Type != member.Type)
            constant = Expression.Convert(constant, member.Type);

        // In memory a nullable comparison is lifted, so a null field value fails eq, lt and gt
        // against any value and passes neq.
        return op switch
        {
            DataSourceFilterOperator.Eq => Expression.Equal(member, constant),
            DataSourceFilterOperator.Neq => Expression.NotEqual(member, constant),
            DataSourceFilterOperator.Lt => Expression.LessThan(member, constant),
            DataSourceFilterOperator.Lte => Expression.LessThanOrEqual(member, constant),
            DataSourceFilterOperator.Gt => Expression.GreaterThan(member, constant),
            _ => Expression.GreaterThanOrEqual(member, constant)
        };
    }

    /// <summary>
    /// The empty parameter list picks the no-argument, culture-sensitive overload; all these
    /// methods are resolved once per process.
    /// </summary>
    private static readonly MethodInfo ToLowerMethod =
        typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;

    private static readonly MethodInfo ToLowerInvariantMethod =
        typeof(string).GetMethod(nameof(string.ToLowerInvariant), Type.EmptyTypes)!;

    /// <summary>
    /// The string parameter type pins Contains(string) rather than the char overload; StartsWith
    /// and EndsWith are pinned the same way.
    /// </summary>
    private static readonly MethodInfo ContainsMethod =
        typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;

    private static readonly MethodInfo StartsWithMethod =
        typeof(string).GetMethod(nameof(string.StartsWith), [typeof(string)])!;

    private static readonly MethodInfo EndsWithMethod =
        typeof(string).GetMethod(nameof(string.EndsWith), [typeof(string)])!;
}
