/*
 * Checks the query cache of the in-memory provider. The cache is set up with StoreTerms on and a
 * single cached query, Price greater than 10. Searches that fall inside that query are answered
 * from a cache entry built per holder profile. The tests compare results with an uncached index
 * and read hits, misses, builds, rejections, evictions and entry counts from
 * GetQueryCacheStatistics.
 */
namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// An in-memory provider that caches the products priced over 10.
/// </summary>
public class QueryCacheTests
{
    private static readonly Product[] Products = Shop.Products();

    private static SearchEngineProvider Provider(QueryCacheOptions options = null) =>
        SearchEngine.Providers.GetInMemoryProvider(new InMemorySearchEngineOptions
        {
            StoreTerms = true,
            CachedQueries = [Query.Build(d => d["Price"] > 10L)],
            QueryCache = options ?? new QueryCacheOptions()
        });

    /// <summary>
    /// Returns the ids of every match, sorted by the Price token.
    /// </summary>
    private static async Task<Guid[]> Search(ISearchIndex index, Func<Query.QueryableDocument, Query> query, params Guid[] holders) =>
        [.. (await index.GetSearchContext(holders).SearchDocuments(query, 0, int.MaxValue, "Price")).Select(x => x.DocumentId)];

    [Fact]
    public async Task CoveredSearchIsServedFromTheCacheWithTheEngineAnswer()
    {
        var cached = await Shop.Index(Provider(), Products);
        var plain = await Shop.Index(null, Products);
        // "Price > 30" lies inside the cached "Price > 10", so it is served from the cache and
        // must equal the engine's answer.
        Assert.Equal(await Search(plain, d => d["Price"] > 30L, Shop.Alice), await Search(cached, d => d["Price"] > 30L, Shop.Alice));
        // "Price < 60" does not lie inside the cached query, so it misses and goes to the engine.
        Assert.Equal(await Search(plain, d => d["Price"] < 60L, Shop.Alice), await Search(cached, d => d["Price"] < 60L, Shop.Alice));
        var statistics = cached.GetQueryCacheStatistics();
        // One entry is ready, built once, with one hit and one miss.
        Assert.Equal((1, 1, 1L, 1L), (statistics.ReadyEntries, statistics.Hits, statistics.Misses, statistics.SuccessfulBuilds));
    }

    [Fact]
    public async Task WritesAreSeenByTheNextCachedRead()
    {
        var index = await Shop.Index(Provider(), Products);
        Assert.Equal([Products[2].Id, Products[0].Id], await Search(index, d => d["Price"] > 30L, Shop.Alice));
        var added = new Product { Id = Guid.NewGuid(), Owners = [Shop.Alice], Price = 40 };
        // The three writes add a product at 40, lower Car to 15 and remove Bag, so only the added
        // product stays above 30.
        await index.PutDocument(added);
        await index.PutDocument(new PricePatch { ProductId = Products[0].Id, Price = 15 });
        await index.RemoveDocument(Products[2].Id);
        Assert.Equal([added.Id], await Search(index, d => d["Price"] > 30L, Shop.Alice));
        var statistics = index.GetQueryCacheStatistics();
        // Both searches hit the one entry without a second build, so the writes reached the entry
        // itself.
        Assert.Equal((2L, 0L, 1, 1L), (statistics.Hits, statistics.Misses, statistics.ReadyEntries, statistics.SuccessfulBuilds));
    }

    [Fact]
    public async Task TextTokensAndUncoveredQueriesBypassTheCache()
    {
        var index = await Shop.Index(Provider(), Products);
        // A text condition keeps the search off the cache, even when it is joined by AND to a
        // covered range.
        Assert.Equal(2, (await Search(index, d => d["Price"] > 30L & d["Name"].ContainsText("sports"), Shop.Alice)).Length);
        // An OR with a branch outside the cached query is not covered.
        Assert.Single(await Search(index, d => d["Price"] < 10L | d["Color"] == "blue", Shop.Alice));
        var statistics = index.GetQueryCacheStatistics();
        // Both searches missed, and no entry was created.
        Assert.Equal((0L, 2L, 0), (statistics.Hits, statistics.Misses, statistics.Entries));
    }

    [Fact]
    public async Task ResetEmptiesOneProfileOnly()
    {
        var index = await Shop.Index(Provider(), Products);
        // Each holder profile gets its own entry, so Alice and Bob make two.
        await Search(index, d => d["Price"] > 30L, Shop.Alice);
        await Search(index, d => d["Price"] > 30L, Shop.Bob);
        // Resetting Bob's profile leaves Alice's entry in place.
        await index.ResetQueryCache([Shop.Bob]);
        Assert.Equal(1, index.GetQueryCacheStatistics().Entries);
        // After a profile rebuild from Alice's context, the entry count reads 0.
        await index.GetSearchContext(Shop.Alice).RebuildProfileCache();
        Assert.Equal(0, index.GetQueryCacheStatistics().Entries);
    }

    [Fact]
    public async Task EntriesPastTheDocumentLimitAreRefused()
    {
        // Alice's entry would hold more than one document, so its build is rejected. The search is
        // still answered, with 2 results.
        var index = await Shop.Index(Provider(new QueryCacheOptions { MaxDocumentsPerEntry = 1 }), Products);
        Assert.Equal(2, (await Search(index, d => d["Price"] > 30L, Shop.Alice)).Length);
        var statistics = index.GetQueryCacheStatistics();
        Assert.Equal((1L, 0, 1L), (statistics.RejectedBuilds, statistics.ReadyEntries, statistics.Events[QueryCacheEventKind.DocumentLimit]));
    }

    [Fact]
    public async Task EntriesPastTheEntryLimitAreEvicted()
    {
        // With room for one entry, Bob's entry evicts Alice's.
        var index = await Shop.Index(Provider(new QueryCacheOptions { MaxEntries = 1 }), Products);
        await Search(index, d => d["Price"] > 30L, Shop.Alice);
        await Search(index, d => d["Price"] > 30L, Shop.Bob);
        var statistics = index.GetQueryCacheStatistics();
        Assert.Equal((1, 1L), (statistics.Entries, statistics.Evictions));
    }
}
