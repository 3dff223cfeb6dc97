/*
 * Provides a shared search-index fixture for tests, made of Product documents, an optional Store
 * component and a PricePatch that updates a product's price. Definition declares the index, Index
 * sets it up on a provider and stores the given products, and Products returns three sample items.
 * Alice and Bob are static, so they keep the same values for the whole run, while Products gives
 * new ids on every call.
 */
namespace Cyriren.SearchEngine.Tests;

public class Product
{
    public Guid Id { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a product built without owners, like the third sample, has no
    /// holders instead of null.
    /// </summary>
    public Guid[] Owners { get; set; } = [];
    public string Name { get; set; }
    public string Color { get; set; }
    public long Price { get; set; }
    public decimal Weight { get; set; }
    public DateTime Added { get; set; }
    public Store Store { get; set; }
}

public class Store
{
    public string City { get; set; }
}

public class PricePatch
{
    public Guid ProductId { get; set; }
    public long Price { get; set; }
}

/// <summary>
/// The index the tests share: a name (text), a color (string), a price (number, patchable),
/// a weight (decimal) and a date.
/// </summary>
public static class Shop
{
    /// <summary>
    /// Passing a different version builds the same schema under another version number; the warm
    /// variable is true only for the value red.
    /// </summary>
    public static SearchIndexDefinition Definition(int version = 1) => SearchEngine.DeclareIndex("shop").VersionNumber(version)
        .Document<Product>()
            .Id(x => x.Id)
            .Holders(x => x.Owners)
            .TextToken(x => x.Name).X
            .Token(x => x.Color).String(x => x).KnownValues("red", "green", "blue").Variable("warm", "Warm colors", t => t == "red").X
            .Token(x => x.Price).Number(x => x).X
            .Token(x => x.Weight).Decimal(x => x).X
            .Token(x => x.Added).DateTime(x => x).X
            .Component<Store>().Get(x => x.Store)
                .Token(x => x.City).String(x => x).X
            .X_component
            .Patch<PricePatch>()
                .Id(x => x.ProductId)
                .Token("Price").Value(x => x.Price).Number(x => x).X
            .X_patch
        .X_document
        .BuildIndexDefinition();

    /// <summary>
    /// Always uses the version 1 definition; with no products given, an empty list is put.
    /// </summary>
    public static async Task<ISearchIndex> Index(SearchEngineProvider provider = null, params Product[] products)
    {
        // A null provider falls back to a new in-memory provider.
        var index = await (provider ?? SearchEngine.Providers.GetInMemoryProvider()).SetupIndex(Definition());
        await index.PutDocuments(products.ToList());
        return index;
    }

    public static readonly Guid Alice = Guid.NewGuid(), Bob = Guid.NewGuid();

    /// <summary>
    /// Only the first product has a Store, and the third has no owners.
    /// </summary>
    public static Product[] Products() =>
    [
        new() { Id = Guid.NewGuid(), Owners = [Alice], Name = "Red sports car", Color = "red", Price = 100, Weight = 1.5m, Added = new DateTime(2024, 1, 10), Store = new() { City = "Paris" } },
        new() { Id = Guid.NewGuid(), Owners = [Bob], Name = "Green garden chair", Color = "green", Price = 20, Weight = 3m, Added = new DateTime(2024, 2, 10) },
        new() { Id = Guid.NewGuid(), Name = "Blue sports bag", Color = "blue", Price = 50, Weight = 0.5m, Added = new DateTime(2024, 3, 10) },
    ];
}
