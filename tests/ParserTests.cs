/*
 * Checks the request parser on its own: how the filter grammar builds its tree, how the sort,
 * group and aggregate strings split into descriptors, and the limits and errors from
 * DataSourceOptions. It also checks how page, skip and take resolve to one skip and take. Parse()
 * parses against TestData.Map() with options that may be null.
 */
namespace Talrenia.AspNetCore.DataSource.Tests;

public class ParserTests
{
    private static DataSourceParseResult<Product> Parse(DataSourceRequest request, DataSourceOptions? options = null) =>
        DataSourceRequestParser.Parse(request, TestData.Map(), options);

    [Fact]
    public void A_request_parses_against_the_map()
    {
        // Bogus is not in the map, so by default it is dropped and reported rather than refused.
        // price-sum-max yields two aggregates. Page 3 of size 2 skips (3 − 1) × 2 = 4 rows.
        var parsed = Parse(new()
        {
            Filter = "name~startswith~'a'", Sort = "price-desc~Bogus-asc", Group = "category-asc",
            Aggregate = "price-sum-max", Page = 3, PageSize = 2,
        });

        Assert.True(parsed.IsValid);
        Assert.NotNull(parsed.Predicate);
        Assert.Equal(("Price", true), (parsed.Sorts.Single().Field, parsed.Sorts.Single().Descending));
        Assert.Equal(["Bogus"], parsed.IgnoredSortFields);
        Assert.Equal("Category", parsed.Groups.Single().Field);
        Assert.Equal([("Price", DataSourceAggregateFunction.Sum), ("Price", DataSourceAggregateFunction.Max)],
            parsed.Aggregates.Select(a => (a.Field, a.Function)));
        Assert.Equal((4, 2), (parsed.Skip, parsed.Take));

        // The values fail as follows: the filter value is empty, up is not a direction, the group
        // lacks a direction and median is not a function. Each error is filed under its own
        // parameter's key.
        var valid = DataSourceRequestParser.TryParse(new DataSourceRequest
        {
            Filter = "Name~eq~", Sort = "Name-up", Group = "Name", Aggregate = "Name-median",
        }, TestData.Map(), null, out var refused);
        Assert.False(valid);
        Assert.Equal(["aggregate", "filter", "group", "sort"], refused.Errors.Keys.Order());
    }

    [Fact]
    public void The_filter_grammar_builds_a_tree()
    {
        // Keywords and operators match in any case. The lowercase null parses as the Null kind,
        // while NULL parses as a bare value. The three conditions joined by and after the or
        // become one node with three children.
        var node = DataSourceRequestParser.ParseFilter(
            "a~EQ~1~AND~(b~eq~'it''s'~or~c~eq~null)~or~d~gt~datetime'2024-01-31T13-45-00'~and~e~neq~undefined~and~f~eq~NULL",
            null, out var error)!;

        Assert.Null(error);
        Assert.Equal(DataSourceFilterLogic.Or, node.Logic);
        var (left, right) = (node.Children![0], node.Children[1]);
        Assert.Equal(DataSourceFilterLogic.And, left.Logic);
        Assert.Equal(("a", "eq", "1", DataSourceFilterValueKind.Bare),
            (left.Children![0].Field, left.Children[0].Operator, left.Children[0].Value, left.Children[0].ValueKind));
        var inner = left.Children[1];
        Assert.Equal(DataSourceFilterLogic.Or, inner.Logic);
        Assert.Equal(("it's", DataSourceFilterValueKind.Quoted), (inner.Children![0].Value, inner.Children[0].ValueKind));
        Assert.Equal((null, DataSourceFilterValueKind.Null), (inner.Children[1].Value, inner.Children[1].ValueKind));
        Assert.Equal([DataSourceFilterValueKind.DateTime, DataSourceFilterValueKind.Undefined, DataSourceFilterValueKind.Bare],
            right.Children!.Select(c => c.ValueKind));
        // The datetime value keeps its hyphenated time exactly as written.
        Assert.Equal("2024-01-31T13-45-00", right.Children[0].Value);
        // A blank filter is no filter rather than an error: both the node and the error are null.
        Assert.Null(DataSourceRequestParser.ParseFilter("  ", null, out error));
        Assert.Null(error);
    }

