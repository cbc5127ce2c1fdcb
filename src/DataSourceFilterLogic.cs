/*
 * Chooses whether combined filter clauses must all match or any.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Logic combining filter clauses.
/// </summary>
public enum DataSourceFilterLogic
{
    And,
    Or,
}
