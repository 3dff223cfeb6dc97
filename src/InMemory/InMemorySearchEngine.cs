/*
 * Keeps in-memory indexes in a thread-safe map keyed by name, ignoring case, and passes each API
 * request to the matching Index. Writes raise a shared revision counter through Committed, and the
 * query cache reads that counter as QueryCacheRevision. The WithCacheState variants hand the Index
 * a commit callback that raises the revision and then captures the written documents, so the
 * captured state and the revision move together. Reads never change the revision.
 */
using System.Collections.Concurrent;

namespace Cyriren.SearchEngine.InMemory;
using Cyriren.SearchEngine.Api;

/// <summary>
/// Keeps each index in memory, one <see cref="Index"/> per index name.
/// </summary>
internal class InMemorySearchEngine : ISearchEngine, IQueryCacheMutationSource
{
    /// <summary>
    /// Both flags are handed to every Index this engine creates; _storeTerms also decides whether
    /// cache snapshots are supported.
    /// </summary>
    private readonly bool _publicOnly;
    private readonly bool _storeTerms;
    /// <summary>
    /// Because case is ignored, "Books.1" and "books.1" name the same index, and creating the
    /// second one throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, Index> _indexes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raised only through Committed and read with Interlocked.Read, so 64-bit reads stay whole
    /// even where long reads are not atomic.
    /// </summary>
    private long _revision;

    public InMemorySearchEngine(bool publicOnly, bool storeTerms)
    {
        _publicOnly = publicOnly;
        _storeTerms = storeTerms;
    }

    /// <summary>
    /// Snapshots need the stored terms; the revision goes up by one with each committed write.
    /// </summary>
    public bool SupportsQueryCacheSnapshots => _storeTerms;
    public long QueryCacheRevision => Interlocked.Read(ref _revision);

    /// <summary>
    /// Every document, search and token call goes through here, so each of them throws
    /// ArgumentException for a missing or dropped index. GetIndexState and DropIndex do not.
    /// </summary>
    private Index GetIndex(string indexName) =>
        _indexes.TryGetValue(indexName, out var index) ? index :
            throw new ArgumentException($"Index '{indexName}' does not exist.", nameof(indexName));

    private void Committed() => Interlocked.Increment(ref _revision);

    public Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default)
    {
        // TryAdd is atomic, so when two creates race on one name, one of them wins and the other
        // throws.
        if (!_indexes.TryAdd(request.IndexName, new Index(request.IndexName, request.TokenNames, _publicOnly, _storeTerms)))
        {
            throw new ArgumentException($"Index '{request.IndexName}' already exists.", nameof(request));
        }
        return Task.FromResult(new CreateIndexResponse());
    }

    public Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default)
    {
        // Returns the same empty response whether or not the index existed, and does not raise the
        // revision.
        _indexes.TryRemove(request.IndexName, out _);
        return Task.FromResult(new DropIndexResponse());
    }

    public Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken = default)
    {
        // As in the other engines, a numeric last segment of the name is the version, and a
        // missing index has no versions.
        if (!_indexes.TryGetValue(request.IndexName, out var index))
        {
            // Only the name is set, so the caller sees an index with no versions.
            return Task.FromResult(new GetIndexStateResponse { IndexName = request.IndexName });
        }
        var definitions = index.Definitions;
        var version = new IndexVersionState
        {
            Version = int.TryParse(index.Name.Split('.')[^1], out var number) ? number : 1,
            TotalDocuments = index.TotalDocuments,
            Tokens = [.. definitions.Select(x => new IndexTokenState
                { TokenName = x.TokenName, TotalCount = x.UsageCount, TotalLinks = x.Statistic })]
        };
        return Task.FromResult(new GetIndexStateResponse
        {
            IndexName = index.Name,
            TokenNames = [.. definitions.Select(x => x.TokenName)],
            IndexVersion = version.Version,
            Versions = request.FullState ? [version] : []
        });
    }

    /// <summary>
    /// Committed is passed to the Index as a callback, so the Index decides when the revision goes
    /// up instead of this method raising it after the await.
    /// </summary>
    public async Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default) =>
        new() { ProcessedDocumentsCount = await GetIndex(request.IndexName).PutDocuments(request.Documents, Committed) };

    public async Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellationToken = default) =>
        new() { ProcessedDocumentsCount = await GetIndex(request.IndexName).PatchDocuments(request.DocumentsPatches, Committed) };

    /// <summary>
    /// Runs a write and captures the written documents while it is still committing.
    /// </summary>
    private async Task<(int Count, QueryCacheDocument[] Documents)> WithCacheState(string indexName,
        IEnumerable<Guid> ids, string[] tokenNames, long maxEstimatedBytes, Func<Index, Action, Task<int>> write)
    {
        var index = GetIndex(indexName);
        QueryCacheDocument[] documents = [];
        // The callback raises the revision before it captures, so the captured documents belong to
        // the new revision. If the write never calls the callback, documents stays the empty
        // array.
        var count = await write(index, () =>
        {
            Committed();
            documents = index.CaptureCacheChanges(ids, tokenNames, maxEstimatedBytes);
        });
        return (count, documents);
    }

    public async Task<QueryCacheMutationResult<PutDocumentsResponse>> PutDocumentsWithCacheState(
        PutDocumentsRequest request, string[] tokenNames, long maxEstimatedBytes, CancellationToken cancellationToken = default)
    {
        // The document ids from the request pick which documents are captured once the put has
        // committed.
        var (count, documents) = await WithCacheState(request.IndexName, request.Documents.Select(x => x.Id),
            tokenNames, maxEstimatedBytes, (index, committed) => index.PutDocuments(request.Documents, committed));
        return new(new() { ProcessedDocumentsCount = count }, documents);
    }

    public async Task<QueryCacheMutationResult<PatchDocumentsResponse>> PatchDocumentsWithCacheState(
        PatchDocumentsRequest request, string[] tokenNames, long maxEstimatedBytes, CancellationToken cancellationToken = default)
    {
        var (count, documents) = await WithCacheState(request.IndexName, request.DocumentsPatches.Select(x => x.Id),
            tokenNames, maxEstimatedBytes, (index, committed) => index.PatchDocuments(request.DocumentsPatches, committed));
        return new(new() { ProcessedDocumentsCount = count }, documents);
    }

    public async Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken = default)
    {
        // Committed runs only after RemoveDocument returns, so a failed single delete leaves the
        // revision unchanged.
        await GetIndex(request.IndexName).RemoveDocument(request.DocumentId);
        Committed();
        return new();
    }

    public async Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike the single delete, the revision is raised even when the removal throws, because
        // some documents may already be gone.
        try
        {
            await GetIndex(request.IndexName).RemoveDocuments(request.DocumentIds);
        }
        finally
        {
            // An unknown id stops the batch after the documents before it are gone.
            Committed();
        }
        return new();
    }

    public async Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default) =>
        new() { Documents = await GetIndex(request.IndexName).Search(request) };

    public async Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default) =>
        new() { Documents = await GetIndex(request.IndexName).LoadDocuments(request) };

    public async Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default) =>
        new() { DocumentsCount = await GetIndex(request.IndexName).Count(request) };

    public async Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default) =>
        new() { Documents = await GetIndex(request.IndexName).RankedSearch(request) };

    /// <summary>
    /// The token results are copied into an array for the response.
    /// </summary>
    public async Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken = default) =>
        new() { Tokens = [.. await GetIndex(request.IndexName).SearchTokensByNames(request)] };

    public async Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default) =>
        new() { Tokens = [.. await GetIndex(request.IndexName).SearchTokens(request)] };
}