    [Theory]
    [InlineData("Name~eq~'abc", "The filter has an unterminated quoted string.")]
    [InlineData("Name~eq~x'abc'", "The filter has a malformed value.")]
    [InlineData("Name~eq~(", "The filter has a malformed value.")]
    [InlineData("Name~like~'a'", "The filter uses an unsupported operator.")]
    [InlineData("1Name~eq~'a'", "The filter has a malformed condition.")]
    [InlineData("Name~eq", "The filter has a condition without a value.")]
    [InlineData("(Name~eq~'a'", "The filter has an unbalanced parenthesis.")]
    [InlineData("Name~eq~'a'~and~", "The filter is incomplete or has an unbalanced parenthesis.")]
    [InlineData("Name~eq~'a')", "The filter has unexpected text after a complete expression.")]
    [InlineData("Name~eq~'a'~Id~eq~1", "The filter has unexpected text after a complete expression.")]
    [InlineData("((Name~eq~'a'))", "The filter nests more than 1 levels deep.")]
    [InlineData("Id~eq~1~or~Id~eq~2~or~Id~eq~3", "The filter has more than 2 conditions.")]
    [InlineData("Name~eq~'abcd'", "A filter value is longer than 3 characters.")]
    public void A_malformed_filter_is_refused_with_its_reason(string filter, string message)
    {
        // Tiny limits let each limit fire. The doubled parentheses nest 2 levels against a limit
        // of 1, three conditions exceed 2, and 'abcd' has 4 characters against 3.
        var options = new DataSourceOptions { MaxFilterDepth = 1, MaxConditions = 2, MaxFilterValueLength = 3 };

        Assert.Null(DataSourceRequestParser.ParseFilter(filter, options, out var error));
        Assert.Equal(message, error);
        // Parse files the same message under the filter key.
        Assert.Equal([message], Parse(new() { Filter = filter }, options).Errors["filter"]);
    }

    [Fact]
    public void Sort_group_and_aggregate_strings_split_into_descriptors()
    {
        // Empty segments between tildes are skipped. " Price " has no direction and is dropped
        // without an error. Directions match in any case.
        var sorts = DataSourceRequestParser.ParseSort("~Name-desc~~ Price ~Id-ASC~", out var error);
        Assert.Null(error);
        Assert.Equal([("Name", true), ("Id", false)], sorts.Select(s => (s.Field, s.Descending)));
        // One bad direction empties the whole list, not only its own segment.
        Assert.Empty(DataSourceRequestParser.ParseSort("Name-asc~Id-up", out error));
        Assert.Equal("Sort directions must be asc or desc.", error);
        // Field and direction are split at a hyphen, so a hyphen inside the name makes the name
        // invalid.
        DataSourceRequestParser.ParseSort("Na-me-asc", out error);
        Assert.Equal("The sort contains an invalid field name.", error);

        Assert.Equal([("Category", true), ("Status", false)],
            DataSourceRequestParser.ParseGroup("Category-desc~Status-asc", out error).Select(g => (g.Field, g.Descending)));
        DataSourceRequestParser.ParseGroup("Category", out error);
        // Unlike a sort, a group segment with no direction is an error.
        Assert.Equal("The group direction for Category must be asc or desc.", error);

        // One field can carry several functions, and their names match in any case.
        Assert.Equal([DataSourceAggregateFunction.Sum, DataSourceAggregateFunction.Max, DataSourceAggregateFunction.Count],
            DataSourceRequestParser.ParseAggregate("Price-SUM-max~Stock-count", out error).Select(a => a.Function));
        DataSourceRequestParser.ParseAggregate("Price", out error);
        Assert.Equal("The aggregate for Price names no function.", error);
        DataSourceRequestParser.ParseAggregate("Price-median", out error);
        Assert.Equal("The aggregate function median of Price is not supported; use sum, count, min, max or average.", error);
        DataSourceRequestParser.ParseAggregate("Price-", out error);
        Assert.Equal("The aggregate function of Price must be sum, count, min, max or average.", error);
    }

