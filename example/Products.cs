/*
 * The example's data: a product entity, the smaller row that the minimal API endpoint returns, the
 * EF Core context over SQLite with its seed, and the MVC controller that serves the entity rows.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.AspNetCore.DataSource.Example;

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int? Stock { get; set; }
}

/// <summary>The row shape of <c>/api/product-rows</c>.</summary>
public record ProductRow(int Id, string Name, decimal Price);

public class ProductDb(DbContextOptions<ProductDb> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();

    /// <summary>
    /// SQLite cannot order or compare decimal columns, so prices are stored as REAL.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<Product>().Property(p => p.Price).HasConversion<double>();

    /// <summary>Creates the tables and adds the example's products.</summary>
    public void Seed()
    {
        Database.EnsureCreated();
        Products.AddRange(
            new Product { Id = 1, Name = "Apple", Category = "Fruit", Price = 1.20m, Stock = 50 },
            new Product { Id = 2, Name = "Banana", Category = "Fruit", Price = 0.50m },
            new Product { Id = 3, Name = "Carrot", Category = "Veg", Price = 0.80m, Stock = 30 },
            new Product { Id = 4, Name = "Leek", Category = "Veg", Price = 2.10m, Stock = 12 },
            new Product { Id = 5, Name = "Potato", Category = "Veg", Price = 1.00m },
            new Product { Id = 6, Name = "Bread", Category = "Bakery", Price = 2.50m, Stock = 8 });
        SaveChanges();
    }
}

[ApiController]
[Route("api/products")]
public class ProductsController(ProductDb db, DataSourceFieldMap<Product> map) : ControllerBase
{
    /// <summary>The products as entity rows, filtered, sorted, grouped, aggregated and paged.</summary>
    [HttpGet]
    [ProducesDataSource(typeof(Product))]
    public Task<IActionResult> Get([FromQuery] DataSourceRequest request, CancellationToken cancellationToken)
        => db.Products.ToDataSourceActionResultAsync(request, map, cancellationToken: cancellationToken);
}
