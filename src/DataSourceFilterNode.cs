/*
 * A mutable filter tree node that is either a group, when Logic has a value, or a single
 * condition; each factory fills only the properties of its kind. ValueKind records how the
 * incoming value was typed, which the builder uses to decide between a null test, a string
 * comparison and a conversion.
 */
namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// A filter tree node: a group (logic and child nodes) or a condition (field, operator, value).
/// </summary>
public class DataSourceFilterNode
{
    public DataSourceFilterLogic? Logic { get; set; }

    public List<DataSourceFilterNode>? Children { get; set; }

    public string? Field { get; set; }

    public string? Operator { get; set; }

    public string? Value { get; set; }

    /// <summary>What the wire <see cref="Value"/> turned out to be.</summary>
    public DataSourceFilterValueKind ValueKind { get; set; }

    /// <summary>
    /// Logic alone decides the kind: a node with both Logic and Field set is treated as a group,
    /// and its Field is ignored.
    /// </summary>
    public bool IsComposite => Logic.HasValue;

    public static DataSourceFilterNode Composite(DataSourceFilterLogic logic,
        List<DataSourceFilterNode> children) => new() { Logic = logic, Children = children };

    public static DataSourceFilterNode Condition(string field, string op, string? value,
        DataSourceFilterValueKind valueKind) =>
        new() { Field = field, Operator = op, Value = value, ValueKind = valueKind };
}
