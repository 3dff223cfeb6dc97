/*
 * Exercises ISearchIndex and its search contexts over the Shop fixture: putting, searching, ranked
 * search, loading, counting, token listings, document checks, holder changes, removal, state and
 * drop. Index builds the shop index with the three Products through Shop.Index with a null
 * provider. Each context is opened for a set of holders, and it finds only those holders'
 * documents and public ones. Two tests declare their own small indexes with DeclareIndex to cover
 * nested components, byte enums, class extractors and date terms.
 */
namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// The index as users reach it: a provider, SetupIndex, then the index and its search contexts.
/// </summary>
public class SearchIndexTests
{
    private static readonly Product[] Products = Shop.Products();
    /// <summary>
    /// The names follow the order of the fixture's Products: Car, Chair, then Bag.
    /// </summary>
    private static Guid Car => Products[0].Id;
    private static Guid Chair => Products[1].Id;
    private static Guid Bag => Products[2].Id;

    private static Task<ISearchIndex> Index() => Shop.Index(null, Products);

    [Fact]
    public async Task PutThenSearchByQueryAndByTextPatternAcrossTokens()
    {
        var context = (await Index()).GetSearchContext(Shop.Alice);
        var found = await context.SearchDocuments(d => d["Price"] > 30L, 0, int.MaxValue, "Name", "Price");
        Assert.Equal([Bag, Car], found.Select(x => x.DocumentId));
        // "price" finds the Price token, so the lookup ignores case.
        Assert.Equal(100, found[1].GetSingleToken("price").NumberValue);
        // Color was not among the tokens requested, so it is absent.
        Assert.Null(found[1].GetSingleToken("Color"));
        // "paris" matches Car's City and "spo" matches its Name, so only Car ranks.
        var byPattern = await context.RankedSearchDocuments("paris spo", ["Name", "City"]);
        Assert.Equal([Car], byPattern.Select(x => x.DocumentId));
    }

    [Fact]
    public async Task LoadAndCount()
    {
        var context = (await Index()).GetSearchContext(Shop.Alice, Shop.Bob);
        var loaded = await context.LoadDocuments(new LoadDocumentsRequest { DocumentsIds = [Chair], TokensToReturn = ["Color"] });
        Assert.Equal("green", loaded.Single().GetTokensList("Color").Single().StringValue);
        Assert.Equal(3, await context.CountAllDocuments());
        Assert.Equal(1, await context.CountDocuments(d => d["Color"] == "blue"));
        // The counts come back in query order: two documents weigh over 1, and none are in Rome.
        Assert.Equal(new[] { 2, 0 }, await context.CountDocuments([Query.Build(d => d["Weight"] > 1m), Query.Build(d => d["City"] == "Rome")]));
    }

    [Fact]
    public async Task RankedSearchOrdersByTheMembersOfEachGroup()
    {
        var context = (await Index()).GetSearchContext(Shop.Alice, Shop.Bob);
        var ranked = await context.RankedSearchDocuments(d => d["Color"] == "green" | d["Color"] == "red" | d["Name"].ContainsText("bag"));
        // The order follows the OR members: green matches Chair, red matches Car, and the bag text
        // matches Bag.
        Assert.Equal([Chair, Car, Bag], ranked.Select(x => x.DocumentId));
    }

    [Fact]
    public async Task TokensByNamesCarryStatisticsAndTokenSearchHonoursNames()
    {
        var index = await Index();
        var context = index.GetSearchContext(Shop.Alice);
        var colors = await context.GetTokensByName(new GetTokensByNameRequest
            { TokenName = "Color", SortField = TokenSortField.StringValue, StartIndex = 1 });
        // StartIndex 1 skips the first colour by string order. Green's statistic is 0 because
        // Chair is Bob's and this context is Alice's.
        Assert.Equal([("green", 0), ("red", 1)], colors.Select(x => (x.StringValue, x.Statistic)));
        var lists = await context.GetTokensByNames("Color", "City");
        // The lists come back in the order the names were asked for.
        Assert.Equal(["Color", "City"], lists.Select(x => x.TokenDefinition.Name));
        var filtered = await context.GetTokensByNames(new GetTokensByNamesRequest
            { TokensNames = ["Color"], DocumentsFilter = Query.Build(d => d["Price"] > 60L) });
        // The filter limits the statistics to documents priced over 60, which leaves red with 1.
        Assert.Equal([("red", 1)], filtered.Single().Select(x => (x.StringValue, x.Statistic)));
        var searched = await context.SearchTokens(new SearchTokensRequest { Pattern = "re", ExcludedTokensNames = ["Name"] });
        // Only one token list comes back, holding red, since "re" does not match green.
        Assert.Equal(["red"], searched.Single().Select(x => x.StringValue));
    }

