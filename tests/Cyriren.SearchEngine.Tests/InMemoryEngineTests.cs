/*
 * Drives the raw ISearchEngine API of the in-memory providers with hand-built Api documents and
 * tokens, bypassing any index definition. Engine creates index shop.1 with Color, Price and Name
 * and puts three documents: Car held by Alice with price 100, Chair held by Bob with price 20, and
 * the public Bag with a null price. Each test then searches, counts, loads, lists tokens, patches
 * or deletes through request objects and compares the ids or values returned.
 */
namespace Cyriren.SearchEngine.Tests;

using Cyriren.SearchEngine.Api;

/// <summary>
/// The engine as the providers create it, fed with engine documents directly.
/// </summary>
public class InMemoryEngineTests
{
    /// <summary>
    /// Every request in this file names this index.
    /// </summary>
    private const string IndexName = "shop.1";
    /// <summary>
    /// The ids are random on each run, so Search and the expected arrays are both put in order
    /// before they are compared.
    /// </summary>
    private static readonly Guid Alice = Guid.NewGuid(), Bob = Guid.NewGuid();
    private static readonly Guid Car = Guid.NewGuid(), Chair = Guid.NewGuid(), Bag = Guid.NewGuid();

    /// <summary>
    /// Each token's ValueId comes from GenerateValueId of its own value, so equal values share an
    /// id. Color's Holders defaults to an empty array.
    /// </summary>
    private static Token Color(string value, params Guid[] holders) =>
        new() { TokenName = "Color", ValueId = SearchEngine.GenerateValueId(value), StringValue = value, Holders = holders };

    private static Token Price(long? value) =>
        new() { TokenName = "Price", ValueId = SearchEngine.GenerateValueId(value), NumberValue = value };

    private static Token Name(string text) =>
        new() { TokenName = "Name", ValueId = SearchEngine.GenerateValueId(text), TextValue = text };

    /// <summary>
    /// With holders false, every document is public, which is what the public-only provider
    /// accepts.
    /// </summary>
    internal static async Task<ISearchEngine> Engine(SearchEngineProvider provider, bool holders = true)
    {
        var engine = provider.CreateEngine();
        await engine.CreateIndex(new() { IndexName = IndexName, TokenNames = ["Color", "Price", "Name"] });
        Guid[] Of(Guid holder) => holders ? [holder] : SearchEngine.PublicHolderArray;
        await engine.PutDocuments(new()
        {
            IndexName = IndexName,
            Documents =
            [
                new() { Id = Car, Holders = Of(Alice), Tokens = [Color("red"), Price(100), Name("Red sports car")] },
                new() { Id = Chair, Holders = Of(Bob), Tokens = [Color("green"), Price(20), Name("Green garden chair")] },
                new() { Id = Bag, Holders = SearchEngine.PublicHolderArray, Tokens = [Color("blue"), Price(null), Name("Blue sports bag")] },
            ]
        });
        return engine;
    }

    private static Task<ISearchEngine> Engine() => Engine(SearchEngine.Providers.GetInMemoryProvider());

    /// <summary>
    /// A null query text applies no filter. The result holds only the ids visible to the given
    /// holders, in order.
    /// </summary>
    private static async Task<Guid[]> Search(ISearchEngine engine, string query, params Guid[] holders) =>
        [.. (await engine.SearchDocuments(new() { IndexName = IndexName, Holders = holders, QueryExpression = query }))
            .Documents.Select(x => x.Id).Order()];

    /// <summary>
    /// Each Query reaches the engine as text through ToString. The cases show that "RED" matches
    /// red, that the excluded range 20 to 100 drops both Car and Chair, that "spo" matches the
    /// start of "sports", that "car sports" needs both words, and that Bag's null price fails "&gt;
    /// 10".
    /// </summary>
    public static TheoryData<Query, Guid[]> Queries => new()
    {
        { Query.Build(d => d["Color"] == "RED"), [Car] },
        { Query.Build(d => d["Price"] == 20L), [Chair] },
        { Query.Build(d => d["Price"].ValueInRange(20L, 100L, RangeLimitsInclusion.Included)), [Car, Chair] },
        { Query.Build(d => d["Price"].ValueInRange(20L, 100L, RangeLimitsInclusion.Excluded)), [] },
        { Query.Build(d => d["Price"].ValueInRange(20L, 100L, RangeLimitsInclusion.LeftIncludedRightExcluded)), [Chair] },
        { Query.Build(d => d["Price"].ValueInRange(20L, 100L, RangeLimitsInclusion.LeftExcludedRightIncluded)), [Car] },
        { Query.Build(d => d["Price"] > 10L), [Car, Chair] },
        { Query.Build(d => d["Name"].ContainsText("spo")), [Bag, Car] },
        { Query.Build(d => d["Name"].ContainsText("car sports")), [Car] },
        { Query.Build(d => d["Price"].ValueIsNull()), [Bag] },
        { Query.Build(d => !(d["Color"] == "red")), [Bag, Chair] },
        { Query.Build(d => d["Color"] == "red" | d["Price"] == 20L), [Car, Chair] },
    };

    [Theory]
    [MemberData(nameof(Queries))]
    public async Task EachQueryKindFindsItsDocuments(Query query, Guid[] expected)
    {
        var engine = await Engine();
        // Alice and Bob together can see all three documents, so only the query decides the
        // result.
        Assert.Equal(expected.Order(), await Search(engine, query.ToString(), Alice, Bob));
    }

