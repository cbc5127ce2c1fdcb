/*
 * The products every test queries, served either in memory through AsQueryable or through EF Core
 * over an in-memory SQLite connection that lives as long as the TestData instance.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.AspNetCore.DataSource.Tests;

/// <summary>
/// Active is 0 and Discontinued is 1. Seed rows that set no Status are Active.
/// </summary>
public enum Status { Active, Discontinued }

public class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// The nullable Category, Stock and Supplier supply the null cases that the filter and group tests
/// rely on.
/// </summary>
public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Category { get; set; }
    public decimal Price { get; set; }
    public int? Stock { get; set; }
    public Status Status { get; set; }
    public DateTime Added { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
}

/// <summary>
/// This is the target of the projection overloads, and it holds only Id and Name.
/// </summary>
public class ProductRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// This context is built only for the SQLite runs.
/// </summary>
public class ProductDb(DbContextOptions<ProductDb> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();

    // SQLite cannot order or compare decimal columns, so prices are stored as REAL.
    protected override void OnModelCreating(ModelBuilder model)
        => model.Entity<Product>().Property(p => p.Price).HasConversion<double>();
}

/// <summary>The seeded products, in memory or over SQLite.</summary>
public sealed class TestData : IDisposable
{
    /// <summary>
    /// The connection stays null for in-memory data, and Dispose skips it then.
    /// </summary>
    private readonly SqliteConnection? _connection;

    public TestData(bool sqlite)
    {
        // In memory, Db stays null and Products queries the list through LINQ to Objects.
        if (!sqlite)
        {
            Products = Seed().AsQueryable();
            return;
        }

        // A ":memory:" database exists only while its connection is open. Handing EF Core this
        // open connection keeps it on the same database for every query until Dispose.
        _connection = new SqliteConnection("DataSource=:memory:");
        _connection.Open();
        Db = new ProductDb(new DbContextOptionsBuilder<ProductDb>().UseSqlite(_connection).Options);
        // EnsureCreated builds the tables from the model, including the decimal-to-double
        // conversion of Price.
        Db.Database.EnsureCreated();
        // Both farm rows point to one Supplier instance, so each supplier is inserted once through
        // the navigation.
        Db.Products.AddRange(Seed());
        Db.SaveChanges();
        // Clearing the tracker makes later queries read rows from the database rather than hand
        // back the objects Seed built.
        Db.ChangeTracker.Clear();
        // Include loads Supplier with each row, as the in-memory rows already carry it.
        Products = Db.Products.Include(p => p.Supplier);
    }

    public ProductDb? Db { get; }

    public IQueryable<Product> Products { get; }

    /// <summary>
    /// There is no default sort, so requests without a sort come back in key order.
    /// </summary>
    public static DataSourceFieldMap<Product> Map() => DataSourceFieldMap<Product>.FromProperties()
        .Field(p => p.Supplier!.Name)
        .Key(p => p.Id);

    /// <summary>
    /// Each call builds new objects, so a test that changes them cannot affect another. Row 2's
    /// stock, row 6's category and the suppliers of rows 4 and 6 are null, and row 5's stock is 0.
    /// </summary>
    public static List<Product> Seed()
    {
        var acme = new Supplier { Id = 1, Name = "Acme" };
        var farm = new Supplier { Id = 2, Name = "Farm" };
        return
        [
            new() { Id = 1, Name = "Apple", Category = "Fruit", Price = 1.5m, Stock = 10, Added = new DateTime(2024, 1, 10), Supplier = farm },
            new() { Id = 2, Name = "Banana", Category = "Fruit", Price = 0.5m, Stock = null, Added = new DateTime(2024, 2, 1), Supplier = farm },
            new() { Id = 3, Name = "Carrot", Category = "Veg", Price = 0.8m, Stock = 30, Added = new DateTime(2024, 3, 5), Supplier = acme },
            new() { Id = 4, Name = "Daikon", Category = "Veg", Price = 2.0m, Stock = 5, Status = Status.Discontinued, Added = new DateTime(2024, 3, 20) },
            new() { Id = 5, Name = "Endive", Category = "Veg", Price = 3.0m, Stock = 0, Added = new DateTime(2024, 4, 2), Supplier = acme },
            new() { Id = 6, Name = "Fig's", Category = null, Price = 4.0m, Stock = 7, Status = Status.Discontinued, Added = new DateTime(2024, 5, 15) },
        ];
    }

    /// <summary>
    /// The context is disposed before the connection it uses.
    /// </summary>
    public void Dispose()
    {
        Db?.Dispose();
        _connection?.Dispose();
    }
}