    [Fact]
    public async Task CheckDocumentSeesWhatTheContextSees()
    {
        var index = await Index();
        var car = Products[0];
        // CheckDocument evaluates the query against the object in memory, here the Name text
        // together with the City.
        Assert.True(index.GetSearchContext(Shop.Alice).CheckDocument(car, Query.Build(d => d["Name"].ContainsText("sports") & d["City"] == "paris")));
        Assert.False(index.GetSearchContext(Shop.Alice).CheckDocument(car, Query.Build(d => d["Price"] < 50L)));
        // Bob's context cannot see Car, so even the always query fails.
        Assert.False(index.GetSearchContext(Shop.Bob).CheckDocument(car, Query.AllwaysQuery));
    }

    private record Address(string Zip);
    private record Customer(string Country, Address Address);
    private record Order(Guid Id, Customer Customer);

    [Fact]
    public async Task TokensOfANestedComponentAreIndexedAndChecked()
    {
        // Customer and Address are reached through Get, so Country and Zip become tokens of the
        // Order document.
        var index = await SearchEngine.Providers.GetInMemoryProvider().SetupIndex(SearchEngine.DeclareIndex("orders")
            .Document<Order>().Id(x => x.Id)
                .Component<Customer>().Get(x => x.Customer)
                    .Token(x => x.Country).String(x => x).X
                    .Component<Address>().Get(x => x.Address)
                        .Token(x => x.Zip).String(x => x).X
                    .X_component
                .X_component
            .X_document
            .BuildIndexDefinition());
        var order = new Order(Guid.NewGuid(), new Customer("FR", new Address("75001")));
        await index.PutDocuments(new List<Order> { order, new(Guid.NewGuid(), new Customer("FR", new Address("75002"))) });
        var context = index.GetSearchContext();
        Assert.Equal([order.Id], (await context.SearchDocuments(d => d["Zip"] == "75001")).Select(x => x.DocumentId));
        // CheckDocument also walks the nested components, and matches Country and Zip together.
        Assert.True(context.CheckDocument(order, Query.Build(d => d["Zip"] == "75001" & d["Country"] == "FR")));
        Assert.False(context.CheckDocument(order, Query.Build(d => d["Zip"] == "75002")));
    }

    private enum Size : byte { Small = 1, Large = 2 }
    private record Parcel(Guid Id, Size Size, Store Store, DateOnly Sent);

    [Fact]
    public async Task ByteEnumsClassesWithOneExtractorAndDateTermsAreIndexed()
    {
        // Size has no extractor of its own. Store is mapped to its City string, and Sent indexes
        // its default terms.
        var index = await SearchEngine.Providers.GetInMemoryProvider().SetupIndex(SearchEngine.DeclareIndex("parcels")
            .Document<Parcel>().Id(x => x.Id)
                .Token(x => x.Size).X
                .Token(x => x.Store).String(x => x.City).X
                .Token(x => x.Sent).IndexDefaultTerms().X
            .X_document
            .BuildIndexDefinition());
        var parcel = new Parcel(Guid.NewGuid(), Size.Large, new Store { City = "Lyon" }, new DateOnly(2024, 8, 15));
        await index.PutDocuments(new List<Parcel> { parcel, new(Guid.NewGuid(), Size.Small, new Store { City = "Nice" }, new DateOnly(2024, 9, 1)) });
        // The byte enum is matched as the number 2L, and the date is found by its day.month.year
        // text term.
        var found = await index.GetSearchContext().SearchDocuments(d => d["Size"] == 2L & d["Store"] == "Lyon" & d["Sent"].ContainsText("15.08.2024"));
        Assert.Equal([parcel.Id], found.Select(x => x.DocumentId));
    }

