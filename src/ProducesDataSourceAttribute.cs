/*
 * An action-method attribute that MVC applies as an action model convention. It adds two
 * response-type filters, so API description reports a 200 body of DataSourceResult over the given
 * row type and a 400 problem-details body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Records, for OpenAPI and other tooling, that an action returns a <see cref="DataSourceResult{TRow}"/> carrying
/// rows of <see cref="RowType"/> and may answer <c>400 Bad Request</c> with a problem-details body.
/// </summary>
/// <remarks>
/// The attribute is metadata only; it never alters the response. As an action model convention it adds
/// the matching response-type metadata to the action's filters.
/// The constructor argument is the row shape <c>T</c> of the <c>DataSourceResult&lt;T&gt;</c> being described.
/// </remarks>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class ProducesDataSourceAttribute : Attribute, IActionModelConvention
{
    /// <summary>Initializes a new instance that describes an action returning rows of <paramref name="rowType"/>.</summary>
    /// <param name="rowType">The row shape <c>T</c>.</param>
    public ProducesDataSourceAttribute(Type rowType)
    {
        // A null row type is rejected when the attribute is constructed, because Apply builds a
        // closed generic type from it.
        ArgumentNullException.ThrowIfNull(rowType);
        RowType = rowType;
    }

    /// <summary>The row shape carried by the described <see cref="DataSourceResult{TRow}"/>.</summary>
    public Type RowType { get; }

    /// <inheritdoc />
    public void Apply(ActionModel action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // API description reads response metadata from the action's filters.
        action.Filters.Add(new ProducesResponseTypeAttribute(typeof(DataSourceResult<>).MakeGenericType(RowType), StatusCodes.Status200OK));
        // The 400 entry names the same application/problem+json content type that
        // DataSourceProblemActionResult writes.
        action.Filters.Add(new ProducesResponseTypeAttribute(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest, "application/problem+json"));
    }
}
