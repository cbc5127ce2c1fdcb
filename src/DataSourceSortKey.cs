/*
 * Pairs a DataSourceField object with a sort direction, unlike DataSourceSortDescriptor, which
 * carries the field as a wire-format string; both values are fixed at construction.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>A resolved sort key.</summary>
public class DataSourceSortKey
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DataSourceSortKey"/> class.
    /// </summary>
    /// <param name="field">The field.</param>
    /// <param name="descending">A value indicating whether the field sorts descending.</param>
    /// <exception cref="ArgumentNullException"/>
    public DataSourceSortKey(DataSourceField field, bool descending)
    {
        // A null field throws here, so Field is never null on a constructed key.
        Field = field ?? throw new ArgumentNullException(nameof(field));
        Descending = descending;
    }

    /// <summary>Gets the field.</summary>
    public DataSourceField Field { get; }

    /// <summary>Gets a value indicating whether the field sorts descending.</summary>
    public bool Descending { get; }
}
