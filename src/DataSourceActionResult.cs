/*
 * A 200 result that writes a DataSourceResult as UTF-8 JSON, with serializer settings derived from
 * the host's MVC JSON options.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>A <c>200 OK</c> action result that serializes a <see cref="DataSourceResult{TRow}"/> to JSON.</summary>
/// <typeparam name="TRow">The shape of the result rows.</typeparam>
/// <param name="value">The result to serialize.</param>
internal sealed class DataSourceActionResult<TRow>(DataSourceResult<TRow> value) : ActionResult, IStatusCodeActionResult
{
    /// <summary>The result that is serialized to the response body.</summary>
    public DataSourceResult<TRow> Value { get; } = value;

    /// <inheritdoc />
    public int? StatusCode => StatusCodes.Status200OK;

    /// <inheritdoc />
    public override Task ExecuteResultAsync(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var http = context.HttpContext;
        // This is null when the request has no service provider or no MVC JSON options, and
        // DataSourceJson.For then receives null.
        var jsonOptions = http.RequestServices?.GetService<IOptions<JsonOptions>>()?.Value.JsonSerializerOptions;

        // The status is set before writing, since headers go out with the first body bytes.
        http.Response.StatusCode = StatusCodes.Status200OK;
        // RequestAborted stops the write when the client disconnects.
        return http.Response.WriteAsJsonAsync(
            Value,
            DataSourceJson.For(jsonOptions),
            contentType: "application/json; charset=utf-8",
            cancellationToken: http.RequestAborted);
    }
}
