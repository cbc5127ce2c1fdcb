/*
 * Avoids a copy for List<T> and arrays, which already are read-only lists.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Exposes a list as a read-only list, copying only when the concrete list is
/// not already one.
/// </summary>
internal static class ReadOnlyLists
{
    public static IReadOnlyList<T> Of<T>(IList<T> list)
        => list as IReadOnlyList<T> ?? list.ToList();
}
