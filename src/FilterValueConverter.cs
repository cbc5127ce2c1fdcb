/*
 * Turns one filter clause's text into a value of the target field's .NET type, choosing a parser
 * by the field's kind and by how the literal was written. TryConvert is the only entry point: it
 * trims the text, hands it to the number, enum or date helpers, and on failure returns false with
 * a message naming the field. All parsing uses the invariant culture and fixed static pattern
 * lists, so results never depend on the server's locale.
 */
using System.Globalization;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>
/// Converts a filter clause's literal value into the .NET value compared against
/// the field. Conversion errors carry no more information than the field name
/// and expected kind.
/// </summary>
internal static class FilterValueConverter
{
    // Public API.
    public static bool TryConvert(
        DataSourceFilterNode node,
        DataSourceField field,
        Type type,
        out object? value,
        out string? error)
    {
        value = null;
        error = null;
        // A missing value becomes empty text, which every parser below rejects, so such a clause
        // always yields an error.
        var text = node.Value?.Trim() ?? string.Empty;

        // Null and Undefined literals fail in every branch: the first four cases accept only Bare
        // or Quoted values, and the date path accepts only Quoted or datetime-tagged ones.
        switch (field.Kind)
        {
            case DataSourceValueKind.Boolean:
                // bool.TryParse ignores case, so TRUE and false pass while 1 or yes do not.
                if (node.ValueKind is DataSourceFilterValueKind.Bare or DataSourceFilterValueKind.Quoted
                    && bool.TryParse(text, out var boolValue))
                {
                    value = boolValue;
                    return true;
                }
                error = $"{field.Name} must be compared with true or false.";
                return false;

            case DataSourceValueKind.Number:
                if (node.ValueKind is DataSourceFilterValueKind.Bare or DataSourceFilterValueKind.Quoted
                    && TryConvertNumber(text, type, out value))
                    return true;
                error = $"{field.Name} must be compared with a number in range.";
                return false;

            case DataSourceValueKind.Guid:
                if (node.ValueKind is DataSourceFilterValueKind.Bare or DataSourceFilterValueKind.Quoted
                    && Guid.TryParse(text, out var guid))
                {
                    value = guid;
                    return true;
                }
                error = $"{field.Name} must be compared with a GUID.";
                return false;

            case DataSourceValueKind.Enum:
                if (node.ValueKind is DataSourceFilterValueKind.Bare or DataSourceFilterValueKind.Quoted
                    && TryConvertEnum(text, type, out value))
                    return true;
                error = $"{field.Name} must be compared with one of its names or a number.";
                return false;

            // Date-times arrive either as a datetime'...' literal with a dashed
            // time, or as quoted ISO-8601 text. DateTime/DateOnly/TimeOnly use the
            // naive pattern list, while DateTimeOffset additionally accepts an
            // offset.
            default:
                // Every kind without its own case above reaches this branch.
                if (TryConvertDate(node.ValueKind, text, field.Kind, out value))
                    return true;
                error = $"{field.Name} must be compared with a date such as datetime'2024-01-31T13-45-00'.";
                return false;
        }
    }

