// Alsano.SqlUtils example. First argument: the connection string, for instance to the SQL Server stand-in (see README).
using Alsano.SqlUtils.Scripts;
using Alsano.SqlUtils.SqlTable;
using Alsano.SqlUtils.SqlTypeMapping;

// Without a first argument, args[0] throws before anything runs.
var connectionString = args[0];

// typeof(Product).Assembly is this program's own assembly, the one holding Product and
// ProductTable.
new SqlSchemeCreator().UpdateScheme(typeof(Product).Assembly, connectionString);
Console.WriteLine("UpdateScheme: the database is there and SqlMigrations/001_CreateProducts.sql has run");

var products = new ProductTable(connectionString);
products.DropCreateTable();
products.BulkUpsert([new() { Id = 1, Name = "Apple", Price = 0.50m, Category = "Fruit" }, new() { Id = 2, Name = "Pear", Price = 0.70m, Category = "Fruit" },
    new() { Id = 3, Name = "Bread", Price = 2.10m, Category = "Bakery" }, new() { Id = 4, Name = "Plum", Price = 0.30m, Category = "Fruit" }]);
// Id is the primary key mapped in OnClassMapCreating, so this call names the existing row with Id
// 2.
products.BulkUpsert([new() { Id = 2, Name = "Pear", Price = 0.90m, Category = "Fruit" }]);
Print("BulkUpsert of four rows, then Pear at 0.90", products.AsQueryable().OrderBy(x => x.Id));
// With Apple 0.50, Pear 0.90 and Plum 0.30 as fruit under 1.00, descending order gives Pear,
// Apple, Plum and Take(2) keeps Pear and Apple.
Print("Fruit under 1.00, dearest first, two of them", products.AsQueryable().Where(x => x.Category == "Fruit" && x.Price < 1m).OrderByDescending(x => x.Price).Take(2));
Print("GetByIds 1, 3 and 9", products.GetByIds([new { Id = 1 }, new { Id = 3 }, new { Id = 9 }]));
Console.WriteLine($"DeleteByIds 1: {products.DeleteByIds([new { Id = 1 }])} row(s)");
var category = "Bakery";
// The lambda reads the local category, so the value enters the expression tree as a captured
// variable, not as a constant.
Console.WriteLine($"DeleteByQuery Category == {category}: {products.DeleteByQuery(x => x.Category == category)} row(s)");
Print("What is left", products.AsQueryable().OrderBy(x => x.Id));
Console.WriteLine("Migration script to the version with Stock:");
// The table is scripted first without Stock and then with it, and both scripts go to
// GenerateMigrationScripts in that order.
Console.Write(new ScriptsGenerator().GenerateMigrationScripts(products.GenerateCreateTableScript(), new ProductTable(connectionString, withStock: true).GenerateCreateTableScript()));

static void Print(string title, IEnumerable<Product> rows)
{
    Console.WriteLine(title + ":");
    foreach (var row in rows)
        Console.WriteLine($"  {row.Id} {row.Name} {row.Price} {row.Category}");
}

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
    public string Category { get; set; }
    public int Stock { get; set; }
}

public class ProductTable : BaseSqlTable<Product>
{
    private readonly bool _withStock;

    public ProductTable(string connectionString, bool withStock = false) : base(connectionString)
    {
        _withStock = withStock;
        // OnClassMapCreating reads _withStock, so the field is assigned ahead of the Init() call.
        Init();
    }

    public override void OnClassMapCreating(SqlClassMap<Product> classMap)
    {
        classMap.Name = "Products";
        classMap.MapProperty(x => x.Name).SetLength(40).SetIsNullable(false);
        classMap.MapProperty(x => x.Price).SetDigits(2);
        // Stock stays out of the mapping unless withStock is true; its default is the text "0".
        classMap.MapProperty(x => x.Stock).SetIgnored(!_withStock).SetDefaultValue("0");
        classMap.GetPrimaryKeyMap().MapProperty(x => x.Id);
        classMap.AddIndexMap().MapProperty(x => x.Category);
    }
}
