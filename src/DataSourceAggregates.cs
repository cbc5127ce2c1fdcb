/*
 * Builds the expression trees that compute aggregates and folds per-group results into totals.
 * Scalar produces a lambda over a whole IQueryable with Queryable methods. Partial produces
 * per-group value and count expressions with Enumerable methods over a grouping parameter. One
 * Accumulator per DataSourceAggregateSpec then merges those partials, keeping an average as a sum
 * plus a non-null count. Operand types are chosen so a typed overload exists and an empty Min or
 * Max yields null instead of throwing.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>An aggregate to compute, resolved against the query's <see cref="DataSourceFieldMap{T}"/>.</summary>
internal sealed class DataSourceAggregateSpec(DataSourceField field, DataSourceAggregateFunction function)
{
    public DataSourceField Field { get; } = field;
    /// <summary>
    /// MethodName is the enum name passed to Expression.Call, so each function must match a
    /// Queryable and Enumerable method; FunctionName for Sum over 'Order.Total' is
    /// 'Sum_Order-Total'.
    /// </summary>
    public DataSourceAggregateFunction Function { get; } = function;

    /// <summary>The method's name, capitalized, which is also the <c>Queryable</c>/<c>Enumerable</c> member.</summary>
    public string MethodName => Function.ToString();

    /// <summary>The aggregate's name: the method and the field, with dots replaced by hyphens.</summary>
    public string FunctionName => MethodName + '_' + Field.Name.Replace('.', '-');
}

/// <summary>Builds the expressions that compute aggregates, and combines their results.</summary>
internal static class DataSourceAggregation
{
    /// <summary>Builds a lambda that computes the aggregate over a whole query.</summary>
    public static LambdaExpression Scalar<T>(DataSourceAggregateSpec spec, bool linqToObjects)
    {
        var query = Expression.Parameter(typeof(IQueryable<T>), "q");

        // Count uses the parameterless overload, so it never reads the field and counts rows whose
        // value is null.
        if (spec.Function == DataSourceAggregateFunction.Count)
        {
            return Expression.Lambda(
                Expression.Call(typeof(Queryable), nameof(Queryable.Count), new[] { typeof(T) }, query),
                query);
        }

        var item = Expression.Parameter(typeof(T), "x");
        // linqToObjects selects the field's null-lifted body for in-memory evaluation.
        var operand = Operand(spec, spec.Field.Body(item, linqToObjects));
        // Quoting makes the selector an Expression<Func<...>> argument, the form the Queryable
        // overloads take.
        var selector = Expression.Quote(Expression.Lambda(operand, item));
        // Min and Max are generic in the result type and need the operand type as a second type
        // argument. Sum and Average are picked among their numeric overloads by the operand's
        // type, which is why Operand converts first.
        var call = IsGenericMinMax(spec.Function)
            ? Expression.Call(typeof(Queryable), spec.MethodName, new[] { typeof(T), operand.Type }, query, selector)
            : Expression.Call(typeof(Queryable), spec.MethodName, new[] { typeof(T) }, query, selector);

        return Expression.Lambda(call, query);
    }

    /// <summary>
    /// Builds the per-group expressions for an aggregate over <paramref name="grouping"/>: its value and the
    /// count that goes with it. An average is carried as a sum and the count of non-null values.
    /// </summary>
    public static (Expression Value, Expression Count) Partial<T>(DataSourceAggregateSpec spec, ParameterExpression grouping, bool linqToObjects)
    {
        // Enumerable.Count over the grouping is the group's row count, nulls included.
        var count = Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), new[] { typeof(T) }, grouping);

        if (spec.Function == DataSourceAggregateFunction.Count)
        {
            return (count, count);
        }

        var item = Expression.Parameter(typeof(T), "x");
        var body = spec.Field.Body(item, linqToObjects);

        // Per-group averages are not averaged, since groups of different sizes would be weighted
        // wrongly. For groups {2, 4} and {null, 6}, the sums are 6 and 6 with counts 2 and 1, so
        // the total is 12 / 3 = 4, not (3 + 6) / 2 = 4.5.
        if (spec.Function == DataSourceAggregateFunction.Average)
        {
            var sum = Expression.Call(
                typeof(Enumerable), nameof(Enumerable.Sum), new[] { typeof(T) },
                grouping, Expression.Lambda(AverageSumOperand(body), item));
            // A non-nullable field has no nulls, so its non-null count is the group size.
            var nonNullCount = CanBeNull(body.Type)
                ? Expression.Call(
                    typeof(Enumerable), nameof(Enumerable.Count), new[] { typeof(T) },
                    grouping, Expression.Lambda(Expression.NotEqual(body, Expression.Constant(null, body.Type)), item))
                : count;

            return (sum, nonNullCount);
        }

        var operand = Operand(spec, body);
        var selector = Expression.Lambda(operand, item);
        var call = IsGenericMinMax(spec.Function)
            ? Expression.Call(typeof(Enumerable), spec.MethodName, new[] { typeof(T), operand.Type }, grouping, selector)
            : Expression.Call(typeof(Enumerable), spec.MethodName, new[] { typeof(T) }, grouping, selector);

        return (call, count);
    }

    /// <summary>Whether the function's <c>Queryable</c>/<c>Enumerable</c> method takes the operand type as a type argument.</summary>
    private static bool IsGenericMinMax(DataSourceAggregateFunction function)
        => function is DataSourceAggregateFunction.Min or DataSourceAggregateFunction.Max;

    /// <summary>
    /// Converts a field for its aggregate: sum and average to the type they are computed in,
    /// min and max to a nullable type. Other values pass through.
    /// </summary>
    private static Expression Operand(DataSourceAggregateSpec spec, Expression body)
    {
        switch (spec.Function)
        {
            case DataSourceAggregateFunction.Sum:
            case DataSourceAggregateFunction.Average:
                // Sum runs in a type that has an overload: byte and short fields sum as int, uint
                // as long, and ulong as decimal, while a nullable field keeps a nullable sum type.
                return ConvertTo(body, SumType(Underlying(body.Type)));
            case DataSourceAggregateFunction.Min:
            case DataSourceAggregateFunction.Max:
                // Lift a non-nullable value type, so min/max of an empty set is null rather than an error.
                return body.Type.IsValueType && Nullable.GetUnderlyingType(body.Type) is null
                    ? Expression.Convert(body, typeof(Nullable<>).MakeGenericType(body.Type))
                    : body;
            default:
                return body;
        }
    }

    /// <summary>
    /// The accumulator's <c>average</c> divides by the non-null count, so its sum operands are widened
    /// to <c>long</c>, <c>double</c> or <c>decimal</c>.
    /// </summary>
    private static Expression AverageSumOperand(Expression body)
    {
        var underlying = Underlying(body.Type);
        // For example, an int? field sums as long?, a float as double and a ulong as decimal,
        // matching the sum types Divide accepts.
        var target = underlying == typeof(decimal) || underlying == typeof(ulong) ? typeof(decimal)
            : underlying == typeof(float) || underlying == typeof(double) ? typeof(double)
            : typeof(long);

        return ConvertTo(body, target);
    }

    /// <summary>Converts to an underlying type, keeping it nullable when the source was nullable.</summary>
    private static Expression ConvertTo(Expression body, Type underlyingTarget)
    {
        // Keeping the nullable wrapper selects the nullable Sum overload, which skips null values.
        var wasNullable = Nullable.GetUnderlyingType(body.Type) != null;
        var target = wasNullable ? typeof(Nullable<>).MakeGenericType(underlyingTarget) : underlyingTarget;

        return body.Type != target ? Expression.Convert(body, target) : body;
    }

    private static Type Underlying(Type type) => Nullable.GetUnderlyingType(type) ?? type;

    /// <summary>The type in which values of the given type are summed.</summary>
    private static Type SumType(Type underlying) => Type.GetTypeCode(underlying) switch
    {
        TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 => typeof(int),
        TypeCode.UInt32 or TypeCode.Int64 => typeof(long),
        TypeCode.UInt64 or TypeCode.Decimal => typeof(decimal),
        TypeCode.Single => typeof(float),
        _ => typeof(double),
    };

    /// <summary>
    /// ChangeType boxes zero as the target type, so an empty decimal sum yields 0m rather than an
    /// int 0.
    /// </summary>
    private static object Zero(Type type) => Convert.ChangeType(0, type, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Adds two partial sums of the same type.</summary>
    private static object Plus(object a, object b) => (a, b) switch
    {
        (int x, int y) => checked(x + y),
        (long x, long y) => checked(x + y),
        (float x, float y) => x + y,
        (double x, double y) => x + y,
        (decimal x, decimal y) => x + y,
        _ => throw new InvalidOperationException($"Cannot add {a.GetType().Name} and {b.GetType().Name}."),
    };

    /// <summary>Divides a sum by a count; a single-precision field averages to a <c>float</c>.</summary>
    private static object Divide(object sum, long count, Type source) => sum switch
    {
        decimal d => d / count,
        double d => SumType(source) == typeof(float) ? (object)(float)(d / count) : d / count,
        long n => (double)n / count,
        _ => throw new InvalidOperationException($"Cannot average {sum.GetType().Name}."),
    };

    private static bool CanBeNull(Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

    /// <summary>The parts of a group key.</summary>
    public static object[] KeyParts(object key) => ((IDataSourceGroupKey)key).Parts;

    /// <summary>
    /// Combines the per-group partial aggregates into one result: counts and sums are added, an average
    /// divides the summed values by the summed non-null counts, and min/max keep the extreme value.
    /// </summary>
    public sealed class Accumulator(DataSourceAggregateSpec spec)
    {
        /// <summary>
        /// _value holds the running sum or the current extreme, _count the summed counts, and _any
        /// whether Min or Max has kept a value yet.
        /// </summary>
        private object? _value;
        private long _count;
        private bool _any;

        public void Add(IDataSourceAggregatePartial partial)
        {
            var value = partial.ValueObject;

            switch (spec.Function)
            {
                case DataSourceAggregateFunction.Count:
                    // A count partial arrives boxed, so it is widened to long before adding;
                    // Result converts back with an overflow check.
                    _count += Convert.ToInt64(value);
                    break;
                case DataSourceAggregateFunction.Sum:
                    // A null partial leaves the total unchanged, and the first non-null one is
                    // taken as is. Later ones are added with checked int and long arithmetic,
                    // which throws OverflowException on overflow, and partials of different boxed
                    // types throw InvalidOperationException.
                    _value = value is null ? _value : _value is null ? value : Plus(_value, value);
                    break;
                case DataSourceAggregateFunction.Average:
                    _value = value is null ? _value : _value is null ? value : Plus(_value, value);
                    // The non-null count is added even when the group's sum is null.
                    _count += partial.Count;
                    break;
                case DataSourceAggregateFunction.Min:
                case DataSourceAggregateFunction.Max:
                    // A group's min/max is null when it holds no values; such groups are skipped.
                    if (value is not null)
                    {
                        // Compare may return any magnitude, so Math.Sign normalizes it. For Min
                        // with current 5 and new 3, Compare gives a negative value that matches
                        // -1, so 3 is kept.
                        var sign = spec.Function == DataSourceAggregateFunction.Min ? -1 : 1;

                        if (!_any || Math.Sign(Comparer.Default.Compare(value, _value)) == sign)
                        {
                            _value = value;
                        }

                        _any = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Count above int.MaxValue throws OverflowException, Average with no non-null values is
        /// null, and Min or Max stays null when every group was empty. A float field's average
        /// comes back as float: sum 3.0 over count 2 gives 1.5f.
        /// </summary>
        public object? Result() => spec.Function switch
        {
            DataSourceAggregateFunction.Count => checked((int)_count),

            // A sum over no values is a typed zero.
            DataSourceAggregateFunction.Sum => _value ?? Zero(SumType(Underlying(spec.Field.ValueType))),

            // The average divides by the count of non-null values, not the group's size.
            DataSourceAggregateFunction.Average => _count == 0 ? null : Divide(_value!, _count, Underlying(spec.Field.ValueType)),

            _ => _value,
        };
    }

    /// <summary>
    /// Compares group key prefixes element by element with object.Equals, so nulls match nulls; the
    /// hash adds the same parts in order to stay consistent with Equals.
    /// </summary>
    public sealed class KeyPath : IEquatable<KeyPath>
    {
        private readonly object?[] _parts;
        /// <summary>
        /// A full-length array is kept without copying, otherwise a prefix copy is taken: parts [a,
        /// b, c] with length 2 equals a path built from [a, b, x] with length 2.
        /// </summary>
        public KeyPath(object?[] parts, int length) => _parts = parts.Length == length ? parts : parts[..length];

        public bool Equals(KeyPath? other) =>
            other is not null && other._parts.Length == _parts.Length && _parts.Zip(other._parts).All(pair => Equals(pair.First, pair.Second));

        public override bool Equals(object? obj) => Equals(obj as KeyPath);

        public override int GetHashCode()
        {
            var hash = new HashCode();

            foreach (var part in _parts)
            {
                hash.Add(part);
            }

            return hash.ToHashCode();
        }
    }
}
