/*
 * Checks that a field map limits parsing and querying to the fields and operations it declares.
 * Map() starts from the product's properties. It adds the supplier's name under its path and again
 * as a non-sortable alias, narrows Price and Category, drops Stock, and sets a key and two default
 * sorts. Error() parses a request against that map and returns the one message filed under a given
 * key.
 */
namespace Talrenia.AspNetCore.DataSource.Tests;

public class FieldMapTests
{
    /// <summary>
    /// Names here are given in mixed case and with padding, such as "stock" and " GT". The tests
    /// below expect them to match Stock and gt, so lookups appear to trim and ignore case.
    /// </summary>
    private static DataSourceFieldMap<Product> Map() => DataSourceFieldMap<Product>.FromProperties()
        .Field(p => p.Supplier!.Name)
        .Field("Vendor", p => p.Supplier!.Name, f => f.Sortable(false))
        .Field(p => p.Price, f => f.NotGroupable().NotAggregatable().Operators(" GT", "lt"))
        .Field(p => p.Category, f => f.Filterable(false))
        .Remove("stock")
        .Key(p => p.Id)
        .DefaultSort(p => p.Category, descending: true)
        .DefaultSort(p => p.Name);

    /// <summary>
    /// BadRequest makes a sort on an unknown or unsortable field an error rather than a silently
    /// ignored field. Single() asserts that exactly one message sits under the key, and the result
    /// is null when the key has none.
    /// </summary>
    private static string? Error(DataSourceRequest request, string key) =>
        DataSourceRequestParser.Parse(request, Map(), new DataSourceOptions { UnknownSort = DataSourceUnknownSortBehavior.BadRequest })
            .Errors.GetValueOrDefault(key)?.Single();

    [Fact]
    public void A_map_allows_only_what_it_declares()
    {
        var map = Map();
        // The Supplier navigation is absent, and so is Stock, which was removed. The path
        // Supplier.Name and the alias Vendor are present. Order() sorts the names so the
        // comparison does not depend on declaration order.
        Assert.Equal(["Added", "Category", "Id", "Name", "Price", "Status", "Supplier.Name", "SupplierId", "Vendor"],
            map.Fields.Select(f => f.Name).Order());

        // The lowercase path "supplier.name" passes, and gt passes for Price because it is one of
        // the operators left to Price.
        Assert.True(DataSourceRequestParser.Parse(new DataSourceRequest
        {
            Filter = "supplier.name~eq~'acme'~and~Price~gt~1", Sort = "Category-asc", Group = "Vendor-asc", Aggregate = "Name-count",
        }, map).IsValid);

        Assert.Equal("Sorting by this field is not supported.", Error(new() { Sort = "Vendor-asc" }, "sort"));
        Assert.Equal("Filtering by this field is not supported.", Error(new() { Filter = "Category~eq~'Veg'" }, "filter"));
        Assert.Equal("Filtering by this field is not supported.", Error(new() { Filter = "Stock~eq~1" }, "filter"));
        Assert.Equal("The operator 'eq' is not supported for Price.", Error(new() { Filter = "Price~eq~1" }, "filter"));
        Assert.Equal("Grouping by Price is not supported.", Error(new() { Group = "Price-asc" }, "group"));
        Assert.Equal("The aggregate sum of Price is not supported.", Error(new() { Aggregate = "Price-sum" }, "aggregate"));

        // The key and the default sorts order a request that names no sort.
        var rows = TestData.Seed().AsQueryable().ToDataSourceResult(new DataSourceRequest(), map).Data;
        // Category descending puts Veg (Carrot, Daikon, Endive) first, then Fruit (Apple, Banana),
        // and the null category (Fig's) last. Name then orders the rows within each category.
        Assert.Equal(["Carrot", "Daikon", "Endive", "Apple", "Banana", "Fig's"], rows.Select(r => r.Name));
    }

    [Fact]
    public void A_map_refuses_fields_it_cannot_serve()
    {
        // A property map built without additions lists no navigation property.
        var map = DataSourceFieldMap<Product>.FromProperties();
        Assert.DoesNotContain(map.Fields, f => f.Name == "Supplier");
        // Each call adds nothing and throws: a whole navigation object, a method call rather than
        // a member path, and a blank field name.
        Assert.Throws<ArgumentException>(() => map.Field(p => p.Supplier));
        Assert.Throws<ArgumentException>(() => map.Field(p => p.Name.ToUpper()));
        Assert.Throws<ArgumentException>(() => map.Field(" ", p => p.Name));

        // An operator outside the kind's set throws and leaves the field as it was.
        Assert.Throws<ArgumentException>(() => map.Field(p => p.Name, f => f.Operators("eq", "gt")));
        // The padded, lowercase lookup still finds Name, and its operators are still the full
        // string set after the rejected Operators call.
        Assert.True(map.TryGetField(" name ", out var name));
        Assert.Equal(DataSourceFilterOperator.ForStrings, name.Operators);
    }
}
