/*
 * Binds an index definition to one engine and gives the engine every operation under the versioned
 * name "Name.Version". The constructor builds the token definitions once and detects public-only
 * mode from the engine type. When cached queries are configured it wraps the engine in a
 * QueryCachingEngine, so every later call passes through the cache. Setup creates the engine index
 * and seeds it with the Guid.Empty document. PutDocuments converts objects block by block into
 * full puts or token patches; the other methods forward requests with the engine name filled in.
 */
using Cyriren.SearchEngine.Caching;
using Cyriren.SearchEngine.PublicInMemory;
using Cyriren.SearchEngine.ScalarTokens;

namespace Cyriren.SearchEngine;

/// <summary>
/// An index definition bound to one engine. The engine holds each version of the index under the
/// name "IndexName.VersionNumber", so versions can live side by side.
/// </summary>
internal sealed class SearchIndex : ISearchIndex
{
    private readonly SearchIndexDefinition _definition;
    private readonly List<ITokenDefinition> _tokenDefinitions;
    private readonly bool _publicOnly;
    private readonly QueryCachingEngine? _cache;

    internal SearchIndex(SearchIndexDefinition definition, Api.ISearchEngine engine, ISearchEngineOptions options)
    {
        // Must be set first, because EngineIndexName, which the cache wrapper receives below,
        // reads the name and version from it.
        _definition = definition;
        // Built once, for Setup and every context call.
        _tokenDefinitions = [.. ((ISearchIndexDefinition)definition).BuildTokenDefinitions()];
        TokenDefinitions = new TokenDefinitionList(_tokenDefinitions);
        // Names that differ only in case collapse into one, keeping the spelling of the first:
        // "Genre" and "genre" become "Genre".
        TokenNames = [.. _tokenDefinitions.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase)];
        // Checked before the engine may be wrapped by the cache, since after wrapping the type
        // test would no longer match.
        _publicOnly = engine is PublicInMemorySearchEngine;
        if (options.CachedQueries.Count > 0)
        {
            // From here on, Engine is the caching wrapper, which forwards to the original engine.
            engine = _cache = new QueryCachingEngine(engine, EngineIndexName, _tokenDefinitions, options, this);
        }
        Engine = engine;
    }

    internal Api.ISearchEngine Engine { get; }
    internal string EngineIndexName => EngineName(VersionNumber);
    /// <summary>
    /// Version 2 of "books" becomes "books.2".
    /// </summary>
    private string EngineName(int versionNumber) => $"{Name}.{versionNumber}";

    public string Name => _definition.IndexName;
    public int VersionNumber => _definition.IndexVersionNumber;
    public TokenDefinitionList TokenDefinitions { get; }
    /// <summary>
    /// One name for the definitions that share it.
    /// </summary>
    internal string[] TokenNames { get; }

    /// <summary>
    /// Creates the engine index with the public Guid.Empty document, which carries the tokens that
    /// the definitions know before any document holds them.
    /// </summary>
    internal async Task Setup(CancellationToken cancellationToken)
    {
        await Engine.CreateIndex(new()
        {
            IndexName = EngineIndexName,
            TokenNames = TokenNames
        }, cancellationToken);
        // Definitions that return null known tokens add nothing.
        var knownTokens = _tokenDefinitions.SelectMany(x => x.GetKnownTokens() ?? []).ToList();
        // The seeding put runs after the create, because it targets the index that the create has
        // just made.
        await Engine.PutDocuments(new()
        {
            IndexName = EngineIndexName,
            Immediately = true,
            Documents = [ToApi(new Document(Guid.Empty, null, knownTokens))]
        }, cancellationToken);
    }

    public bool CanIndexDocument(object document) =>
        ((ISearchIndexDefinition)_definition).GetDocumentType(document) != DocumentType.Unknown;

    public IDocument ConvertDocument(object document)
    {
        var definition = (ISearchIndexDefinition)_definition;
        if (!CanIndexDocument(document))
        {
            throw new ArgumentException($"Документ {document} не поддерживается индексом '{Name}'", nameof(document));
        }
        var holders = definition.GetDocumentHolders(document);
        // Null holders stay null, repeated holders are dropped, and the tokens of every definition
        // are collected.
        return new Document(definition.GetDocumentId(document), holders?.ToHashSet(),
            [.. _tokenDefinitions.SelectMany(x => x.BuildTokens(document))]);
    }

    /// <summary>
    /// A document with no holders is public; the public-only engine refuses any other holder.
    /// </summary>
    private Api.Document ToApi(IDocument document)
    {
        if (_publicOnly)
        {
            PublicAccessValidation.ModelDocument(document.Holders);
            foreach (var token in document.Tokens)
            {
                PublicAccessValidation.ModelToken(token);
            }
        }
        return new Api.Document
        {
            Id = document.Id,
            Holders = document.Holders is { Count: > 0 } ? [.. document.Holders] : SearchEngine.PublicHolderArray,
            Tokens = [.. document.Tokens.Select(x => x.ToApi())]
        };
    }

    /// <summary>
    /// Documents and patches are sent block by block, documents before the patches of a block.
    /// With token names given, only those tokens of existing documents are replaced.
    /// </summary>
    public async Task PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default)
    {
        var documents = request.Documents ?? [];
        // A BlockSize of 0 puts everything in one block. Math.Max keeps the size at least 1, which
        // Chunk requires even for an empty list. With 250 documents and BlockSize 100, the blocks
        // hold 100, 100 and 50.
        var blockSize = request.BlockSize > 0 ? request.BlockSize : Math.Max(1, documents.Count);
        // A null or empty token list means no filter; names are matched ignoring case.
        var tokens = request.Tokens is { Count: > 0 } ? new HashSet<string>(request.Tokens, StringComparer.OrdinalIgnoreCase) : null;
        var done = 0;
        foreach (var block in documents.Chunk(blockSize))
        {
            var puts = new List<Api.Document>();
            var patches = new List<Api.DocumentPatch>();
            foreach (var item in block)
            {
                var document = ConvertDocument(item);
                var apiDocument = ToApi(document);
                // Only whole documents without a token filter are put. Any other type of item, or
                // any item sent with a filter, becomes a patch.
                if (tokens == null && ((ISearchIndexDefinition)_definition).GetDocumentType(item) == DocumentType.Document)
                {
                    puts.Add(apiDocument);
                    continue;
                }
                patches.Add(new Api.DocumentPatch
                {
                    Id = document.Id,
                    Tokens = [.. document.Tokens.Where(x => tokens?.Contains(x.Name) ?? true).Select(x => x.ToApiTokenPatch())]
                });
            }
            // Empty lists are skipped, and puts are awaited before patches within each block.
            if (puts.Count > 0)
            {
                await Engine.PutDocuments(new() { IndexName = EngineIndexName, Immediately = request.Immediately, Documents = puts }, cancellationToken);
            }
            if (patches.Count > 0)
            {
                await Engine.PatchDocuments(new() { IndexName = EngineIndexName, Immediately = request.Immediately, DocumentsPatches = patches }, cancellationToken);
            }
            done += block.Length;
            // Progress is reported after each block: for 250 documents in blocks of 100 it reports
            // 0.4, 0.8 and 1.0. An empty list makes no block, so the division never runs.
            request.ProgressCallback?.Invoke((double)done / documents.Count);
        }
    }

    public Task RemoveDocument(RemoveDocumentRequest request, CancellationToken cancellationToken = default) =>
        Engine.DeleteDocument(new() { IndexName = EngineIndexName, DocumentId = request.DocumentId, Immediately = request.Immediately }, cancellationToken);

    public Task RemoveDocuments(RemoveDocumentsRequest request, CancellationToken cancellationToken = default) =>
        Engine.DeleteDocuments(new() { IndexName = EngineIndexName, DocumentIds = request.DocumentIds, Immediately = request.Immediately }, cancellationToken);

    public Task AddDocumentHolders(AddDocumentHoldersRequest request, CancellationToken cancellationToken = default) =>
        Engine.PatchDocuments(new() { IndexName = EngineIndexName, DocumentsPatches = [new() { Id = request.DocumentId, AddedHolders = request.Holders }] }, cancellationToken);

    public Task RemoveDocumentHolders(RemoveDocumentHoldersRequest request, CancellationToken cancellationToken = default) =>
        Engine.PatchDocuments(new() { IndexName = EngineIndexName, DocumentsPatches = [new() { Id = request.DocumentId, RemovedHolders = request.Holders }] }, cancellationToken);

    public Task Drop(DropRequest request, CancellationToken cancellationToken = default)
    {
        // Drops the version named in the request, which need not be the current one.
        var drop = Engine.DropIndex(new() { IndexName = EngineName(request.VersionNumber) }, cancellationToken);
        // WaitAsync throws TimeoutException if the drop takes longer than the timeout; the drop
        // task itself is not cancelled.
        return request.Timeout is { } timeout ? drop.WaitAsync(timeout, cancellationToken) : drop;
    }

    public async Task<ISearchIndexState> GetState(CancellationToken cancellationToken = default)
    {
        var response = await Engine.GetIndexState(new() { IndexName = EngineIndexName, FullState = true }, cancellationToken);
        var versions = response.Versions.Select(x => new SearchIndexVersionState(x)).ToArray();
        // When the engine reports no state for the current version, an empty state carrying only
        // the version number is used.
        return new SearchIndexState(versions.FirstOrDefault(x => x.VersionNumber == VersionNumber) ??
            new SearchIndexVersionState(new Api.IndexVersionState { Version = VersionNumber }), versions);
    }

    public ISearchContext GetSearchContext(IEnumerable<Guid> holders) => new SearchContext(this, [.. holders ?? []]);

    public Task ResetQueryCaches(CancellationToken cancellationToken = default) =>
        _cache?.Reset(null, cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// The cache keeps its entries by the holders with the public holder added.
    /// </summary>
    public Task ResetQueryCache(IEnumerable<Guid> holders, CancellationToken cancellationToken = default) =>
        _cache?.Reset(ProfileHelper.Normalize([.. holders]), cancellationToken) ?? Task.CompletedTask;

    public QueryCacheStatistics GetQueryCacheStatistics() =>
        _cache?.Statistics ?? new QueryCacheStatistics(0, 0, 0L, 0L, 0L, 0L, 0L, 0L, false);

    /// <summary>
    /// Engines can't resolve variables, so they are resolved here before the query is sent as text.
    /// </summary>
    internal string? ToExpression(Query? query) => query?.ResolveVariables(this)?.ToString();
}
