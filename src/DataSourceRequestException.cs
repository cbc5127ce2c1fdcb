/*
 * Reports a request that failed validation, keeping its errors grouped by request property and
 * putting all of them into the message text.
 */
using System.Linq;
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Represents a request parsing failure.
/// </summary>
public class DataSourceRequestException : Exception
{
    /// <summary>
    /// Initializes a new exception with query string validation errors.
    /// </summary>
    public DataSourceRequestException(IReadOnlyDictionary<string, string[]> errors)
        : base(BuildMessage(errors))
    {
        Errors = errors;
    }

    /// <summary>
    /// Gets request validation errors keyed by request property.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> Errors { get; }

    private static string BuildMessage(IReadOnlyDictionary<string, string[]> errors)
    {
        // The null check sits here because BuildMessage runs as a base-constructor argument,
        // before the constructor body.
        ArgumentNullException.ThrowIfNull(errors);

        // For instance, {"page": ["a", "b"]} gives "page: a b".
        var details = errors.Select(error => $"{error.Key}: {string.Join(" ", error.Value)}");
        return "The data source request is invalid. " + string.Join("; ", details);
    }
}