    [Fact]
    public async Task RemoveDocumentsAndChangeHolders()
    {
        var index = await Index();
        var context = index.GetSearchContext(Shop.Bob);
        // Bob owns Chair and Bag is public, so adding Bob to Car brings his count to 3. Removing
        // him brings it back to 2.
        await index.AddDocumentHolders(new AddDocumentHoldersRequest { DocumentId = Car, Holders = [Shop.Bob] });
        Assert.Equal(3, await context.CountAllDocuments());
        await index.RemoveDocumentHolders(new RemoveDocumentHoldersRequest { DocumentId = Car, Holders = [Shop.Bob] });
        Assert.Equal(2, await context.CountAllDocuments());
        await index.RemoveDocument(Chair);
        Assert.Equal(1, await context.CountAllDocuments());
        await index.RemoveDocuments([Car, Bag]);
        // Alice's Car and the public Bag are now removed, so she sees nothing.
        Assert.Equal(0, await index.GetSearchContext(Shop.Alice).CountAllDocuments());
    }

    [Fact]
    public async Task StateCountsAndDropRemovesTheVersion()
    {
        var index = await Index();
        var state = await index.GetState();
        // State reports version 1 with three documents. Token names appear in lower case there.
        Assert.Equal((1, 3), (state.VersionNumber, state.TotalDocuments));
        Assert.Equal(3, state.Tokens.Single(x => x.TokenName == "color").TotalCount);
        Assert.Single(state.ExistingVersions);
        // Drop removes version 1, waiting up to five seconds, after which no versions exist.
        await index.Drop(1, TimeSpan.FromSeconds(5));
        Assert.Empty((await index.GetState()).ExistingVersions);
    }

    [Fact]
    public async Task VariablesAreResolvedBeforeTheEngineRuns()
    {
        var context = (await Index()).GetSearchContext(Shop.Alice);
        // Only Car matches, so the variable warm has been turned into Car's colour before the
        // search runs.
        var found = await context.SearchDocuments(d => d["Color"].FitToVariable("warm"));
        Assert.Equal([Car], found.Select(x => x.DocumentId));
    }

    [Fact]
    public async Task PatchObjectsAndTokenLimitedPutsChangeOnlyTheirTokens()
    {
        var index = await Index();
        var context = index.GetSearchContext(Shop.Alice);
        // The patch changes Car's Price alone.
        await index.PutDocument(new PricePatch { ProductId = Car, Price = 7 });
        Assert.Equal([Car], (await context.SearchDocuments(d => d["Price"] == 7L)).Select(x => x.DocumentId));
        var changed = new Product { Id = Bag, Name = "Grey bag", Color = "grey", Price = 8 };
        var progress = new List<double>();
        // Tokens limits the write to Color. One document in blocks of 1 gives a single progress
        // report of 1.0.
        await index.PutDocuments(new PutDocumentsRequest { Documents = [changed], Tokens = ["Color"], BlockSize = 1, ProgressCallback = progress.Add });
        Assert.Equal([1.0], progress);
        var bag = (await context.LoadDocuments(new LoadDocumentsRequest { DocumentsIds = [Bag] })).Single();
        // Color became grey while Price kept its earlier 50, so the 8 in the put was ignored.
        Assert.Equal(("grey", 50L), (bag.GetSingleToken("Color").StringValue, bag.GetSingleToken("Price").NumberValue));
    }

    [Fact]
    public async Task BlocksReportProgressAndUnknownTypesAreRefused()
    {
        var index = await Shop.Index();
        var progress = new List<double>();
        // Three products in blocks of 2 report progress after 2 of 3, then after all 3.
        await index.PutDocuments(new PutDocumentsRequest { Documents = Shop.Products(), BlockSize = 2, ProgressCallback = progress.Add });
        Assert.Equal([2 / 3.0, 1.0], progress);
        Assert.Equal(3, await index.GetSearchContext(Shop.Alice, Shop.Bob).CountAllDocuments());
        // A string is not a document type of this index, so it cannot be indexed and putting it
        // throws.
        Assert.False(index.CanIndexDocument("text"));
        await Assert.ThrowsAsync<ArgumentException>(() => index.PutDocument("text"));
    }

    [Fact]
    public async Task PublicOnlyIndexRefusesHoldersAndServesPublicDocuments()
    {
        var provider = SearchEngine.Providers.GetPublicInMemoryProvider();
        // The public-only provider refuses products with owners, while Bag alone is accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => Shop.Index(provider, Products));
        var index = await Shop.Index(provider, Products[2]);
        Assert.Equal(1, await index.GetSearchContext().CountAllDocuments());
    }
}