    [Fact]
    public async Task HolderSeesOnlyItsOwnAndPublicDocumentsAndNeverThePlaceholder()
    {
        var engine = await Engine();
        // Alice sees her Car and the public Bag, but not Bob's Chair.
        Assert.Equal(new[] { Car, Bag }.Order(), await Search(engine, null, Alice));
        // With no holders, only the public Bag is found.
        Assert.Equal([Bag], await Search(engine, null));
        // A negated query with no holders still finds only public documents.
        Assert.Equal([Bag], await Search(engine, "!Color=='red'"));
        var count = await engine.CountDocuments(new() { IndexName = IndexName, Holders = [Alice, Bob] });
        Assert.Equal(3, count.DocumentsCount);
    }

    [Fact]
    public async Task PagesSortAndLoad()
    {
        var engine = await Engine();
        // Sorted by price descending, Car's 100 comes first, so the single-item page starting at
        // index 1 holds Chair's 20. TokensToReturn limits the returned tokens to Price.
        var page = await engine.SearchDocuments(new()
        {
            IndexName = IndexName, Holders = [Alice, Bob], StartIndex = 1, Count = 1,
            SortTokenName = "Price", SortTokenField = TokenSortField.NumberValue, SortTokenDirection = SortDirection.Descending,
            TokensToReturn = ["Price"]
        });
        Assert.Equal(20, page.Documents.Single().Tokens.Single().NumberValue);
        // Bob asks for Car and Chair, but only Chair is his, so a single document with its Color
        // comes back.
        var loaded = await engine.LoadDocuments(new() { IndexName = IndexName, Holders = [Bob], DocumentsIds = [Car, Chair], TokensToReturn = ["Color"] });
        Assert.Equal("green", loaded.Documents.Single().Tokens.Single().StringValue);
    }

    [Fact]
    public async Task TokensByNameCarryStatisticsAndTokenSearchMatchesPatterns()
    {
        var engine = await Engine();
        // A second red document for Alice raises red's statistic to 2.
        await engine.PutDocuments(new() { IndexName = IndexName, Documents = [new() { Id = Guid.NewGuid(), Holders = [Alice], Tokens = [Color("red")] }] });
        var tokens = await engine.TokensByNames(new()
        {
            IndexName = IndexName, Holders = [Alice],
            TokensRequests = [new() { TokenName = "Color", SortField = TokenSortField.Statistic, SortDirection = SortDirection.Descending, Count = 10 }]
        });
        // Green belongs to Bob's Chair, so Alice's listing holds only red and blue, ordered by
        // statistic.
        Assert.Equal([("red", 2), ("blue", 1)], tokens.Tokens.Select(x => (x.StringValue, x.Statistics)));
        var found = await engine.SearchTokens(new()
        {
            IndexName = IndexName, Holders = [Alice, Bob], Pattern = "gre",
            TokensRequests = [new() { TokenName = "Color", Count = 10 }, new() { TokenName = "Name", Count = 10 }]
        });
        // "gre" matches both the green colour and the name "Green garden chair". Token names come
        // back in lower case.
        Assert.Equal(["color", "name"], found.Tokens.Select(x => x.TokenName).Order());
    }

    [Fact]
    public async Task PatchReplacesTokensAndChangesHolders()
    {
        var engine = await Engine();
        // The patch moves Car from Alice to Bob and replaces its Color with black.
        await engine.PatchDocuments(new()
        {
            IndexName = IndexName,
            DocumentsPatches = [new() { Id = Car, AddedHolders = [Bob], RemovedHolders = [Alice], Tokens = [new() { Name = "Color", ValueId = SearchEngine.GenerateValueId("black"), String = "black", Holders = [] }] }]
        });
        Assert.Equal([Car], await Search(engine, "Color=='black'", Bob));
        Assert.Empty(await Search(engine, "Color=='red'", Bob));
        // Once Car is taken from Alice, she sees only the public Bag.
        Assert.Equal([Bag], await Search(engine, null, Alice));
    }

    [Fact]
    public async Task DeleteOneAndManyRefusesUnknownIdsAndDropRemovesTheIndex()
    {
        var engine = await Engine();
        // The first delete succeeds. A second delete of the same id throws ArgumentException.
        await engine.DeleteDocument(new() { IndexName = IndexName, DocumentId = Car });
        await Assert.ThrowsAsync<ArgumentException>(() => engine.DeleteDocument(new() { IndexName = IndexName, DocumentId = Car }));
        await engine.DeleteDocuments(new() { IndexName = IndexName, DocumentIds = [Chair, Bag] });
        Assert.Empty(await Search(engine, null, Alice, Bob));
        // After the drop, any request on the index throws.
        await engine.DropIndex(new() { IndexName = IndexName });
        await Assert.ThrowsAsync<ArgumentException>(() => Search(engine, null));
    }

    [Fact]
    public async Task PublicOnlyEngineRefusesHoldersAndServesPublicDocuments()
    {
        var provider = SearchEngine.Providers.GetPublicInMemoryProvider();
        // The public-only provider refuses documents held by Alice or Bob.
        await Assert.ThrowsAsync<ArgumentException>(() => Engine(provider));
        var engine = await Engine(provider, holders: false);
        // Every document is public here, so a search with no holders finds all three.
        Assert.Equal(new[] { Car, Chair, Bag }.Order(), await Search(engine, null));
        // In query text, a null value is written as Price==null.
        Assert.Equal([Bag], await Search(engine, "Price==null"));
        // The public holder cannot be removed from a document on this engine.
        await Assert.ThrowsAsync<ArgumentException>(() => engine.PatchDocuments(new()
            { IndexName = IndexName, DocumentsPatches = [new() { Id = Car, RemovedHolders = [SearchEngine.PublicHolder] }] }));
    }
}
