/*
 * Runs filter strings against the seeded products, both in memory and through EF Core over SQLite,
 * and compares the ids that come back in order. It also checks the parser's messages for filters
 * that are refused. Expect() runs a whole query, while Error() only parses against TestData.Map().
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.AspNetCore.DataSource.Tests;

public class FilterTests
{
    private static async Task Expect(bool sqlite, string filter, params int[] ids) => await Expect(sqlite, filter, null, ids);

    /// <summary>
    /// The request names no sort, so the map's key orders the rows. Each expected id list is
    /// therefore ascending.
    /// </summary>
    private static async Task Expect(bool sqlite, string filter, DataSourceOptions? options, params int[] ids)
    {
        // Disposing the data closes the SQLite connection, which drops the in-memory database
        // after each check.
        using var data = new TestData(sqlite);
        var result = await data.Products.ToDataSourceResultAsync(new DataSourceRequest { Filter = filter }, TestData.Map(), options);
        Assert.Equal(ids, result.Data.Select(p => p.Id));
    }

    /// <summary>
    /// The map is needed here because field kinds and operators are checked during parsing, before
    /// any query runs.
    /// </summary>
    private static string? Error(string filter) =>
        DataSourceRequestParser.Parse(new DataSourceRequest { Filter = filter }, TestData.Map()).Errors.GetValueOrDefault("filter")?.Single();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_filter_selects_the_matching_rows(bool sqlite)
    {
        // and binds tighter than or. (Veg and Price ≥ 2) gives 4 and 5. Added after 1 May and
        // discontinued gives 6. 'VEG' still matches Veg because string comparisons ignore case by
        // default.
        await Expect(sqlite,
            "(Category~eq~'VEG'~and~Price~gte~2)~or~Added~gt~datetime'2024-05-01T00-00-00'~and~Status~eq~discontinued", 4, 5, 6);
    }

    [Fact]
    public void A_filter_value_reaches_sql_as_a_parameter()
    {
        using var data = new TestData(sqlite: true);
        // The doubled quote is an escape, so the value is zq'x. 4321 is a number chosen so it
        // could not appear in the SQL by chance.
        var parsed = DataSourceRequestParser.Parse(new DataSourceRequest { Filter = "Name~contains~'zq''x'~and~Stock~gt~4321" }, TestData.Map());

        // For SQLite, ToQueryString writes parameter settings before the statement. Slicing from
        // SELECT checks only the statement, which must name parameters and hold no literal values.
        var sql = data.Products.ApplyDataSourceFilter(parsed).ToQueryString();
        var statement = sql[sql.IndexOf("SELECT")..];

        Assert.Matches(@"\.param set @\w+ 'zq''x'", sql);
        Assert.DoesNotContain("zq", statement);
        Assert.DoesNotContain("4321", statement);
        Assert.Matches(@"""Stock"" > @\w+", statement);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Nulls_match_as_the_operators_say(bool sqlite)
    {
        // eq null and neq undefined both test for null: only row 6 has no category. Stock isnull
        // gives row 2, and Price cannot be null, so it matches nothing.
        await Expect(sqlite, "Category~eq~null", 6);
        await Expect(sqlite, "Category~neq~undefined", 1, 2, 3, 4, 5);
        await Expect(sqlite, "Stock~isnull~null", 2);
        await Expect(sqlite, "Price~isnull~null");
        // Negative string operators keep the null-category row 6, and the two Stock neq conditions
        // keep row 2, whose stock is null.
        await Expect(sqlite, "Category~neq~'veg'", 1, 2, 6);
        await Expect(sqlite, "Category~doesnotcontain~'eg'", 1, 2, 6);
        await Expect(sqlite, "Stock~neq~30~and~Stock~neq~0", 1, 2, 4, 6);
        // Row 4 has no supplier, so only the rows supplied by Acme match.
        await Expect(sqlite, "Supplier.Name~eq~'acme'", 3, 5);
        await Expect(sqlite, "Category~isnullorempty~null", 6);
        // isnotempty counts the null category as not empty, while isempty finds no empty string
        // among the rows.
        await Expect(sqlite, "Category~isnotempty~null", 1, 2, 3, 4, 5, 6);
        await Expect(sqlite, "Category~isempty~null");
        await Expect(sqlite, "Category~isnotnullorempty~null", 1, 2, 3, 4, 5);
        // Operators that order values refuse null rather than matching nothing.
        Assert.Equal("The operator 'lt' needs a value for Stock.", Error("Stock~lt~null"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task String_operators_ignore_case_unless_told_not_to(bool sqlite)
    {
        await Expect(sqlite, "Category~startswith~'FR'", 1, 2);
        // Apple and Endive end in e, and Daikon ends in n.
        await Expect(sqlite, "Name~endswith~'E'~or~Name~endswith~'N'", 1, 4, 5);
        await Expect(sqlite, "Name~contains~'g''s'", 6);
        // Turning LowerCaseStrings off makes eq case-sensitive, so 'VEG' no longer matches Veg.
        await Expect(sqlite, "Category~eq~'VEG'", new DataSourceOptions { LowerCaseStrings = false });
    }

    [Fact]
    public void Operators_follow_the_field_kind()
    {
        Assert.Equal("The operator 'gt' is not supported for Name.", Error("Name~gt~'a'"));
        Assert.Equal("The operator 'lt' is not supported for Status.", Error("Status~lt~1"));
        Assert.Equal("The operator 'contains' is not supported for Price.", Error("Price~contains~1"));
        Assert.Equal("The operator 'isempty' is not supported for Stock.", Error("Stock~isempty~null"));
        // A bare word is not accepted as a string value.
        Assert.Equal("Name must be compared with a quoted string.", Error("Name~eq~Apple"));
    }

    /// <summary>
    /// Each value is converted to the field's type. '30' becomes the int 30 (row 3). 1e0 is 1, so
    /// prices 0.5 and 0.8 match. 1 is Discontinued (rows 4 and 6). A date without a time is
    /// midnight, so lte includes the Carrot added on 5 March.
    /// </summary>
    [Theory]
    [InlineData("Stock~eq~'30'", new[] { 3 })]
    [InlineData("Price~lt~1e0", new[] { 2, 3 })]
    [InlineData("Status~eq~1", new[] { 4, 6 })]
    [InlineData("Added~lt~'2024-03-05'", new[] { 1, 2 })]
    [InlineData("Added~lte~'2024-03-05T00:00'", new[] { 1, 2, 3 })]
    [InlineData("Added~eq~datetime'2024-03-20T00-00-00.0'", new[] { 4 })]
    public async Task Values_convert_to_the_field_type(string filter, int[] ids)
    {
        // These conversions are checked in memory only.
        await Expect(false, filter, ids);
    }

    /// <summary>
    /// The cases refused are a fraction for an int, a value past int's range, a word for a number,
    /// an unknown enum name, a day-first date and an unquoted date.
    /// </summary>
    [Theory]
    [InlineData("Stock~eq~1.5", "Stock must be compared with a number in range.")]
    [InlineData("Stock~eq~99999999999", "Stock must be compared with a number in range.")]
    [InlineData("Price~gt~abc", "Price must be compared with a number in range.")]
    [InlineData("Status~eq~Retired", "Status must be compared with one of its names or a number.")]
    [InlineData("Added~gt~'31/01/2024'", "Added must be compared with a date such as datetime'2024-01-31T13-45-00'.")]
    [InlineData("Added~gt~2024-01-31", "Added must be compared with a date such as datetime'2024-01-31T13-45-00'.")]
    public void Values_that_do_not_convert_are_refused(string filter, string message)
    {
        Assert.Equal(message, Error(filter));
    }
}
