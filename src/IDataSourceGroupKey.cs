/*
 * Exposes a nested group's composite key as an untyped array of nullable parts.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Key of a nested group (one part per grouping member); its <see cref="Parts"/>
/// hold this level's key first, followed by those of deeper levels.
/// </summary>
internal interface IDataSourceGroupKey
{
    object?[] Parts { get; }
}
