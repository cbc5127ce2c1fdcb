/*
 * Runs whole requests through the query extensions, both in memory and over SQLite, and checks the
 * rows, totals, aggregates and nested groups that come back. Run() queries TestData's products
 * with its map unless another map is given, and Ids() writes row ids as a comma-joined string so
 * orders compare at a glance. CountingExecutor shows which executor a request used. Later tests
 * cover every overload, the separate filter, sort and page steps, and the refusal of an invalid
 * parse.
 */
namespace Talrenia.AspNetCore.DataSource.Tests;

public class QueryTests
{
    /// <summary>Counts the row lists it runs, to see which executor a request went through.</summary>
    private sealed class CountingExecutor : DataSourceQueryExecutor
    {
        public int Lists { get; private set; }

        /// <summary>
        /// It still defers to the base executor, so rows load normally while each list request is
        /// counted.
        /// </summary>
        public override Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
        {
            Lists++;
            return base.ToListAsync(query, cancellationToken);
        }
    }

    private static Task<DataSourceResult<Product>> Run(TestData data, DataSourceRequest request,
        DataSourceOptions? options = null, DataSourceFieldMap<Product>? map = null) =>
        data.Products.ToDataSourceResultAsync(request, map ?? TestData.Map(), options);

    private static string Ids(IEnumerable<Product> rows) => string.Join(",", rows.Select(r => r.Id));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Rows_sort_and_page(bool sqlite)
    {
        using var data = new TestData(sqlite);

        // Price descending gives 6, 5, 4, 1, 3, 2, so page 2 of size 2 is 4, 1. Total counts all 6
        // filtered rows, not the page.
        var page = await Run(data, new() { Sort = "Price-desc", Page = 2, PageSize = 2 });
        Assert.Equal((6, "4,1"), (page.Total, Ids(page.Data)));
        // Rows with equal status keep the key's order.
        Assert.Equal("3,5,4", Ids((await Run(data, new() { Sort = "Status-asc", Skip = 2, Take = 3 })).Data));
        // Status ascending with the key gives 1, 2, 3, 5, 4, 6. Skipping 2 leaves 3, 5, 4 for the
        // check above. The Bogus sort is ignored, so Name descending alone orders this run.
        Assert.Equal("6,5,4,3,2,1", Ids((await Run(data, new() { Sort = "Bogus-asc~Name-desc" })).Data));

        // The map's default sort applies only when the request names no sort.
        var byDefault = TestData.Map().DefaultSort(p => p.Price, descending: true);
        Assert.Equal("6,5,4,1,3,2", Ids((await Run(data, new(), map: byDefault)).Data));
        // Category ascending puts the null group first (6), then Fruit (1, 2) and Veg (5, 4, 3).
        // Inside each group the rows still follow the price default.
        Assert.Equal("6,1,2,5,4,3", Ids((await Run(data, new() { Group = "Category-asc" }, map: byDefault)).Groups!.SelectMany(g => g.Rows!)));
        // "Name" has no direction, so it is dropped and the default sort applies.
        Assert.Equal("6,5,4,1,3,2", Ids((await Run(data, new() { Sort = "Name" }, map: byDefault)).Data));

        // Size 100 is capped to 4, and a request with no size takes the default 3.
        var capped = new DataSourceOptions { MaxPageSize = 4, DefaultPageSize = 3 };
        Assert.Equal("1,2,3,4", Ids((await Run(data, new() { PageSize = 100 }, capped)).Data));
        Assert.Equal("1,2,3", Ids((await Run(data, new(), capped)).Data));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Aggregates_cover_the_filtered_set(bool sqlite)
    {
        using var data = new TestData(sqlite);

        // Veg is rows 3, 4 and 5, with prices 0.8, 2 and 3 and stocks 30, 5 and 0. That gives sum
        // 5.8, min 0.8, max 3, average 5.8/3, count 3 and average 35/3. All of these cover all
        // three rows even though the page holds one.
        var result = await Run(data, new()
        {
            Filter = "Category~eq~'veg'", Aggregate = "Price-sum-min-max-average~Stock-count-average~Name-max", PageSize = 1,
        });

        Assert.Single(result.Data);
        Assert.Equal(["Sum_Price", "Min_Price", "Max_Price", "Average_Price", "Count_Stock", "Average_Stock", "Max_Name"],
            result.AggregateResults.Select(a => a.FunctionName));
        // Rounding to 6 places lets decimal results and values stored as SQLite REAL compare
        // equal.
        Assert.Equal(new[] { 5.8, 0.8, 3.0, 5.8 / 3, 3, 35.0 / 3 }.Select(v => Math.Round(v, 6)),
            result.AggregateResults.Take(6).Select(a => Math.Round(Convert.ToDouble(a.Value), 6)));
        Assert.Equal("Endive", result.AggregateResults[6].Value);

        // With no matching rows, the aggregate list is empty rather than holding zeros.
        Assert.Empty((await Run(data, new() { Filter = "Price~gt~100", Aggregate = "Price-sum" })).AggregateResults);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_page_rows_nest_into_groups(bool sqlite)
    {
        using var data = new TestData(sqlite);

        // Category descending, then Status, then Name descending orders the rows as 5, 3
        // (Veg/Active), 4 (Veg/Discontinued), 2, 1 (Fruit), 6 (no category). A page of 4 holds 5,
        // 3, 4 and 2, so only Veg and Fruit appear. The rows sit in Groups, and Data is empty.
        var result = await Run(data, new() { Group = "Category-desc~Status-asc", Aggregate = "Price-max", Sort = "Name-desc", PageSize = 4 });

        Assert.Empty(result.Data);
        Assert.Equal(6, result.Total);
        var (veg, fruit) = (result.Groups![0], result.Groups[1]);
        Assert.Equal(2, result.Groups.Count);
        // ItemCount counts the group's rows on the page: Fruit shows 1 although it has 2 rows.
        Assert.Equal(("Category", "Veg", true, 3), (veg.Member, veg.Key, veg.HasSubgroups, veg.ItemCount));
        Assert.Equal(3.0, Convert.ToDouble(veg.Aggregates["Price"].Max));
        Assert.Equal([Status.Active, Status.Discontinued], veg.Subgroups!.Select(s => (Status)Convert.ToInt32(s.Key)));
        Assert.Equal("5,3", Ids(veg.Subgroups[0].Rows!));
        Assert.Equal(2.0, Convert.ToDouble(veg.Subgroups[1].Aggregates["Price"].Max));
        // A group's aggregates cover all its rows, not only those on the page.
        Assert.Equal(("Fruit", 1, 1.5), (fruit.Key, fruit.ItemCount, Convert.ToDouble(fruit.Aggregates["Price"].Max)));
        Assert.Equal("2", Ids(fruit.Subgroups!.Single().Rows!));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Group_paging_pages_the_top_level_groups(bool sqlite)
    {
        using var data = new TestData(sqlite);

        // Group paging pages the top-level groups Veg, Fruit and the null group, so Total is 3 and
        // skip 1 take 1 selects Fruit.
        var result = await Run(data, new() { Group = "Category-desc~Status-asc", Aggregate = "Stock-sum", GroupPaging = true, Skip = 1, Take = 1 });

        Assert.Equal(3, result.Total);
        var fruit = Assert.Single(result.Groups!);
        // Here ItemCount counts all of Fruit's rows. Its subgroups are left empty while
        // HasSubgroups stays true. Stock sums as 10 + null = 10, and the overall 52 is 10 + 30 + 5
        // + 0 + 7.
        Assert.Equal(("Fruit", 2, true), (fruit.Key, fruit.ItemCount, fruit.HasSubgroups));
        Assert.Equal(10, Convert.ToInt32(fruit.Aggregates["Stock"].Sum));
        Assert.Empty(fruit.Subgroups!);
        Assert.Equal(52, Convert.ToInt32(result.AggregateResults.Single().Value));

        // Ascending puts the null category first. With group paging, groups come back without
        // their rows.
        var single = await Run(data, new() { Group = "Category-asc", GroupPaging = true, Page = 1, PageSize = 2 });
        Assert.Equal([(null, 1), ("Fruit", 2)], single.Groups!.Select(g => (g.Key, g.ItemCount)));
        Assert.All(single.Groups!, g => Assert.Empty(g.Rows!));
        // An empty filtered set yields an empty group list rather than null.
        Assert.Empty((await Run(data, new() { Filter = "Price~gt~100", Group = "Category-asc", GroupPaging = true })).Groups!);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Grouped_rows_report_their_subgroup_count(bool sqlite)
    {
        using var data = new TestData(sqlite);

        // Veg has rows from Acme and from no supplier, so it holds 2 subgroups, and Fruit has only
        // Farm. The last level has no subgroups of its own and reports 0.
        var result = await Run(data, new() { Group = "Category-desc~Supplier.Name-asc", IncludeSubGroupCount = true, PageSize = 4 });

        Assert.Equal([("Veg", 2), ("Fruit", 1)], result.Groups!.Select(g => (g.Key, g.SubgroupCount)));
        Assert.All(result.Groups!.SelectMany(g => g.Subgroups!), s => Assert.Equal(0, s.SubgroupCount));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Paged_groups_report_their_subgroup_count(bool sqlite)
    {
        using var data = new TestData(sqlite);

        var result = await Run(data, new() { Group = "Category-desc~Supplier.Name-asc", IncludeSubGroupCount = true, GroupPaging = true, PageSize = 2 });

        // Veg's suppliers are Acme and none; the count covers the whole filtered set, not a page.
        Assert.Equal([("Veg", 2), ("Fruit", 1)], result.Groups!.Select(g => (g.Key, g.SubgroupCount)));
        // Skip 2 leaves only the null-category group, whose one row gives one Status subgroup.
        Assert.Equal([(null, 1)], (await Run(data, new() { Group = "Category-desc~Status-asc", IncludeSubGroupCount = true, GroupPaging = true, Skip = 2 }))
            .Groups!.Select(g => (g.Key, g.SubgroupCount)));
    }

    [Fact]
    public async Task Subgroup_counts_stay_zero_unless_asked()
    {
        using var data = new TestData(sqlite: false);

        // Without IncludeSubGroupCount, neither row paging nor group paging fills in the counts.
        var rows = await Run(data, new() { Group = "Category-desc~Status-asc" });
        var paged = await Run(data, new() { Group = "Category-desc~Status-asc", GroupPaging = true });

        Assert.All(rows.Groups!.Concat(paged.Groups!), g => Assert.Equal(0, g.SubgroupCount));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_request_runs_through_every_overload(bool sqlite)
    {
        using var data = new TestData(sqlite);
        var map = TestData.Map();
        // Fruit grouped by name descending gives a Banana group and then an Apple group, each
        // holding one row.
        var request = new DataSourceRequest { Filter = "Category~eq~'fruit'", Group = "Name-desc" };

        var projected = await data.Products.ToDataSourceResultAsync(request, map, p => new ProductRow { Id = p.Id, Name = p.Name });
        Assert.Equal(["Banana", "Apple"], projected.Groups!.Select(g => g.Rows!.Single().Name));

        // The post-load delegate gets the page's rows and must return one result per row. Dropping
        // a row makes the call throw InvalidOperationException.
        var mapped = await data.Products.ToDataSourceResultAsync(request, map,
            (rows, _) => Task.FromResult(rows.Select(r => r.Name.ToUpperInvariant())));
        Assert.Equal(["BANANA", "APPLE"], mapped.Groups!.Select(g => g.Rows!.Single()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => data.Products.ToDataSourceResultAsync(request, map,
            (rows, _) => Task.FromResult(rows.Skip(1).Select(r => r.Name))));

        // These overloads take an existing parse, so the request is not parsed again.
        var parsed = DataSourceRequestParser.Parse(request, map);
        Assert.Equal(2, (await data.Products.ToDataSourceResultAsync(parsed)).Total);
        Assert.Equal(2, (await data.Products.ToDataSourceResultAsync(parsed, p => p.Name)).Groups!.Count);
        Assert.Equal(2, (await data.Products.ToDataSourceResultAsync(parsed, (rows, _) => Task.FromResult(rows.Select(r => r.Id)))).Total);

        // The synchronous overloads group the same way.
        Assert.Equal(2, data.Products.ToDataSourceResult(request, map).Groups!.Count);
        Assert.Equal([2, 1], data.Products.ToDataSourceResult(request, map, rows => rows.Select(r => r.Id)).Groups!.Select(g => g.Rows!.Single()));
        Assert.Equal(2, data.Products.ToDataSourceResult(parsed).Total);

        // The executor passed in wins over the options' executor, which wins over the default.
        var (passed, configured) = (new CountingExecutor(), new CountingExecutor());
        var options = new DataSourceOptions { Executor = configured };
        // Each request lists rows once, so the counts show which executor ran.
        await data.Products.ToDataSourceResultAsync(request, map, options, passed);
        Assert.Equal((1, 0), (passed.Lists, configured.Lists));
        await data.Products.ToDataSourceResultAsync(request, map, options);
        Assert.Equal((1, 1), (passed.Lists, configured.Lists));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_steps_compose_and_refuse_an_invalid_parse(bool sqlite)
    {
        using var data = new TestData(sqlite);
        // Veg by price descending is 5 (3.0), 4 (2.0), 3 (0.8), and page 1 of size 2 gives 5, 4.
        var parsed = DataSourceRequestParser.Parse(new DataSourceRequest { Filter = "Category~eq~'veg'", Sort = "Price-desc", Page = 1, PageSize = 2 }, TestData.Map());

        // Applied by hand, the steps chain in the order filter, sort, page.
        Assert.Equal("5,4", Ids(data.Products.ApplyDataSourceFilter(parsed).ApplyDataSourceSort(parsed).ApplyDataSourcePage(parsed).ToList()));

        // Every part of this request fails. Each step throws, even paging, whose own values are
        // fine, because an invalid parse is refused as a whole.
        var invalid = DataSourceRequestParser.Parse(new DataSourceRequest { Filter = "Nope~eq~1", Sort = "Name-up", Group = "Nope-asc", Aggregate = "Nope-sum" }, TestData.Map());
        Assert.Throws<DataSourceRequestException>(() => data.Products.ApplyDataSourceFilter(invalid));
        Assert.Throws<DataSourceRequestException>(() => data.Products.ApplyDataSourceSort(invalid));
        Assert.Throws<DataSourceRequestException>(() => data.Products.ApplyDataSourcePage(invalid));
        var refused = await Assert.ThrowsAsync<DataSourceRequestException>(() => data.Products.ToDataSourceResultAsync(invalid));
        // The exception carries the errors by key, and its message writes each one as "key:
        // message".
        Assert.Equal(["aggregate", "filter", "group", "sort"], refused.Errors.Keys.Order());
        Assert.Contains("sort: Sort directions must be asc or desc.", refused.Message);
    }
}
