/*
 * A 400 result that turns keyed error messages into a ValidationProblemDetails body served as
 * application/problem+json. When the host registers a ProblemDetailsFactory, the errors are routed
 * through a model-state dictionary so the factory adds its usual fields. Otherwise the dictionary
 * is wrapped directly.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>A <c>400 Bad Request</c> result that carries a validation-problem payload of request errors.</summary>
/// <remarks>
/// The body is a <c>ValidationProblemDetails</c> built from the errors, written with the
/// <c>application/problem+json</c> content type.
/// </remarks>
/// <param name="errors">The error messages keyed by the request member they concern.</param>
internal sealed class DataSourceProblemActionResult(Dictionary<string, string[]> errors) : ActionResult, IStatusCodeActionResult
{
    private readonly Dictionary<string, string[]> _errors = errors;

    /// <inheritdoc />
    public int? StatusCode => StatusCodes.Status400BadRequest;

    /// <inheritdoc />
    public override Task ExecuteResultAsync(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Prefer the host's ProblemDetailsFactory so it shapes the payload exactly as a model-state
        // ValidationProblemDetails; fall back to an equivalent object when none is registered.
        var problemFactory = context.HttpContext.RequestServices?.GetService<ProblemDetailsFactory>();

        ValidationProblemDetails problem;
        if (problemFactory is not null)
        {
            // Each message is added separately under its key, so a key with two messages yields
            // one entry holding both.
            var modelState = new ModelStateDictionary();
            foreach (var (name, messages) in _errors)
            {
                foreach (var message in messages)
                {
                    modelState.AddModelError(name, message);
                }
            }

            problem = problemFactory.CreateValidationProblemDetails(
                context.HttpContext, modelState, StatusCodes.Status400BadRequest);
        }
        else
        {
            // The fallback carries only the errors and the status.
            problem = new ValidationProblemDetails(_errors) { Status = StatusCodes.Status400BadRequest };
        }

        // Running through ObjectResult lets the host's output formatters serialize the problem,
        // and restricting ContentTypes makes the response problem+json instead of plain JSON.
        var result = new ObjectResult(problem) { StatusCode = StatusCodes.Status400BadRequest };
        result.ContentTypes.Add("application/problem+json");
        return result.ExecuteResultAsync(context);
    }
}
