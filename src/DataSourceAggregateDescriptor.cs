namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// A single aggregate to compute: apply <see cref="Function"/> to the mapped field <see cref="Field"/>.
/// </summary>
/// <remarks>
/// The field is named by its name in the query's <see cref="DataSourceFieldMap{T}"/>.
/// </remarks>
public class DataSourceAggregateDescriptor
{
    /// <summary>How to fold the field's values.</summary>
    public DataSourceAggregateFunction Function { get; set; }

    /// <summary>The name of a field in the query's <see cref="DataSourceFieldMap{T}"/>.</summary>
    public string Field { get; set; } = string.Empty;
}
