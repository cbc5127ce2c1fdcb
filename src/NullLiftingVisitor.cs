/*
 * Rewrites a predicate body so that each member read through a possibly-null value yields null
 * instead of throwing. Lift is the only entry point: it visits the body once, rewriting inner
 * member chains first so that each outer read sees its already-lifted source.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Turns a member-access filter predicate built from a bare lambda parameter
/// into a null-propagating one. Every property or field read through a
/// non-row expression that can be null is guarded by a null test, with a value
/// type result converted to its nullable form: for example
/// <c>row.Owner.Score</c> becomes
/// <c>row.Owner == null ? (int?)null : (int?)row.Owner.Score</c>.
/// </summary>
internal sealed class NullLiftingVisitor : ExpressionVisitor
{
    private readonly ParameterExpression _row;

    private NullLiftingVisitor(ParameterExpression row)
    {
        _row = row;
    }

    public static Expression Lift(Expression body, ParameterExpression row)
        => new NullLiftingVisitor(row).Visit(body);

    protected override Expression VisitMember(MemberExpression node)
    {
        if (node.Expression is null)
            return node;

        var target = Visit(node.Expression);
        // The row parameter itself is never null-tested, and a non-nullable struct source cannot
        // be null, so these reads stay unguarded.
        if (ReferenceEquals(target, _row) || !CanBeNull(target.Type))
            return node.Update(target);

        // A source that was lifted to a nullable type is read through its
        // Value under the guard.
        var receiver = target.Type != node.Expression.Type
            ? Expression.Property(target, "Value")
            : target;

        var access = Expression.MakeMemberAccess(receiver, node.Member);
        // The lifted result may change type, e.g. from int to int?, so whatever the body is
        // compared against must use the lifted type.
        var liftType = CanBeNull(node.Type) ? node.Type : typeof(Nullable<>).MakeGenericType(node.Type);
        return Expression.Condition(
            Expression.Equal(target, Expression.Constant(null, target.Type)),
            Expression.Constant(null, liftType),
            access.Type == liftType ? access : Expression.Convert(access, liftType));
    }

    private static bool CanBeNull(Type type)
        => !type.IsValueType || Nullable.GetUnderlyingType(type) is not null;
}