    [Fact]
    public void Group_aggregate_and_sort_limits_are_enforced()
    {
        var options = new DataSourceOptions { MaxGroupDepth = 1, MaxAggregates = 2 };
        Assert.Equal(["Grouping by Status exceeds the limit of 1 group levels."],
            Parse(new() { Group = "Category-asc~Status-asc" }, options).Errors["group"]);
        Assert.Equal(["The group names Category more than once."],
            Parse(new() { Group = "Category-asc~category-desc" }).Errors["group"]);
        // The repeated price-sum counts once. Price-sum and Stock-max fill the limit of 2, so
        // Stock-min is the one reported.
        Assert.Equal(["The aggregate min of Stock exceeds the limit of 2 aggregates."],
            Parse(new() { Aggregate = "Price-sum~price-sum~Stock-max~Stock-min" }, options).Errors["aggregate"]);
        Assert.Equal(["The aggregate sum cannot apply to Name, a String field."],
            Parse(new() { Aggregate = "Name-sum" }).Errors["aggregate"]);

        // Of two sorts on Name, the first is kept (ascending), and Bogus is ignored without making
        // the parse invalid.
        var ignored = Parse(new() { Sort = "Name-asc~NAME-desc~Bogus-asc" });
        Assert.True(ignored.IsValid);
        Assert.Equal(("Name", false), (ignored.Sorts.Single().Field, ignored.Sorts.Single().Descending));
        var refused = Parse(new() { Sort = "Bogus-asc" }, new DataSourceOptions { UnknownSort = DataSourceUnknownSortBehavior.BadRequest });
        // In BadRequest mode the unknown field is an error, so it is not also listed as ignored.
        Assert.Equal(["Sorting by this field is not supported."], refused.Errors["sort"]);
        Assert.Empty(refused.IgnoredSortFields);
    }

    /// <summary>
    /// Columns: page, pageSize, skip, take, groupPaging, max, default, expected skip, expected
    /// take. Size 500 is capped to 100, and page 3 skips 200. Size 0 takes the default 20, and page
    /// 0 acts as page 1. With no size and no default, nothing is paged. int.MaxValue does not
    /// overflow. Skip −5 becomes 0 and take 500 becomes 100. Default 50 is capped to 10. Explicit
    /// skip and take beat page 5.
    /// </summary>
    [Theory]
    [InlineData(3, 500, null, null, false, 100, 0, 200, 100)]
    [InlineData(2, 0, null, null, false, 100, 20, 20, 20)]
    [InlineData(0, 10, null, null, false, 100, 0, 0, 10)]
    [InlineData(4, null, null, null, false, 100, 0, 0, null)]
    [InlineData(int.MaxValue, 1000, null, null, false, 1000, 0, int.MaxValue, 1000)]
    [InlineData(null, null, -5, 500, false, 100, 0, 0, 100)]
    [InlineData(null, null, null, null, false, 10, 50, 0, 10)]
    [InlineData(5, 10, 4, 2, true, 100, 0, 4, 2)]
    [InlineData(2, 10, null, null, true, 100, 0, 10, 10)]
    public void Paging_resolves_to_skip_and_take(int? page, int? pageSize, int? skip, int? take, bool groupPaging,
        int maxPageSize, int defaultPageSize, int expectedSkip, int? expectedTake)
    {
        var request = new DataSourceRequest { Page = page, PageSize = pageSize, Skip = skip, Take = take, GroupPaging = groupPaging };
        var options = new DataSourceOptions { MaxPageSize = maxPageSize, DefaultPageSize = defaultPageSize };

        // ResolvePaging returns skip and take as a tuple, and a null take means no limit.
        Assert.Equal((expectedSkip, expectedTake), DataSourceRequestParser.ResolvePaging(request, options));
    }
}
