/*
 * Tests the migration provider, which serves a primary engine and replays its writes onto a legacy
 * engine through a queue. Legacy builds the legacy in-memory engine, with or without the shop.1
 * index. Contents renders an engine's visible documents as sorted id:token strings, so the two
 * engines can be compared. GatedEngine holds every legacy call until a test opens its gate, which
 * lets writes pile up in the queue.
 */
using System.Reflection;
using Cyriren.SearchEngine.EngineMigraion;

namespace Cyriren.SearchEngine.Tests;

using Cyriren.SearchEngine.Api;

public class MigrationTests
{
    /// <summary>
    /// Products[0] is the car that the supersede test writes over.
    /// </summary>
    private static readonly Product[] Products = Shop.Products();

    /// <summary>
    /// Holds every call to the engine behind it until the gate opens.
    /// </summary>
    public class GatedEngine : DispatchProxy
    {
        public ISearchEngine Inner;
        public ManualResetEventSlim Gate;

        /// <summary>
        /// Creates the proxy and sets its fields. The cast through object reaches the GatedEngine
        /// instance behind the interface.
        /// </summary>
        public static ISearchEngine Over(ISearchEngine inner, ManualResetEventSlim gate)
        {
            var proxy = Create<ISearchEngine, GatedEngine>();
            ((GatedEngine)(object)proxy).Inner = inner;
            ((GatedEngine)(object)proxy).Gate = gate;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Blocks the calling thread until the gate is Set, before the inner method is even
            // called, for every method of the interface.
            Gate.Wait();
            // For async methods, the inner engine's Task is returned unchanged.
            return method.Invoke(Inner, args);
        }
    }

    private static async Task<ISearchEngine> Legacy(bool withIndex = true)
    {
        var engine = SearchEngine.Providers.GetInMemoryProvider().CreateEngine();
        if (withIndex)
        {
            // Without this index, the legacy engine fails the first write replayed onto it, which
            // the failure test relies on.
            await engine.CreateIndex(new() { IndexName = "shop.1", TokenNames = ["Name", "Color", "Price", "Weight", "Added", "City"] });
        }
        return engine;
    }

    private static async Task<string[]> Contents(ISearchEngine engine)
    {
        var found = await engine.SearchDocuments(new()
            { IndexName = "shop.1", Holders = [Shop.Alice, Shop.Bob], TokensToReturn = ["Color", "Price", "City"] });
        // Each document becomes its id followed by the Color, Price and City values joined with
        // commas. A null value adds nothing.
        return [.. found.Documents.Select(d => $"{d.Id}:{string.Join(",", d.Tokens.Select(t => $"{t.StringValue}{t.NumberValue}"))}").Order()];
    }

    [Fact]
    public async Task LegacyReceivesTheSameWritesInOrder()
    {
        var (primary, legacy) = (SearchEngine.Providers.GetInMemoryProvider().CreateEngine(), await Legacy());
        await using var provider = SearchEngine.Providers.GetMigrationProvider(
            new SearchEngineProvider(() => primary, new InMemorySearchEngineOptions()), new SearchEngineProvider(() => legacy, new InMemorySearchEngineOptions()));
        // Shop.Index both sets up the index and puts Products through the migration provider.
        var index = await Shop.Index(provider, Products);
        await index.PutDocument(new PricePatch { ProductId = Products[0].Id, Price = 7 });
        await index.RemoveDocument(Products[1].Id);
        // The primary answers at once: one product is removed, and Alice sees 2.
        Assert.Equal(2, await index.GetSearchContext(Shop.Alice).CountAllDocuments());
        // DrainAsync waits until every queued write has reached the legacy engine, so the
        // comparison below sees a settled state.
        await provider.DrainAsync();
        Assert.Equal(await Contents(primary), await Contents(legacy));
        Assert.Equal(2, (await Contents(legacy)).Length);
        // After the drain, four commands have been accepted and applied, and none are pending.
        Assert.Equal((4L, 4L, 0L), (provider.Statistics.AcceptedCommands, provider.Statistics.AppliedCommands, provider.Statistics.PendingCommands));
        // Disposing ends replication, and Completion then finishes. The await using repeats the
        // disposal at the end of the test.
        await provider.DisposeAsync();
        await provider.Completion;
    }

    [Fact]
    public async Task QueuedPutSupersedesEarlierWritesOfTheSameDocument()
    {
        using var gate = new ManualResetEventSlim();
        var legacy = await Legacy();
        // The legacy engine sits behind a closed gate, so the writes to one document stay queued.
        await using var provider = new MigrationProvider(SearchEngine.Providers.GetInMemoryProvider().CreateEngine(), GatedEngine.Over(legacy, gate));
        var index = await Shop.Index(provider);
        var car = Products[0];
        await index.PutDocument(car);
        await index.PutDocument(new PricePatch { ProductId = car.Id, Price = 7 });
        await index.PutDocument(new Product { Id = car.Id, Owners = [Shop.Alice], Color = "black", Price = 9 });
        // The last put of the car supersedes the two queued writes before it.
        Assert.Equal(2L, provider.Statistics.SupersededCommands);
        gate.Set();
        await provider.DrainAsync();
        // Only the final product reaches the legacy engine: Color black and Price 9, with no City.
        Assert.Equal([$"{car.Id}:black,9"], await Contents(legacy));
    }

    [Fact]
    public async Task FailedLegacyWriteStopsReplicationButNotReads()
    {
        var failures = new List<MigrationFailure>();
        // The legacy engine has no index, so replaying the setup fails. Error collects every
        // failure report.
        var provider = new MigrationProvider(SearchEngine.Providers.GetInMemoryProvider().CreateEngine(), await Legacy(false),
            new MigrationProviderOptions { Error = failures.Add });
        var index = await Shop.Index(provider);
        // The replication failure faults Completion with MigrationReplicationException.
        await Assert.ThrowsAsync<MigrationReplicationException>(() => provider.Completion);
        Assert.Equal(MigrationFailureStage.LegacyWrite, failures.Single().Stage);
        // Once replication has failed, new writes are refused too.
        await Assert.ThrowsAsync<MigrationReplicationException>(() => index.PutDocument(Products[2]));
        // Reads still answer, and the refused put left nothing to count.
        Assert.Equal(0, await index.GetSearchContext().CountAllDocuments());
        await Assert.ThrowsAsync<MigrationReplicationException>(() => provider.DisposeAsync().AsTask());
    }

    [Fact]
    public void QueueLimitsMustBePositive()
    {
        var (primary, legacy) = (new InMemory.InMemorySearchEngine(false, false), new InMemory.InMemorySearchEngine(false, false));
        // A capacity of 0 is refused, and so is a byte limit of 512, so a positive byte limit is
        // not enough on its own.
        Assert.Throws<ArgumentOutOfRangeException>(() => new MigrationProvider(primary, legacy, new() { QueueCapacity = 0 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new MigrationProvider(primary, legacy, new() { QueueBytes = 512 }));
    }
}
