/*
 * Fluent configuration over one field: each method changes the field's flags or operator set and
 * returns the builder for chaining.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>Configures what a request may do with a mapped <see cref="DataSourceField"/>.</summary>
public class DataSourceFieldBuilder
{
    internal DataSourceFieldBuilder(DataSourceField field)
    {
        Field = field;
    }

    /// <summary>The field being configured.</summary>
    public DataSourceField Field { get; }

    /// <summary>Allows or forbids sorting by the field.</summary>
    public DataSourceFieldBuilder Sortable(bool sortable = true)
    {
        Field.IsSortable = sortable;
        return this;
    }

    /// <summary>Allows or forbids filtering by the field.</summary>
    public DataSourceFieldBuilder Filterable(bool filterable = true)
    {
        Field.IsFilterable = filterable;
        return this;
    }

    /// <summary>Forbids grouping by the field.</summary>
    public DataSourceFieldBuilder NotGroupable()
    {
        Field.IsGroupable = false;
        return this;
    }

    /// <summary>Forbids aggregating the field.</summary>
    public DataSourceFieldBuilder NotAggregatable()
    {
        Field.IsAggregatable = false;
        return this;
    }

    /// <summary>Restricts the field's filter operators to <paramref name="operators"/>.</summary>
    /// <exception cref="ArgumentException">An operator does not apply to the field's kind of value.</exception>
    public DataSourceFieldBuilder Operators(params string[] operators)
    {
        ArgumentNullException.ThrowIfNull(operators);

        var supported = DataSourceFilterOperator.For(Field.Kind);
        var allowed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var @operator in operators)
        {
            // Operators are compared after trimming and lowercasing, so case and surrounding
            // spaces don't matter, and the stored form is lowercase.
            var normalized = @operator?.Trim().ToLowerInvariant() ?? string.Empty;
            // An operator the field's kind doesn't support throws before the field is touched, so
            // a failed call leaves the previous operators in place.
            if (!supported.Contains(normalized))
            {
                throw new ArgumentException(
                    $"The operator '{@operator}' cannot apply to {Field.Name} ({Field.Kind}).", nameof(operators));
            }

            // The set collapses duplicates.
            allowed.Add(normalized);
        }

        // The given operators replace the current set rather than narrowing it, so an empty call
        // leaves no allowed operators.
        Field.Operators = allowed;
        return this;
    }
}
