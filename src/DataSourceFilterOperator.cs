/*
 * Names the sixteen filter operators as lowercase strings and groups them into fixed sets: all
 * operators, the unary ones, and one permitted set for each family of field kind. For maps a field
 * kind to its set. Strings get text and empty tests, booleans, GUIDs and enums get only equality
 * and null tests, and every other kind also gets ordering. All sets compare ordinally, which works
 * because the builder lowers the client's operator before the lookup.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>The filter-operator set that each field type supports.</summary>
public static class DataSourceFilterOperator
{
    public const string Eq = "eq";
    public const string Neq = "neq";
    public const string Lt = "lt";
    public const string Lte = "lte";
    public const string Gt = "gt";
    public const string Gte = "gte";
    public const string Contains = "contains";
    public const string DoesNotContain = "doesnotcontain";
    public const string StartsWith = "startswith";
    public const string EndsWith = "endswith";
    public const string IsNull = "isnull";
    public const string IsNotNull = "isnotnull";
    public const string IsEmpty = "isempty";
    public const string IsNotEmpty = "isnotempty";
    public const string IsNullOrEmpty = "isnullorempty";
    public const string IsNotNullOrEmpty = "isnotnullorempty";

    /// <summary>
    /// Any kind not named here falls to the ordered set.
    /// </summary>
    public static IReadOnlySet<string> For(DataSourceValueKind kind) => kind switch
    {
        DataSourceValueKind.String => ForStrings,
        DataSourceValueKind.Boolean or DataSourceValueKind.Guid or DataSourceValueKind.Enum => ForUnordered,
        _ => ForOrdered,
    };

    /// <summary>Every operator a filter may use.</summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Eq, Neq, Lt, Lte, Gt, Gte, Contains, DoesNotContain, StartsWith, EndsWith,
        IsNull, IsNotNull, IsEmpty, IsNotEmpty, IsNullOrEmpty, IsNotNullOrEmpty
    };

    /// <summary>The null/empty operators, which take no value.</summary>
    public static IReadOnlySet<string> Unary { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        IsNull, IsNotNull, IsEmpty, IsNotEmpty, IsNullOrEmpty, IsNotNullOrEmpty
    };

    /// <summary>
    /// For returns these shared instances, so every string field sees the same set.
    /// </summary>
    public static IReadOnlySet<string> ForStrings { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Eq, Neq, Contains, DoesNotContain, StartsWith, EndsWith,
        IsNull, IsNotNull, IsEmpty, IsNotEmpty, IsNullOrEmpty, IsNotNullOrEmpty
    };

    public static IReadOnlySet<string> ForOrdered { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Eq, Neq, Lt, Lte, Gt, Gte, IsNull, IsNotNull
    };

    /// <summary>
    /// Only equality and null tests, because these kinds have no meaningful order.
    /// </summary>
    public static IReadOnlySet<string> ForUnordered { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Eq, Neq, IsNull, IsNotNull
    };
}
