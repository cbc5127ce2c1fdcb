/*
 * Selects how a filter literal is parsed: the value converter switches on this kind.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Classifies field values used by filtering semantics.
/// </summary>
public enum DataSourceValueKind
{
    String,
    Boolean,
    Number,
    Guid,
    Enum,
    DateTime,
    DateTimeOffset,
    DateOnly,
    TimeOnly,
}
