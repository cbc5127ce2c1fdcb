/*
 * The library's example app: products in an in-memory SQLite database, created and seeded at
 * start, served through an MVC action at /api/products and a minimal API endpoint at
 * /api/product-rows, with the OpenAPI document at /openapi/v1.json.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Talrenia.AspNetCore.DataSource;
using Talrenia.AspNetCore.DataSource.Example;

var builder = WebApplication.CreateBuilder(args);

// A shared-cache in-memory database lives while one connection to it is open, so the app holds
// one for its whole life and leaves nothing on disk; the name is new for each app in a process.
var database = new SqliteConnection($"Data Source=products-{Guid.NewGuid():N};Mode=Memory;Cache=Shared");
database.Open();
builder.Services.AddSingleton(database);
builder.Services.AddDbContext<ProductDb>(options => options.UseSqlite(database.ConnectionString));
builder.Services.AddSingleton(DataSourceFieldMap<Product>.FromProperties().Key(p => p.Id));
builder.Services.AddControllers();
builder.Services.AddOpenApi();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<ProductDb>().Seed();
}

app.MapOpenApi();
app.MapControllers();
app.MapGet("/api/product-rows", ([AsParameters] DataSourceRequest request, ProductDb db, DataSourceFieldMap<Product> map,
        CancellationToken cancellationToken) =>
        db.Products.ToDataSourceHttpResultAsync(request, map, p => new ProductRow(p.Id, p.Name, p.Price), cancellationToken: cancellationToken))
    .ProducesDataSource<ProductRow>();

app.Run();