    /// <summary>
    /// Dashed-time patterns for the datetime-tagged literal, with up to seven optional fraction
    /// digits, e.g. 2024-01-31T13-45-00.5.
    /// </summary>
    private static readonly string[] KendoDateFormats =
        ["yyyy-MM-ddTHH-mm-ss", "yyyy-MM-ddTHH-mm-ss.FFFFFFF"];
    /// <summary>
    /// A date alone, such as 2024-01-31, parses as midnight.
    /// </summary>
    private static readonly string[] IsoDateFormats =
        ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss",
         "yyyy-MM-ddTHH:mm:ss.FFFFFFF"];
    private static readonly string[] IsoTimeFormats =
        ["HH:mm", "HH:mm:ss", "HH:mm:ss.FFFFFFF"];
    private static readonly string[] IsoOffsetFormats =
        ["yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz",
         "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ"];

    private static bool TryConvertDate(
        DataSourceFilterValueKind valueKind, string text, DataSourceValueKind kind, out object? value)
    {
        value = null;
        var culture = CultureInfo.InvariantCulture;

        DateTime dateTime;
        if (valueKind == DataSourceFilterValueKind.DateTime)
        {
            if (!DateTime.TryParseExact(text, KendoDateFormats, culture, DateTimeStyles.None, out dateTime))
                return false;
        }
        else if (valueKind == DataSourceFilterValueKind.Quoted)
        {
            // An explicitly offset literal is an absolute instant: for a
            // DateTimeOffset field keep the instant, normalized to UTC.
            if (kind == DataSourceValueKind.DateTimeOffset
                && DateTimeOffset.TryParseExact(text, IsoOffsetFormats, culture,
                    DateTimeStyles.AssumeUniversal, out var offsetValue))
            {
                // Example: 2024-01-31T13:45:00+02:00 becomes 2024-01-31T11:45:00+00:00.
                value = offsetValue.ToUniversalTime();
                return true;
            }

            // A time-of-day literal is accepted as-is for a TimeOnly field.
            if (kind == DataSourceValueKind.TimeOnly
                && TimeOnly.TryParseExact(text, IsoTimeFormats, culture, DateTimeStyles.None, out var timeOnly))
            {
                value = timeOnly;
                return true;
            }

            // A TimeOnly field also gets here for full date-time text, and a DateTimeOffset field
            // gets here for text without an offset.
            if (!DateTime.TryParseExact(text, IsoDateFormats, culture, DateTimeStyles.None, out dateTime))
                return false;
        }
        else
        {
            return false;
        }

        // DateOnly drops the time, TimeOnly drops the date, DateTimeOffset reads the wall time as
        // UTC with offset zero, and any other kind keeps the DateTime with an unspecified Kind.
        value = kind switch
        {
            DataSourceValueKind.DateOnly => DateOnly.FromDateTime(dateTime),
            DataSourceValueKind.TimeOnly => TimeOnly.FromDateTime(dateTime),
            DataSourceValueKind.DateTimeOffset => new DateTimeOffset(
                DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)),
            _ => dateTime,
        };
        return true;
    }

    private static bool TryConvertEnum(string text, Type type, out object? value)
    {
        value = null;

        // A leading digit or minus sign selects numeric parsing against the underlying type, and
        // any value that fits is accepted, named or not; -1 for a byte-backed enum fails through
        // overflow.
        if (text.Length > 0 && (char.IsDigit(text[0]) || text[0] == '-'))
        {
            if (!TryConvertNumber(text, Enum.GetUnderlyingType(type), out var number))
                return false;
            value = Enum.ToObject(type, number!);
            return true;
        }

        // Names match ignoring case, so red finds Red, and Enum.Parse then gets the exact name;
        // empty text or a leading plus sign matches nothing.
        var name = Enum.GetNames(type).FirstOrDefault(
            n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return false;

        value = Enum.Parse(type, name);
        return true;
    }

    private static bool TryConvertNumber(string text, Type type, out object? value)
    {
        value = null;

        // Floating-point targets parse their own full range; non-finite
        // results are rejected.
        var culture = CultureInfo.InvariantCulture;
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Double:
                // Example: 1e400 parses to infinity and IsFinite rejects it.
                if (double.TryParse(text, NumberStyles.Float, culture, out var dbl)
                    && double.IsFinite(dbl))
                {
                    value = dbl;
                    return true;
                }
                return false;
            case TypeCode.Single:
                if (float.TryParse(text, NumberStyles.Float, culture, out var flt)
                    && float.IsFinite(flt))
                {
                    value = flt;
                    return true;
                }
                return false;
            case TypeCode.Decimal:
                // Decimal has no infinity, so an out-of-range literal just fails to parse.
                if (decimal.TryParse(text, NumberStyles.Float, culture, out var dec))
                {
                    value = dec;
                    return true;
                }
                return false;
        }

        // Integer targets reject fractional values, so literals that do not
        // fit the field surface as conversion errors rather than being
        // silently rounded.
        if (!decimal.TryParse(text, NumberStyles.Float, culture, out var source)
            || source != decimal.Truncate(source))
        {
            return false;
        }

        try
        {
            // The source is whole, so nothing is rounded; 300 for a byte throws OverflowException
            // and is reported as failure.
            value = Convert.ChangeType(source, type, culture);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
