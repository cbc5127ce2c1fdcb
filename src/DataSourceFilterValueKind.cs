namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Lexical category of a filter clause value. Backends should use this instead
/// of inspecting string text or quote delimiters.
/// </summary>
public enum DataSourceFilterValueKind
{
    /// <summary>
    /// Literal delimited by single quotes.
    /// </summary>
    Quoted,

    /// <summary>
    /// Literal written without delimiters.
    /// </summary>
    Bare,

    /// <summary>
    /// Literal tagged as a date or time with the
    /// <c>datetime'YYYY-MM-DDTHH-mm-ss'</c> marker.
    /// </summary>
    DateTime,

    /// <summary>
    /// The <c>null</c> filter literal.
    /// </summary>
    Null,

    /// <summary>
    /// The <c>undefined</c> filter literal.
    /// </summary>
    Undefined,
}
