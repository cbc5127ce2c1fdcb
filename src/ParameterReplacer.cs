/*
 * Rewrites an expression so that every use of one parameter instance is replaced by another
 * expression, letting a body written for one lambda be placed inside another.
 */
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Internal expression builder: substitutes one expression node for a
/// parameter, so expressions built against different parameters can be
/// combined into a single lambda.
/// </summary>
internal sealed class ParameterReplacer : ExpressionVisitor
{
    private readonly ParameterExpression _from;
    private readonly Expression _to;

    private ParameterReplacer(ParameterExpression from, Expression to)
    {
        _from = from;
        _to = to;
    }

    public static Expression Replace(Expression body, ParameterExpression from, Expression to)
        => ReferenceEquals(from, to) ? body : new ParameterReplacer(from, to).Visit(body);

    /// <summary>
    /// Matching is by reference: a different parameter with the same name and type is left in
    /// place.
    /// </summary>
    protected override Expression VisitParameter(ParameterExpression node)
        => ReferenceEquals(node, _from) ? _to : base.VisitParameter(node);
}
