/*
 * Chooses whether a sort on an undeclared member is skipped or rejected.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Sorting behavior for a member that is not declared sortable.
/// </summary>
public enum DataSourceUnknownSortBehavior
{
    Ignore,
    BadRequest,
}
