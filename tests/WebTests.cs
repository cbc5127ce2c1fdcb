/*
 * The tests start the example app in memory through a WebApplicationFactory shared by the whole
 * class and send it the query strings a grid sends. Each test calls Get to obtain the status,
 * media type and parsed JSON body, then checks paging, grouping, aggregates, projected columns,
 * validation problems or the OpenAPI document.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Talrenia.AspNetCore.DataSource.Tests;

/// <summary>Runs the example app in process and asks its endpoints as a grid does.</summary>
public class WebTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private async Task<(HttpStatusCode Status, string? ContentType, JsonElement Body)> Get(string url)
    {
        using var response = await factory.CreateClient().GetAsync(url);
        // Clone gives an element that stays usable apart from the parsed document, so the body can
        // be returned from here.
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        // MediaType drops parameters such as charset, so the later comparison with the bare
        // problem type holds.
        return (response.StatusCode, response.Content.Headers.ContentType?.MediaType, body);
    }

    [Fact]
    public async Task The_action_answers_groups_and_aggregates_of_the_entity_rows()
    {
        var (status, _, body) = await Get("/api/products?filter=Category~eq~'Veg'&sort=Price-desc&page=1&pageSize=2&aggregate=Price-sum&group=Category-asc");

        Assert.Equal(HttpStatusCode.OK, status);
        // Total counts all three matching Veg rows, while Rows below holds only the pageSize of 2.
        Assert.Equal(3, body.GetProperty("Total").GetInt32());
        var veg = body.GetProperty("Groups").EnumerateArray().Single();
        Assert.Equal("Veg", veg.GetProperty("Key").GetString());
        Assert.Equal(3.9m, veg.GetProperty("Aggregates").GetProperty("Price").GetProperty("Sum").GetDecimal());
        // Sorting by Price descending and taking page 1 with pageSize 2 must give exactly these
        // two names in this order.
        Assert.Equal(["Leek", "Potato"], veg.GetProperty("Rows").EnumerateArray().Select(r => r.GetProperty("name").GetString()));
        Assert.Equal(3.9m, body.GetProperty("AggregateResults")[0].GetProperty("Value").GetDecimal());
    }

    [Fact]
    public async Task The_endpoint_answers_projected_rows()
    {
        // The ~or~ joins both conditions, so a row is kept if it has a null Stock or a Price of at
        // least 2.5.
        var (status, _, body) = await Get("/api/product-rows?filter=Stock~eq~null~or~Price~gte~2.5&sort=Name-asc");

        Assert.Equal(HttpStatusCode.OK, status);
        var rows = body.GetProperty("Data").EnumerateArray().ToList();
        Assert.Equal(["Banana", "Bread", "Potato"], rows.Select(r => r.GetProperty("name").GetString()));
        // The projection must expose only these three camel-cased properties, in this order.
        Assert.Equal(["id", "name", "price"], rows[0].EnumerateObject().Select(p => p.Name));
    }

    [Theory]
    [InlineData("/api/products")]
    [InlineData("/api/product-rows")]
    public async Task A_bad_request_answers_a_validation_problem(string path)
    {
        // Each of the four parameters is malformed, so each must get its own entry under errors.
        var (status, contentType, body) = await Get(path + "?filter=Nope~eq~1&sort=Price-up&group=Price&aggregate=Name-sum");

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("application/problem+json", contentType);
        // Order makes the check independent of the order in which the response lists the keys.
        Assert.Equal(["aggregate", "filter", "group", "sort"], body.GetProperty("errors").EnumerateObject().Select(e => e.Name).Order());
    }

    [Fact]
    public async Task The_openapi_document_declares_both_responses()
    {
        var (_, _, document) = await Get("/openapi/v1.json");

        foreach (var (path, row) in new[] { ("/api/products", "Product"), ("/api/product-rows", "ProductRow") })
        {
            var responses = document.GetProperty("paths").GetProperty(path).GetProperty("get").GetProperty("responses");
            Assert.Equal($"#/components/schemas/DataSourceResultOf{row}",
                responses.GetProperty("200").GetProperty("content").GetProperty("application/json").GetProperty("schema").GetProperty("$ref").GetString());
            Assert.True(responses.GetProperty("400").GetProperty("content").TryGetProperty("application/problem+json", out _));
        }
    }
}
