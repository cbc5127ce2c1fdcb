/*
 * JSON helpers shared by the HTTP results. They pick serializer options that leave dictionary keys
 * as written, and they turn a request exception's errors into the dictionary that a validation
 * problem takes.
 */
using System.Text.Json;

namespace Talrenia.AspNetCore.DataSource;

internal static class DataSourceJson
{
    /// <summary>
    /// Web defaults used when the application configures no serializer options.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the application's options, or, when they carry a dictionary key policy, a cached
    /// copy of them without it, so dictionary keys are written as they are.
    /// </summary>
    public static JsonSerializerOptions For(JsonSerializerOptions? application)
    {
        // A null falls back to Default, which has no dictionary key policy, so Default is returned
        // as it is.
        application ??= Default;
        if (application.DictionaryKeyPolicy is null)
        {
            return application;
        }

        // GetValue builds the copy once per options instance and hands back the same copy
        // afterwards, so no response pays for a new options object; with a camelCase key policy
        // the copy writes a key "Total" as "Total", not "total".
        return Copies.GetValue(application, static source => new JsonSerializerOptions(source)
        {
            DictionaryKeyPolicy = null,
        });
    }

    /// <summary>Copied per distinct application options, weakly keyed so they are collected with them.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> Copies = new();

    /// <summary>
    /// Copies the exception's errors into an ordinal dictionary for the validation problem.
    /// </summary>
    public static Dictionary<string, string[]> Errors(DataSourceRequestException exception)
    {
        // The ordinal comparer keeps error members that differ only in case as separate entries.
        return exception.Errors.ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);
    }
}
