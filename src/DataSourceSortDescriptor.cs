namespace Talrenia.AspNetCore.DataSource;

/// <summary>A request sort terminal in its wire representation.</summary>
public class DataSourceSortDescriptor
{
    /// <summary>Gets or sets the sort field. The empty default never resolves.</summary>
    public string Field { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether the field sorts descending.</summary>
    public bool Descending { get; set; }
}
