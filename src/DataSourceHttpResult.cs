/*
 * An IResult that writes a data source result as a 200 JSON response. It uses the application's
 * configured JSON options when the request's services provide them and web defaults otherwise. The
 * metadata interfaces expose the status, content type and value, so the result can be inspected
 * without executing it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Talrenia.AspNetCore.DataSource;

internal sealed class DataSourceHttpResult<TRow> : IResult, IStatusCodeHttpResult, IContentTypeHttpResult, IValueHttpResult, IValueHttpResult<DataSourceResult<TRow>>
{
    public DataSourceHttpResult(DataSourceResult<TRow> value)
    {
        Value = value;
    }

    public DataSourceResult<TRow> Value { get; }

    object? IValueHttpResult.Value => Value;

    public int StatusCode => StatusCodes.Status200OK;

    int? IStatusCodeHttpResult.StatusCode => StatusCode;

    public string ContentType => "application/json; charset=utf-8";

    string? IContentTypeHttpResult.ContentType => ContentType;

    public Task ExecuteAsync(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        // RequestServices or the options service may be absent, for example on a bare HttpContext;
        // the null then falls through to DataSourceJson's web defaults.
        JsonSerializerOptions? application = httpContext.RequestServices?
            .GetService<IOptions<JsonOptions>>()?.Value.SerializerOptions;
        JsonSerializerOptions serializerOptions = DataSourceJson.For(application);

        // The status is set before the body is written, because headers go out once writing
        // begins.
        httpContext.Response.StatusCode = StatusCode;

        // The application's configured serializer options are honoured, bar its dictionary key policy.
        return httpContext.Response.WriteAsJsonAsync(Value, serializerOptions, ContentType, httpContext.RequestAborted);
    }
}
