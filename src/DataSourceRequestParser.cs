/*
 * Turns the sort, filter, group and aggregate strings and the paging numbers of a
 * DataSourceRequest into a DataSourceParseResult, checking every named field against a
 * DataSourceFieldMap. Parse drives the work. The filter is tokenized, parsed by the nested
 * recursive-descent FilterParser into a node tree, and handed to DataSourceFilterBuilder for a
 * predicate. The sort, group and aggregate strings first go through their public Parse* splitters,
 * then through the private Resolve* steps that apply the map and the limits in DataSourceOptions.
 * Each part reports its errors under its own key, so one bad part does not stop the others from
 * resolving.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Talrenia.AspNetCore.DataSource;

/// <summary>Parses Kendo-style DataSource formatted strings into resolved descriptors, respecting parser guards.</summary>
public static class DataSourceRequestParser
{
    /// <summary>
    /// Field names must start with a letter or underscore and may then hold only letters, digits,
    /// underscores, dots and slashes; because dashes and tildes can never appear, the splitters
    /// below can cut entries on those characters.
    /// </summary>
    private static readonly Regex FieldName = new(@"^[A-Za-z_][A-Za-z0-9_./]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// One lexical unit of a filter; for Quoted and Date tokens Text is the unescaped content
    /// without its surrounding quotes.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text);

    /// <summary>Resolves sort, group, aggregate and filter descriptors against a field map.</summary>
    public static DataSourceParseResult<T> Parse<T>(DataSourceRequest? request, DataSourceFieldMap<T> map, DataSourceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Null options fall back to defaults here and in every public entry point.
        options ??= new DataSourceOptions();

        var result = new DataSourceParseResult<T>(map, options);
        // An empty filter gives null with no error. A syntax error leaves filterError set and
        // skips building, and a build failure also comes back through filterError. Either way one
        // "filter" error is added, and Filter and Predicate are only set together, when both steps
        // succeed.
        DataSourceFilterNode? filter = ParseFilter(request?.Filter, options, out string? filterError);

        if (filterError is null && filter is not null && DataSourceFilterBuilder.TryBuild(filter, map, options, false, out var predicate, out filterError))
        {
            result.Filter = filter;
            result.Predicate = predicate;
        }

        if (filterError is not null)
        {
            result.AddError("filter", filterError);
        }

        // Sort, group and aggregate resolve independently and add their own errors, so one result
        // can carry errors for several parts at once.
        ResolveSorts(request?.Sort, map, options, result);
        ResolveGroups(request?.Group, map, options, result);
        ResolveAggregates(request?.Aggregate, map, options, result);
        result.GroupPaging = request?.GroupPaging == true;
        result.IncludeSubGroupCount = request?.IncludeSubGroupCount == true;
        (result.Skip, result.Take) = ResolvePaging(request, options);

        return result;
    }

    /// <summary>Resolves a request, rejecting descriptors that name unsupported fields, functions or grouping levels.</summary>
    public static bool TryParse<T>(DataSourceRequest? request, DataSourceFieldMap<T> map, DataSourceOptions? options, out DataSourceParseResult<T> result)
    {
        // Runs the full Parse, so result is filled even when false is returned, holding the errors
        // alongside whatever parts did resolve.
        result = Parse(request, map, options);
        return result.IsValid;
    }

    /// <summary>Resolves the effective skip and take of a request, clamping take to the positive maximum page size.</summary>
    public static (int Skip, int? Take) ResolvePaging(DataSourceRequest? request, DataSourceOptions? options = null)
    {
        options ??= new DataSourceOptions();
        // A MaxPageSize below 1 is treated as 1, so the cap on take is always positive.
        int maxPageSize = Math.Max(options.MaxPageSize, 1);
        long skip;
        int? take;

        // Without a positive DefaultPageSize, a request that names no size gets a null take,
        // meaning no page limit; otherwise the default is itself capped at the maximum.
        int? defaultPageSize = options.DefaultPageSize > 0 ? Math.Min(options.DefaultPageSize, maxPageSize) : null;

        // A requested size counts only when positive; zero, negative or missing falls back to the
        // default. With MaxPageSize 100 and DefaultPageSize 20, a request of 500 gives 100, 0
        // gives 20 and 30 gives 30.
        int? Size(int? requested) => requested is > 0 ? Math.Min(requested.Value, maxPageSize) : defaultPageSize;

        // Group paging uses Skip and Take directly when either is sent, ahead of Page and
        // PageSize.
        if (request?.GroupPaging == true && (request.Skip is not null || request.Take is not null))
        {
            skip = request.Skip ?? 0;
            take = Size(request.Take);
        }
        else if (request?.Page is not null || request?.PageSize is not null)
        {
            // A missing page or one below 1 counts as page 1, and skip is (page - 1) * take,
            // computed in long so a huge page cannot overflow. With Page 3, PageSize 500 and
            // MaxPageSize 100, take is 100 and skip is 200; with no take at all, skip stays 0
            // whatever the page.
            take = Size(request.PageSize);
            int page = request.Page is > 0 ? request.Page.Value : 1;
            skip = take is not null ? (long)(page - 1) * take.Value : 0;
        }
        else
        {
            // Plain skip/take mode, which is also used when group paging is on but neither Skip
            // nor Take is sent.
            skip = request?.Skip ?? 0;
            take = Size(request?.Take);
        }

        // A negative skip becomes 0, and a skip past int.MaxValue is cut to it before the
        // narrowing cast.
        return ((int)Math.Clamp(skip, 0, int.MaxValue), take);
    }

    /// <summary>Parses a sort string of [~]field[-direction][~...] entries; entries without a direction are skipped.</summary>
    public static List<DataSourceSortDescriptor> ParseSort(string? sort, out string? error)
    {
        error = null;
        var descriptors = new List<DataSourceSortDescriptor>();

        if (string.IsNullOrWhiteSpace(sort))
        {
            return descriptors;
        }

        // Leading, trailing or doubled tildes leave empty entries, which are dropped, and each
        // entry is trimmed.
        foreach (string entry in sort.Split('~', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The last dash splits the field from the direction, so name-desc gives field name
            // sorted descending. Because FieldName rejects dashes, an entry with two dashes fails
            // the field check.
            int dash = entry.LastIndexOf('-');
            string field = (dash < 0 ? entry : entry[..dash]).Trim();
            string direction = dash < 0 ? string.Empty : entry[(dash + 1)..].Trim();

            if (!FieldName.IsMatch(field))
            {
                // One bad entry discards the whole sort, not just that entry.
                error = "The sort contains an invalid field name.";
                return [];
            }

            // An entry with no dash, or with a trailing dash, is still checked as a field name but
            // is then skipped rather than sorted ascending.
            if (direction.Length is 0)
            {
                continue;
            }

            if (!direction.Equals("asc", StringComparison.OrdinalIgnoreCase) && !direction.Equals("desc", StringComparison.OrdinalIgnoreCase))
            {
                error = "Sort directions must be asc or desc.";
                return [];
            }

            // The direction compares ignoring case, so DESC and Desc both sort descending.
            descriptors.Add(new DataSourceSortDescriptor { Field = field, Descending = direction.Equals("desc", StringComparison.OrdinalIgnoreCase) });
        }

        return descriptors;
    }

    /// <summary>Parses a filter expression tree of and/or composites and [field]~[operator]~[value] leaves.</summary>
    public static DataSourceFilterNode? ParseFilter(string? filter, DataSourceOptions? options, out string? error)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(filter))
        {
            return null;
        }

        options ??= new DataSourceOptions();

        // Tokenizing fails only on quote problems; every other fault surfaces in the parser.
        if (!TryTokenize(filter, out List<Token> tokens, out error))
        {
            return null;
        }

        var parser = new FilterParser(tokens, options);
        // Depth starts at 0 and rises by one for each parenthesis level.
        DataSourceFilterNode? node = parser.ParseExpression(0);

        // A complete expression that stops before the last token is rejected. Examples are a~eq~1)
        // with its stray parenthesis, or a~eq~1~b~eq~2, whose second condition has no ~and~ or
        // ~or~ between. An error the parser already recorded takes precedence.
        if (node is not null && parser.Position != tokens.Count)
        {
            parser.Error ??= "The filter has unexpected text after a complete expression.";
        }

        error = parser.Error;

        // Any error returns null, so callers never receive a partial tree.
        return error is null ? node : null;
    }

    /// <summary>Parses a group string of [~]field[-direction] entries; only asc and desc directions apply.</summary>
    public static List<DataSourceGroupDescriptor> ParseGroup(string? group, out string? error)
    {
        error = null;
        var descriptors = new List<DataSourceGroupDescriptor>();

        if (string.IsNullOrWhiteSpace(group))
        {
            return descriptors;
        }

        foreach (string entry in group.Split('~', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int dash = entry.LastIndexOf('-');
            string field = (dash < 0 ? entry : entry[..dash]).Trim();
            string direction = dash < 0 ? string.Empty : entry[(dash + 1)..].Trim();

            if (!FieldName.IsMatch(field))
            {
                error = "The group contains an invalid field name.";
                return [];
            }

            // Unlike sort, a group entry with no direction is an error rather than skipped: region
            // fails while region-asc passes.
            if (!direction.Equals("asc", StringComparison.OrdinalIgnoreCase) && !direction.Equals("desc", StringComparison.OrdinalIgnoreCase))
            {
                error = $"The group direction for {field} must be asc or desc.";
                return [];
            }

            descriptors.Add(new DataSourceGroupDescriptor { Field = field, Descending = direction.Equals("desc", StringComparison.OrdinalIgnoreCase) });
        }

        return descriptors;
    }

    /// <summary>Parses an aggregate string of [~]field-function[~...] entries; only the five supported functions apply.</summary>
    public static List<DataSourceAggregateDescriptor> ParseAggregate(string? aggregate, out string? error)
    {
        error = null;
        var descriptors = new List<DataSourceAggregateDescriptor>();

        if (string.IsNullOrWhiteSpace(aggregate))
        {
            return descriptors;
        }

        foreach (string entry in aggregate.Split('~', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Every dash-separated part after the first names a function, so price-sum-max yields
            // two descriptors for price. A trailing dash leaves an empty part that fails as an
            // unknown function.
            string[] parts = entry.Split('-', StringSplitOptions.TrimEntries);
            string field = parts[0];

            if (!FieldName.IsMatch(field))
            {
                error = "The aggregate contains an invalid field name.";
                return [];
            }

            if (parts.Length < 2)
            {
                error = $"The aggregate for {field} names no function.";
                return [];
            }

            foreach (string name in parts.Skip(1))
            {
                if (!TryParseFunction(name, out var function))
                {
                    // The rejected name is echoed into the message only when it matches the
                    // field-name pattern; any other text gets the generic message.
                    error = FieldName.IsMatch(name)
                        ? $"The aggregate function {name} of {field} is not supported; use sum, count, min, max or average."
                        : $"The aggregate function of {field} must be sum, count, min, max or average.";
                    return [];
                }

                descriptors.Add(new DataSourceAggregateDescriptor { Field = field, Function = function });
            }
        }

        return descriptors;
    }

    private static bool TryParseFunction(string name, out DataSourceAggregateFunction function)
    {
        // Matching ignores case. On failure, function is set to Count only because an out value
        // must be assigned, so callers must check the false return.
        switch (name.ToLowerInvariant())
        {
            case "count": function = DataSourceAggregateFunction.Count; return true;
            case "sum": function = DataSourceAggregateFunction.Sum; return true;
            case "min": function = DataSourceAggregateFunction.Min; return true;
            case "max": function = DataSourceAggregateFunction.Max; return true;
            case "average": function = DataSourceAggregateFunction.Average; return true;
            default: function = DataSourceAggregateFunction.Count; return false;
        }
    }

    private static void ResolveGroups<T>(string? group, DataSourceFieldMap<T> map, DataSourceOptions options, DataSourceParseResult<T> result)
    {
        List<DataSourceGroupDescriptor> descriptors = ParseGroup(group, out string? error);

        if (error is not null)
        {
            result.AddError("group", error);
            return;
        }

        // The level limit is clamped to 0 through 8, so an option of 20 still allows only 8
        // levels, and 0 rejects every group.
        int maxDepth = Math.Clamp(options.MaxGroupDepth, 0, DataSourceGroupKeys.MaxLevels);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < descriptors.Count; i++)
        {
            DataSourceGroupDescriptor descriptor = descriptors[i];

            // The first problem adds one group error and ends resolution.
            if (i >= maxDepth)
            {
                result.AddError("group", $"Grouping by {descriptor.Field} exceeds the limit of {maxDepth} group levels.");
                return;
            }

            if (!map.TryGetField(descriptor.Field, out DataSourceField? field) || !field.IsGroupable)
            {
                result.AddError("group", $"Grouping by {descriptor.Field} is not supported.");
                return;
            }

            // Duplicates are compared on the map's field name, ignoring case, so if the map
            // resolves two spellings to one field, they count as a repeat.
            if (!names.Add(field.Name))
            {
                result.AddError("group", $"The group names {field.Name} more than once.");
                return;
            }

            // The stored name is the map's field.Name, not the text the client sent.
            result.GroupList.Add(new DataSourceGroupDescriptor { Field = field.Name, Descending = descriptor.Descending });
        }
    }

    private static void ResolveAggregates<T>(string? aggregate, DataSourceFieldMap<T> map, DataSourceOptions options, DataSourceParseResult<T> result)
    {
        List<DataSourceAggregateDescriptor> descriptors = ParseAggregate(aggregate, out string? error);

        if (error is not null)
        {
            result.AddError("aggregate", error);
            return;
        }

        // A negative MaxAggregates acts as 0, which rejects the first new aggregate.
        int maxAggregates = Math.Max(options.MaxAggregates, 0);
        var pairs = new HashSet<(string Field, DataSourceAggregateFunction Function)>();

        foreach (DataSourceAggregateDescriptor descriptor in descriptors)
        {
            // The lower-case function name is used only in error messages.
            string function = Lower(descriptor.Function);

            if (!map.TryGetField(descriptor.Field, out DataSourceField? field) || !field.IsAggregatable)
            {
                result.AddError("aggregate", $"The aggregate {function} of {descriptor.Field} is not supported.");
                return;
            }

            // A field that passes the map lookup can still fail here when field.Supports rejects
            // this function for the field's kind.
            if (!field.Supports(descriptor.Function))
            {
                result.AddError("aggregate", $"The aggregate {function} cannot apply to {field.Name}, a {field.Kind} field.");
                return;
            }

            // Repeats of the same field and function, with field case ignored, are dropped
            // silently and do not count toward the limit. With MaxAggregates 2,
            // price-sum~price-sum~qty-max~qty-min keeps price sum and qty max, and then qty min
            // makes a third distinct pair and fails.
            if (pairs.Add((field.Name.ToUpperInvariant(), descriptor.Function)))
            {
                if (pairs.Count > maxAggregates)
                {
                    result.AddError("aggregate", $"The aggregate {function} of {field.Name} exceeds the limit of {maxAggregates} aggregates.");
                    return;
                }

                result.AggregateList.Add(new DataSourceAggregateDescriptor { Field = field.Name, Function = descriptor.Function });
            }
        }
    }

    private static string Lower(DataSourceAggregateFunction function) => function.ToString().ToLowerInvariant();

    private static void ResolveSorts<T>(string? sort, DataSourceFieldMap<T> map, DataSourceOptions options, DataSourceParseResult<T> result)
    {
        List<DataSourceSortDescriptor> descriptors = ParseSort(sort, out string? error);

        if (error is not null)
        {
            result.AddError("sort", error);
            return;
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (DataSourceSortDescriptor descriptor in descriptors)
        {
            // The UnknownSort setting decides whether an unknown or unsortable field adds an error
            // or is recorded as ignored. Either way the loop continues, so BadRequest can add one
            // sort error per bad entry, and the message does not name the field.
            if (!map.TryGetField(descriptor.Field, out DataSourceField? field) || !field.IsSortable)
            {
                if (options.UnknownSort == DataSourceUnknownSortBehavior.BadRequest)
                {
                    result.AddError("sort", "Sorting by this field is not supported.");
                }
                else
                {
                    result.AddIgnoredSortField(descriptor.Field);
                }

                continue;
            }

            // The first sort on a field wins: in name-asc~NAME-desc, the second entry is dropped
            // when both resolve to the same field.
            if (names.Add(field.Name))
            {
                result.SortList.Add(new DataSourceSortDescriptor { Field = field.Name, Descending = descriptor.Descending });
            }
        }
    }

    /// <summary>
    /// Splits the filter into parentheses, tildes, quoted strings, datetime literals and words.
    /// Text between delimiters is trimmed, so price ~ gt ~ 5 gives the words price, gt and 5, while
    /// spaces inside a word are kept.
    /// </summary>
    private static bool TryTokenize(string text, out List<Token> tokens, out string? error)
    {
        tokens = [];
        error = null;
        var i = 0;
        while (i < text.Length)
        {
            switch (text[i])
            {
                case '(':
                    tokens.Add(new Token(TokenKind.OpenParen, "("));
                    i++;
                    continue;
                case ')':
                    tokens.Add(new Token(TokenKind.CloseParen, ")"));
                    i++;
                    continue;
                case '~':
                    tokens.Add(new Token(TokenKind.Tilde, "~"));
                    i++;
                    continue;
                case '\'':
                    // TryReadQuoted moves i past the closing quote, which is why this case
                    // continues without its own i++.
                    if (!TryReadQuoted(text, ref i, out string quoted))
                    {
                        error = "The filter has an unterminated quoted string.";
                        return false;
                    }

                    tokens.Add(new Token(TokenKind.Quoted, quoted));
                    continue;
            }

            var start = i;
            // A word runs up to the next quote, parenthesis or tilde.
            while (i < text.Length && text[i] is not '\'' and not '(' and not ')' and not '~')
            {
                i++;
            }

            string word = text[start..i].Trim();

            // A word directly followed by a quote is valid only as datetime'…', with datetime
            // matched ignoring case. Any other prefix fails, including bare whitespace, so eq~ 'x'
            // with a space before the quote is rejected.
            if (i < text.Length && text[i] == '\'')
            {
                if (!word.Equals("datetime", StringComparison.OrdinalIgnoreCase) || !TryReadQuoted(text, ref i, out string date))
                {
                    error = "The filter has a malformed value.";
                    return false;
                }

                tokens.Add(new Token(TokenKind.Date, date));
            }
            else if (word.Length > 0)
            {
                tokens.Add(new Token(TokenKind.Word, word));
            }
        }

        return true;
    }

    /// <summary>
    /// Reads from the opening quote at i, treats a doubled quote as one literal quote and leaves i
    /// just past the closing quote, so 'it''s' yields it's. Without a closing quote it returns
    /// false with an empty value.
    /// </summary>
    private static bool TryReadQuoted(string text, ref int i, out string value)
    {
        var builder = new StringBuilder();
        i++;

        while (i < text.Length)
        {
            if (text[i] != '\'')
            {
                builder.Append(text[i]);
                i++;
                continue;
            }

            if (i + 1 < text.Length && text[i + 1] == '\'')
            {
                builder.Append('\'');
                i += 2;
                continue;
            }

            i++;
            value = builder.ToString();
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>Recursive-descent parse of or-of-and-of-term; terms are conditions or parenthesized groups.</summary>
    private sealed class FilterParser(List<Token> tokens, DataSourceOptions options)
    {
        private readonly List<Token> _tokens = tokens;
        private readonly DataSourceOptions _options = options;
        /// <summary>
        /// Counts leaf conditions across the whole parse rather than per group, so MaxConditions
        /// caps the filter as a whole.
        /// </summary>
        private int _conditions;

        /// <summary>
        /// Index of the next unread token; ParseFilter compares it with the token count to detect
        /// trailing text.
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// Holds only the first error, because both Fail and ParseFilter assign it with ??=.
        /// </summary>
        public string? Error { get; set; }

        public DataSourceFilterNode? ParseExpression(int depth)
        {
            // Or binds loosest: an or-chain is made of and-chains, which are made of terms. For
            // example, a~eq~1~and~b~eq~2~or~c~eq~3 parses as Or(And(a, b), c).
            return ParseChain(depth, "or", DataSourceFilterLogic.Or, ParseAnd);
        }

        private DataSourceFilterNode? ParseAnd(int depth)
        {
            return ParseChain(depth, "and", DataSourceFilterLogic.And, ParseTerm);
        }

        private DataSourceFilterNode? ParseChain(
            int depth,
            string keyword,
            DataSourceFilterLogic logic,
            Func<int, DataSourceFilterNode?> parseOperand)
        {
            // A null operand means Fail has already set Error, so null is passed straight up.
            DataSourceFilterNode? first = parseOperand(depth);

            if (first is null)
            {
                return null;
            }

            var operands = new List<DataSourceFilterNode> { first };

            while (IsLogicKeyword(keyword))
            {
                // Skips the tilde, keyword and tilde that IsLogicKeyword matched.
                Position += 3;

                DataSourceFilterNode? operand = parseOperand(depth);

                if (operand is null)
                {
                    return null;
                }

                operands.Add(operand);
            }

            // A lone operand is returned unwrapped, so a single condition never gets a one-child
            // composite.
            return operands.Count == 1 ? first : DataSourceFilterNode.Composite(logic, operands);
        }

        private bool IsLogicKeyword(string keyword)
        {
            // All three tokens of ~keyword~ must be present, and the keyword compares ignoring
            // case.
            return Position + 2 < _tokens.Count
                && _tokens[Position].Kind == TokenKind.Tilde
                && _tokens[Position + 1].Kind == TokenKind.Word
                && _tokens[Position + 1].Text.Equals(keyword, StringComparison.OrdinalIgnoreCase)
                && _tokens[Position + 2].Kind == TokenKind.Tilde;
        }

        private DataSourceFilterNode? ParseTerm(int depth)
        {
            if (Peek(TokenKind.OpenParen))
            {
                // Depth counts open parentheses. With MaxFilterDepth 2, ((x)) parses but a third
                // level fails, and a MaxFilterDepth of 0 rejects any parenthesis.
                if (depth >= _options.MaxFilterDepth)
                {
                    return Fail($"The filter nests more than {_options.MaxFilterDepth} levels deep.");
                }

                Position++;

                DataSourceFilterNode? node = ParseExpression(depth + 1);

                if (node is null)
                {
                    return null;
                }

                if (!Peek(TokenKind.CloseParen))
                {
                    return Fail("The filter has an unbalanced parenthesis.");
                }

                Position++;

                return node;
            }

            if (!Peek(TokenKind.Word) || !FieldName.IsMatch(_tokens[Position].Text))
            {
                // End of input, or a ) where a condition should start, is reported as incomplete;
                // anything else is reported as malformed.
                return Fail(Position >= _tokens.Count || Peek(TokenKind.CloseParen)
                    ? "The filter is incomplete or has an unbalanced parenthesis."
                    : "The filter has a malformed condition.");
            }

            var field = _tokens[Position++].Text;

            if (!Expect(TokenKind.Tilde) || !Peek(TokenKind.Word))
            {
                return Fail("The filter has a malformed condition.");
            }

            // The operator is lower-cased before the lookup and is stored that way in the
            // condition.
            string operatorName = _tokens[Position++].Text.ToLowerInvariant();

            if (!DataSourceFilterOperator.All.Contains(operatorName))
            {
                return Fail("The filter uses an unsupported operator.");
            }

            if (!Expect(TokenKind.Tilde) || Position >= _tokens.Count)
            {
                return Fail("The filter has a condition without a value.");
            }

            Token value = _tokens[Position++];

            // The limit applies to the unescaped text, so a doubled quote counts as one character.
            if (value.Text.Length > _options.MaxFilterValueLength)
            {
                return Fail($"A filter value is longer than {_options.MaxFilterValueLength} characters.");
            }

            // Only the exact lower-case words null and undefined become null-valued conditions,
            // while NULL stays a bare word. A parenthesis or tilde in value position yields no
            // leaf.
            DataSourceFilterNode? leaf = value.Kind switch
            {
                TokenKind.Quoted => DataSourceFilterNode.Condition(field, operatorName, value.Text, DataSourceFilterValueKind.Quoted),
                TokenKind.Date => DataSourceFilterNode.Condition(field, operatorName, value.Text, DataSourceFilterValueKind.DateTime),
                TokenKind.Word => value.Text switch
                {
                    "null" => DataSourceFilterNode.Condition(field, operatorName, null, DataSourceFilterValueKind.Null),
                    "undefined" => DataSourceFilterNode.Condition(field, operatorName, null, DataSourceFilterValueKind.Undefined),
                    _ => DataSourceFilterNode.Condition(field, operatorName, value.Text, DataSourceFilterValueKind.Bare)
                },
                _ => null
            };

            if (leaf is null)
            {
                return Fail("The filter has a malformed value.");
            }

            // The condition is counted after it has been fully read, so with MaxConditions 3 the
            // fourth condition fails.
            if (++_conditions > _options.MaxConditions)
            {
                return Fail($"The filter has more than {_options.MaxConditions} conditions.");
            }

            return leaf;
        }

        private bool Peek(TokenKind kind)
        {
            // Returns false at end of input, so callers need no separate bounds check.
            return Position < _tokens.Count && _tokens[Position].Kind == kind;
        }

        private bool Expect(TokenKind kind)
        {
            // Advances only on a match, leaving Position unchanged on failure.
            if (!Peek(kind))
            {
                return false;
            }

            Position++;

            return true;
        }

        private DataSourceFilterNode? Fail(string error)
        {
            Error ??= error;

            return null;
        }
    }

    private enum TokenKind
    {
        OpenParen,
        CloseParen,
        Tilde,
        Word,
        Quoted,
        Date
    }
}
