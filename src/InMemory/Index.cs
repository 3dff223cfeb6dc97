/*
 * Keeps one named in-memory search index: documents are keyed by Guid and by an internal int id,
 * tokens are grouped by definition and value id, and per-holder posting sets decide which
 * documents and tokens a caller's holder profile can see. The layout is fixed at construction. The
 * holder layout keeps token, holder and document maps in both directions. The public-only layout
 * keeps each document's tokens in a slot array and each token's documents as a single id or a set.
 * Writers take the async write lock and update every related map together; readers take the read
 * lock, convert the profile Guids to ints, evaluate the parsed query tree to a set of internal
 * ids, then page, rank and materialize documents or list tokens with statistics. A placeholder
 * document with an empty Guid is added first and is left out of counts, statistics and query
 * results.
 */
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.PublicInMemory;
using Cyriren.SearchEngine.Queries;
using Cyriren.SearchEngine.ScalarTokens;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace Cyriren.SearchEngine.InMemory;
using Cyriren.SearchEngine.Api;

internal partial class Index
{
    /// <summary>
    /// Internal id of the public holder. The holder id counter starts at this value and is
    /// pre-incremented, so the first other holder Guid that is registered gets id 2.
    /// </summary>
    internal const int PublicHolderId = 1;
    /// <summary>
    /// Internal id of the placeholder document with an empty Guid, the first document of each index.
    /// </summary>
    internal const int WellKnownDocumentId = 0;

    /// <summary>
    /// _documentsIdCounter hands out internal document ids, beginning with 0 for the placeholder.
    /// _holderIdCounter is advanced with Interlocked because ConvertHolders also runs under the
    /// shared read lock, where several readers can register holders at once.
    /// </summary>
    private int _documentsIdCounter, _holderIdCounter = PublicHolderId;
    /// <summary>
    /// Single-element array holding the public holder id. ConvertHolders returns it in public-only
    /// mode and for the shared public holder array, so no new array is allocated in those cases.
    /// </summary>
    private readonly int[] _publicHolderArray;
    /// <summary>
    /// Selects the layout for the lifetime of the index. When true, documents keep tokens in
    /// PublicTokenIds slots and tokens keep PublicDocuments, instead of the per-holder maps.
    /// </summary>
    private readonly bool _publicOnly;
    /// <summary>
    /// Internal ids of all documents in public-only mode, including the placeholder. It is null in
    /// the holder layout, so every use is guarded by _publicOnly.
    /// </summary>
    private readonly HashSet<int>? _publicDocumentIds;
    /// <summary>
    /// Token id mapped to its exported term list. GetOrAddToken fills it only when terms are
    /// stored, and CaptureCacheChanges and LoadDocuments with WithTerms require it.
    /// </summary>
    private readonly Dictionary<int, string[]>? _storedTerms;
    /// <summary>
    /// Reverse of HoldersMap, from internal holder id to Guid, kept only when terms are stored.
    /// CaptureCacheChanges uses it to report holders as Guids.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid>? _holderUids;
    /// <summary>
    /// Definitions by name, compared case-insensitively. The map is fixed at construction, so
    /// tokens with a name that is not listed here cannot be created.
    /// </summary>
    private readonly IReadOnlyDictionary<string, TokenDefinitionEntity> TokenNameToTokenDefinitionMap;

    /// <summary>
    /// The mode flags, the public holder mapping and the definition map must all be set before
    /// AddDocument registers the placeholder, because both layouts read them. Names in tokenNames
    /// that differ only by case collapse into one definition.
    /// </summary>
    public Index(string name, string[] tokenNames, bool publicOnly = false, bool storeTerms = false)
    {
        _storedTerms = storeTerms ? [] : null;
        _holderUids = storeTerms ? new() : null;
        // The public holder is entered in the reverse table here. ConvertHolders returns
        // _publicHolderArray for it without ever reaching its TryAdd.
        _holderUids?.TryAdd(PublicHolderId, SearchEngine.PublicHolder);
        _publicOnly = publicOnly;
        _publicDocumentIds = publicOnly ? [] : null;
        Name = name;
        CreationDate = DateTime.Now;
        // Registers the public holder Guid under id 1, so Guid lookups such as those in
        // SameDocument resolve it without allocating a new id.
        HoldersMap[SearchEngine.PublicHolder] = PublicHolderId;
        _publicHolderArray = [PublicHolderId];
        // When two names differ only by case, GetOrAdd keeps the definition created for the first
        // one.
        TokenNameToTokenDefinitionMap = tokenNames.Aggregate(
            new Dictionary<string, TokenDefinitionEntity>(StringComparer.OrdinalIgnoreCase),
            (a, x) =>
            {
                a.GetOrAdd(x, x => new TokenDefinitionEntity(x));
                return a;
            });
        // The placeholder gets internal id 0 (WellKnownDocumentId) because it is added while the
        // counter is still 0. It carries the public holder and no tokens.
        AddDocument(new Api.Document
        {
            Id = Guid.Empty,
            Holders = SearchEngine.PublicHolderArray,
            Tokens = []
        }, null);
    }

    /// <summary>
    /// Builds a query-cache snapshot of the given documents. Each entry holds the document info
    /// with tokens of the requested definitions and their stored terms, the holders as Guids, and,
    /// for each holder, the ids of the tokens visible to it. Unknown ids are skipped and repeated
    /// ids are processed once.
    /// </summary>
    internal Api.QueryCacheDocument[] CaptureCacheChanges(
        IEnumerable<Guid> ids, string[]? names, long maxEstimatedBytes)
    {
        // The snapshot needs both stored terms and holder Guids, and both reverse tables exist
        // only when the index stores terms.
        if (_storedTerms == null || _holderUids == null)
        {
            throw new NotSupportedException("StoreTerms is required.");
        }
        // When names is null or empty, no definition matches. Documents are then captured with
        // their holders but with no tokens and no access entries.
        var definitions = ResolveReturnedTokens(names) ?? [];
        var documents = new List<Api.QueryCacheDocument>();
        // Running size estimate checked against maxEstimatedBytes, starting from a fixed base of
        // 16,384. For example, a document with two holders adds 512 + 2 × 32 = 576, which brings
        // the total to 16,960 before any token is counted.
        var estimatedBytes = 16_384L;
        // Adds to the estimate and throws as soon as the budget is exceeded, so no partial array
        // is ever returned.
        void AddBytes(long bytes)
        {
            estimatedBytes += bytes;
            if (estimatedBytes > maxEstimatedBytes)
            {
                throw new InvalidOperationException("Committed cache state exceeds its budget.");
            }
        }
        foreach (var id in ids.Distinct())
        {
            if (DocumentUidToDocumentMap.TryGetValue(id, out var document))
            {
                // A public-only document is charged for one holder, because it is reported with
                // the public holder only.
                AddBytes(512L + (_publicOnly ? 32L : 32L * document.Holders.Count));
                // tokens holds each token once per document even when several holders see it;
                // access lists the token ids separately for each holder.
                var tokens = new Dictionary<int, TokenInfo>();
                var access = new List<Api.QueryCacheTokenAccess>();
                // Adds one access entry for a holder, keeping only tokens of the requested
                // definitions. The first time a token is met, it is charged for its string, its
                // name and every stored term, and then its info is built.
                void Collect(Guid holder, IEnumerable<int> tokenIds)
                {
                    AddBytes(128L);
                    var indexes = new List<long>();
                    foreach (var tokenId in tokenIds)
                    {
                        var token = TokenIdToTokenMap[tokenId];
                        if (!definitions.Contains(token.Definition.Id))
                        {
                            continue;
                        }
                        AddBytes(16L);
                        indexes.Add(tokenId);
                        if (!tokens.ContainsKey(tokenId))
                        {
                            // For example, a token with a 10-character string value, a 5-character
                            // definition name and the terms "ab" and "cde" costs 512 + 40 + 10 =
                            // 562, then 136 and 140 for the two terms.
                            AddBytes(512L + 4L * (token.StringValue?.Length ?? 0) +
                                     2L * token.Definition.TokenName.Length);
                            foreach (var term in _storedTerms[tokenId])
                            {
                                AddBytes(128L + 4L * term.Length);
                            }
                            var info = ConvertTokenToApi(token, 0);
                            // Cloned so that callers cannot change the stored term array.
                            info.Terms = (string[])_storedTerms[tokenId].Clone();
                            tokens.Add(tokenId, info);
                        }
                    }
                    // A holder that sees none of the requested tokens gets no access entry.
                    if (indexes.Count > 0)
                    {
                        access.Add(new Api.QueryCacheTokenAccess(holder, indexes.ToArray()));
                    }
                }
                // In public-only mode the live slots are read directly. Free slots hold
                // non-positive values, so the filter skips them.
                if (_publicOnly)
                {
                    Collect(SearchEngine.PublicHolder, document.PublicTokenIds.Take(
                        document.PublicTokenSlotsUsed).Where(token => token > 0));
                }
                else
                {
                    // Each holder that has tokens on the document contributes its own access
                    // entry, keyed by the holder's Guid from _holderUids.
                    foreach (var holderId in document.HolderTokenMap)
                    {
                        Collect(_holderUids[holderId], document.HolderTokenMap[holderId]);
                    }
                }
                // SourceOrder carries the internal id and LastUpdateTime carries the entity's
                // creation time.
                documents.Add(new Api.QueryCacheDocument(
                    new DocumentInfo
                    {
                        Id = document.DocumentId,
                        SourceOrder = document.Id,
                        LastUpdateTime = document.CreationDate,
                        Tokens = [.. tokens.Values]
                    },
                    _publicOnly ? [.. SearchEngine.PublicHolderArray] :
                        [.. document.Holders.Select(holderId => _holderUids[holderId])],
                    [.. access]));
            }
        }
        return [.. documents];
    }

    /// <summary>
    /// A snapshot ordered by token name and wrapped as read-only. It is built without taking the
    /// lock; the definition map itself is not changed after construction.
    /// </summary>
    public IReadOnlyList<TokenDefinitionEntity> Definitions
    {
        get
        {
            var definitions = new List<TokenDefinitionEntity>();
            definitions.AddRange(TokenNameToTokenDefinitionMap.Values.OrderBy(x => x.TokenName));
            return new ReadOnlyCollection<TokenDefinitionEntity>(definitions);
        }
    }

    /// <summary>
    /// The placeholder document is not counted.
    /// </summary>
    public int TotalDocuments => DocumentIdToDocumentMap.Count - 1;

    /// <summary>
    /// Async reader-writer lock: mutations take the write lock, queries take the read lock, and
    /// every method releases it in a finally block.
    /// </summary>
    private readonly AsyncReaderWriterLock _lock = new();
    /// <summary>
    /// The Guid map and the internal-id map are updated together on add and remove, and both point
    /// to the same entity object.
    /// </summary>
    private readonly Dictionary<Guid, DocumentEntity> DocumentUidToDocumentMap = [];
    private readonly Dictionary<int, DocumentEntity> DocumentIdToDocumentMap = [];
    /// <summary>
    /// All tokens by id. Query and materialize paths index this map directly, so every token id
    /// held in a posting or a slot must have an entry here.
    /// </summary>
    private readonly Dictionary<int, TokenEntity> TokenIdToTokenMap = [];
    /// <summary>
    /// Holder Guid to internal id. It is concurrent because readers turn unknown profile Guids into
    /// new ids while holding only the read lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> HoldersMap = [];
    /// <summary>
    /// Holder id to the ids of the documents that list that holder. AllwaysQuery unions these sets
    /// to get everything a profile can see.
    /// </summary>
    private readonly HoldersToEntityMap HolderToDocumentsIdsMap = [];

    /// <summary>
    /// Shared empty result returned by the query evaluators. It must never gain elements; the code
    /// below mutates a returned set only when it is non-empty or newly built.
    /// </summary>
    private static readonly HashSet<int> _emptyIntHashSet = [];

    /// <summary>
    /// Scratch set reused by SameDocument, SamePublicDocument and AddPublicDocument. These run only
    /// from the constructor or under the write lock, so their uses never overlap.
    /// </summary>
    private readonly HashSet<int> _comparisonTokens = [];

    /// <summary>
    /// Scratch set of explicit tokens for SamePublicDocument, created the first time it is needed.
    /// </summary>
    private HashSet<int>? _comparisonExplicitTokens;

    public string Name { get; }
    public DateTime CreationDate { get; }
    public DateTime UpdateTime { get; private set; }

    /// <summary>
    /// Removes one document under the write lock. An unknown Guid throws ArgumentException.
    /// </summary>
    public async Task RemoveDocument(Guid documentId)
    {
        await _lock.EnterWriteLock();
        try
        {
            if (!DocumentUidToDocumentMap.TryGetValue(documentId, out var document))
            {
                throw new ArgumentException($"Документ с идентификатором '{documentId}' не найден");
            }
            TryRemoveDocument(document);
        }
        finally
        {
            _lock.ReleaseWriteLock();
        }
    }

    /// <summary>
    /// Removes documents in the given order and returns how many were removed. The first unknown
    /// Guid throws, and the documents before it in the sequence stay removed.
    /// </summary>
    public async Task<int> RemoveDocuments(IEnumerable<Guid> documentIds)
    {
        await _lock.EnterWriteLock();
        try
        {
            var count = 0;
            foreach (var documentId in documentIds)
            {
                if (!DocumentUidToDocumentMap.TryGetValue(documentId, out var document))
                {
                    throw new ArgumentException($"Документ с идентификатором '{documentId}' не найден");
                }
                TryRemoveDocument(document);
                count++;
            }
            return count;
        }
        finally
        {
            _lock.ReleaseWriteLock();
        }
    }

    /// <summary>
    /// Adds or replaces whole documents and returns how many were added or updated. committed runs
    /// inside the write lock after the last change, so it does not run when any document throws.
    /// </summary>
    public async Task<int> PutDocuments(IReadOnlyCollection<Api.Document> documents,
        Action? committed = null)
    {
        // Public-only input is validated before the lock is taken and before any change is made.
        if (_publicOnly)
        {
            PublicAccessValidation.Documents(documents);
        }
        await _lock.EnterWriteLock();
        try
        {
            if (_publicOnly)
            {
                var publicCount = PutPublicDocuments(documents);
                committed?.Invoke();
                return publicCount;
            }
            var updateCount = 0;
            foreach (var apiDocument in documents)
            {
                if (DocumentUidToDocumentMap.TryGetValue(apiDocument.Id, out var document))
                {
                    // An identical document is left untouched. It still counts as an update unless
                    // it has only the public holder, the same number of tokens under that holder,
                    // and no incoming token with explicit holders.
                    if (SameDocument(apiDocument, document))
                    {
                        if (document.HolderTokenMap.HasOnlyPublicHolder)
                        {
                            if ((document.HolderTokenMap.GetValueOrDefault(PublicHolderId)?.Count ?? 0) ==
                                apiDocument.Tokens.Length)
                            {
                                if (!apiDocument.Tokens.Any(token => token.Holders.Length != 0))
                                {
                                    continue;
                                }
                            }
                        }
                        updateCount++;
                        continue;
                    }
                    // A changed document is torn down and rebuilt on the same entity, so it keeps
                    // its internal id and creation time.
                    TryRemoveDocument(document);
                    AddDocument(apiDocument, document);
                    updateCount++;
                    continue;
                }
                AddDocument(apiDocument, null);
                updateCount++;
            }
            committed?.Invoke();
            return updateCount;
        }
        finally
        {
            _lock.ReleaseWriteLock();
        }
    }

    /// <summary>
    /// Applies patches only to documents that already exist. Patches for unknown Guids are skipped
    /// and not counted.
    /// </summary>
    public async Task<int> PatchDocuments(IReadOnlyCollection<Api.DocumentPatch> documents,
        Action? committed = null)
    {
        if (_publicOnly)
        {
            PublicAccessValidation.Patches(documents);
        }
        await _lock.EnterWriteLock();
        try
        {
            var count = 0;
            foreach (var documentPatch in documents)
            {
                if (DocumentUidToDocumentMap.TryGetValue(documentPatch.Id, out var document))
                {
                    if (_publicOnly)
                    {
                        PatchPublicDocument(documentPatch, document);
                    }
                    else
                    {
                        PatchDocument(documentPatch, document);
                    }
                    count++;
                }
            }
            committed?.Invoke();
            return count;
        }
        finally
        {
            _lock.ReleaseWriteLock();
        }
    }

    /// <summary>
    /// Decides whether an incoming document equals the stored one: the same holder set and, for
    /// each token, the same stored holder list. It never registers new holder ids, so an unknown
    /// holder Guid simply counts as a difference.
    /// </summary>
    private bool SameDocument(Api.Document apiDocument, DocumentEntity document)
    {
        // The counts must match first. With equal counts, and every incoming holder and token
        // distinct and present, the two sets are equal.
        if (document.Holders.Count != apiDocument.Holders.Length ||
            document.TokenHolders.Count != apiDocument.Tokens.Length)
        {
            return false;
        }
        for (var i = 0; i < apiDocument.Holders.Length; i++)
        {
            // A holder repeated in the incoming array fails the comparison. Otherwise, with equal
            // counts, stored {A, B} against incoming [A, A] would pass even though B is missing.
            if (apiDocument.Holders.AsSpan(0, i).Contains(apiDocument.Holders[i]) ||
                !HoldersMap.TryGetValue(apiDocument.Holders[i], out var holderId) ||
                !document.Holders.Contains(holderId))
            {
                return false;
            }
        }
        // _comparisonTokens catches repeated incoming tokens in the same way the holder check
        // above catches repeated holders.
        _comparisonTokens.Clear();
        foreach (var requestedToken in apiDocument.Tokens)
        {
            if (!TokenNameToTokenDefinitionMap.TryGetValue(requestedToken.TokenName, out var definition) ||
                !definition.ValueIdTokenIdMap.TryGetValue(requestedToken.ValueId, out var tokenId) ||
                !document.TokenHolders.TryGetValue(tokenId, out var holders) || !_comparisonTokens.Add(tokenId))
            {
                return false;
            }
            // A null stored list means the token applies to every document holder, so it matches
            // only an incoming token with no explicit holders.
            if (holders == null)
            {
                if (requestedToken.Holders.Length != 0)
                {
                    return false;
                }
                continue;
            }
            if (holders.Length != requestedToken.Holders.Length)
            {
                return false;
            }
            for (var i = 0; i < requestedToken.Holders.Length; i++)
            {
                if (requestedToken.Holders.AsSpan(0, i).Contains(requestedToken.Holders[i]) ||
                    !HoldersMap.TryGetValue(requestedToken.Holders[i], out var holderId) ||
                    !holders.AsSpan().Contains(holderId))
                {
                    return false;
                }
            }
        }
        return true;
    }

    // Statistic is the number of documents containing a token for the given holders.
    // When filteredDocuments is set (documents already filtered by the sample document), only their
    // intersection with a token's documents is counted, i.e. the number of sample documents
    // containing the token.
    private int CalcStatistics(int tokenId, int[] holders, HashSet<int>? filteredDocuments)
    {
        if (holders.Length == 0)
        {
            return 0;
        }
        var token = TokenIdToTokenMap[tokenId];
        // With one holder, the posting set is read directly and no copy is made.
        if (holders.Length == 1)
        {
            var documents = token.HolderDocumentMap.GetValueOrDefault(holders[0]);
            if (documents == null)
            {
                return 0;
            }
            if (filteredDocuments != null)
            {
                return CountFilteredDocuments(documents, filteredDocuments);
            }
            return documents.Contains(WellKnownDocumentId) ?
                documents.Count - 1 :
                documents.Count;
        }
        // With several holders, the first non-empty set is used as is, and a union copy is made
        // only when a second non-empty set appears. For example, holder sets {0, 3, 5} and {5, 9}
        // give the union {0, 3, 5, 9}; removing the placeholder leaves a count of 3.
        IReadOnlyCollection<int>? first = null;
        HashSet<int>? union = null;
        foreach (var holderId in holders)
        {
            var documents = token.HolderDocumentMap.GetValueOrDefault(holderId);
            if (documents == null || documents.Count == 0)
            {
                continue;
            }
            if (first == null)
            {
                first = documents;
            }
            else
            {
                (union ??= new HashSet<int>(first)).UnionWith(documents);
            }
        }
        if (first == null)
        {
            return 0;
        }
        // Only one holder had documents, so that set is counted without copying it.
        if (union == null)
        {
            return filteredDocuments == null ?
                first.Count - (first.Contains(WellKnownDocumentId) ? 1 : 0) :
                CountFilteredDocuments(first, filteredDocuments);
        }
        // The union is a private copy, so the placeholder can be removed from it before filtering.
        union.Remove(WellKnownDocumentId);
        if (filteredDocuments != null)
        {
            union.IntersectWith(filteredDocuments);
        }
        return union.Count;
    }

    // Counts documents present in both sets, excluding the well known document. When both are
    // hash sets, iterates the smaller one and probes the larger one.
    internal static int CountFilteredDocuments(
        IReadOnlyCollection<int> documents, HashSet<int> filter)
    {
        var count = 0;
        if (documents is HashSet<int> other)
        {
            var (smaller, larger) = other.Count <= filter.Count ? (other, filter) : (filter, other);
            foreach (var id in smaller)
            {
                if (id != WellKnownDocumentId && larger.Contains(id))
                {
                    count++;
                }
            }
        }
        else if (documents is int[] array)
        {
            foreach (var id in array)
            {
                if (id != WellKnownDocumentId && filter.Contains(id))
                {
                    count++;
                }
            }
        }
        else
        {
            foreach (var id in documents)
            {
                if (id != WellKnownDocumentId && filter.Contains(id))
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Registers an API document in the holder layout, or hands it to the public-only layout. A
    /// passed entity, already emptied by TryRemoveDocument, is reused and keeps its internal id;
    /// otherwise a new entity takes the next counter value.
    /// </summary>
    private void AddDocument(Api.Document apiDocument, DocumentEntity? document)
    {
        if (_publicOnly)
        {
            AddPublicDocument(apiDocument, document);
            return;
        }
        // Converting the holders first creates internal ids for any new Guids.
        var holders = ConvertHolders(apiDocument.Holders);
        document ??= new DocumentEntity()
        {
            Id = _documentsIdCounter++,
            DocumentId = apiDocument.Id,
            CreationDate = DateTime.Now
        };
        DocumentIdToDocumentMap[document.Id] = document;
        DocumentUidToDocumentMap[apiDocument.Id] = document;
        // UnionWith expects the entity's holder set to be empty, which holds for a new entity and
        // for one cleared by TryRemoveDocument.
        document.Holders.UnionWith(holders);
        for (var i = 0; i < holders.Length; i++)
        {
            HolderToDocumentsIdsMap.GetOrAdd(holders[i]).Add(document.Id);
        }
        // All token holder lists are merged into TokenHolders before anything is attached, so a
        // token listed twice is attached according to the merged list.
        foreach (var apiToken in apiDocument.Tokens)
        {
            var token = GetOrAddToken(apiToken);
            SetDocumentTokenHolders(document, token.Id, apiToken.Holders);
        }
        AttachDocumentTokens(document);
    }

    /// <summary>
    /// Records which holders a token is given for on this document; null means every document
    /// holder. When the same token appears again, null wins over any list and two lists are merged.
    /// For example, [2, 3] then [3, 4] gives [2, 3, 4], while [2] followed by no holders gives
    /// null.
    /// </summary>
    private void SetDocumentTokenHolders(DocumentEntity document, int tokenId, Guid[] holders)
    {
        var values = holders.Length == 0 ? null : ConvertHolders(holders);
        if (document.TokenHolders.TryGetValue(tokenId, out var existing))
        {
            document.TokenHolders[tokenId] = existing == null || values == null ?
                null : existing.Union(values).ToArray();
        }
        else
        {
            document.TokenHolders[tokenId] = values;
        }
    }

    /// <summary>
    /// Turns TokenHolders into postings. A null list attaches the token for every document holder,
    /// and a list naming the public holder on a non-public document does the same. On a public
    /// document every listed holder is attached; on any other document, listed holders that the
    /// document lacks are dropped.
    /// </summary>
    private void AttachDocumentTokens(DocumentEntity document)
    {
        var hasPublicHolder = document.Holders.Contains(PublicHolderId);
        foreach (var (tokenId, holders) in document.TokenHolders)
        {
            var token = TokenIdToTokenMap[tokenId];
            if (holders == null)
            {
                foreach (var holderId in document.Holders)
                {
                    AttachToken(document, token, holderId);
                }
                continue;
            }
            foreach (var holderId in holders)
            {
                if (holderId == PublicHolderId && !hasPublicHolder)
                {
                    foreach (var documentHolderId in document.Holders)
                    {
                        AttachToken(document, token, documentHolderId);
                    }
                    continue;
                }
                if (hasPublicHolder || document.Holders.Contains(holderId))
                {
                    AttachToken(document, token, holderId);
                }
            }
        }
    }

    /// <summary>
    /// Links one token, document and holder in both directions and keeps the definition counters up
    /// to date. UsageCount rises when the token gets its first holder posting, and Statistic counts
    /// every holder-document pair.
    /// </summary>
    private static void AttachToken(DocumentEntity document, TokenEntity token, int holder)
    {
        // Read before Add, because Add makes the map non-empty.
        var documentFirstHolder = token.HolderDocumentMap.Count == 0;
        if (!token.HolderDocumentMap.Add(holder, document.Id))
        {
            // The token was already attached to the document for this holder.
            return;
        }
        if (documentFirstHolder)
        {
            token.Definition.UsageCount++;
        }
        token.Definition.HolderTokenMap.GetOrAdd(holder).Add(token.Id);
        document.HolderTokenMap.GetOrAdd(holder).Add(token.Id);
        token.Definition.Statistic++;
    }

    /// <summary>
    /// Undoes every AttachToken made for the document, reading the pairs from the document's own
    /// HolderTokenMap. Holders and TokenHolders are kept, which lets PatchDocument reattach tokens
    /// from them.
    /// </summary>
    private void DetachDocumentTokens(DocumentEntity document)
    {
        foreach (var holderId in document.HolderTokenMap)
        {
            foreach (var tokenId in document.HolderTokenMap[holderId])
            {
                var token = TokenIdToTokenMap[tokenId];
                token.HolderDocumentMap.RemoveItem(holderId, document.Id);
                token.Definition.Statistic--;
                var documents = token.HolderDocumentMap.GetValueOrDefault(holderId);
                // An emptied holder posting is removed, so the definition's HolderTokenMap no
                // longer lists the token under that holder.
                if (documents == null || documents.Count <= 0)
                {
                    token.HolderDocumentMap.Remove(holderId);
                    token.Definition.HolderTokenMap.RemoveItem(holderId, tokenId);
                }
                // UsageCount drops once the token has no holder postings left in any document,
                // mirroring the increment in AttachToken.
                if (token.HolderDocumentMap.Count == 0)
                {
                    token.Definition.UsageCount--;
                }
            }
        }
        // Cleared after the loop, because the loop enumerates this map.
        document.HolderTokenMap.Clear();
    }

    /// <summary>
    /// Detaches everything first, rewrites the holders and the patched definitions' entries in
    /// TokenHolders, then rebuilds all postings. Tokens of definitions the patch does not name keep
    /// their stored holder lists but are reattached against the new holder set; a document left
    /// with no holders gets no postings and sits in no holder bucket.
    /// </summary>
    private void PatchDocument(DocumentPatch documentPatch, DocumentEntity document)
    {
        DetachDocumentTokens(document);
        foreach (var holderId in document.Holders)
        {
            HolderToDocumentsIdsMap.RemoveItem(holderId, document.Id);
        }
        // A non-null Holders replaces the set, and an empty array means the public holder only.
        // Otherwise the added holders are applied and then the removed ones, so a Guid present in
        // both lists ends up removed.
        if (documentPatch.Holders != null)
        {
            document.Holders.Clear();
            document.Holders.UnionWith(documentPatch.Holders.Length == 0 ?
                _publicHolderArray : ConvertHolders(documentPatch.Holders));
        }
        else
        {
            document.Holders.UnionWith(ConvertHolders(documentPatch.AddedHolders));
            document.Holders.ExceptWith(ConvertHolders(documentPatch.RemovedHolders));
        }
        foreach (var holderId in document.Holders)
        {
            HolderToDocumentsIdsMap.GetOrAdd(holderId).Add(document.Id);
        }
        // The first patch entry for a definition clears that definition's existing tokens. Later
        // entries with the same name add to it, so one patch can set several values.
        var patchedDefinitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tokenPatch in documentPatch.Tokens ?? [])
        {
            if (TokenNameToTokenDefinitionMap.TryGetValue(tokenPatch.Name, out var definition))
            {
                if (patchedDefinitions.Add(tokenPatch.Name))
                {
                    foreach (var tokenId in document.TokenHolders.Keys
                        .Where(id => TokenIdToTokenMap[id].Definition == definition).ToArray())
                    {
                        document.TokenHolders.Remove(tokenId);
                    }
                }
                // Reuses the token for this value id if it already exists; the patch values matter
                // only when a new token is created.
                var token = GetOrAddToken(new Api.Token
                {
                    TokenName = tokenPatch.Name,
                    ValueId = tokenPatch.ValueId,
                    StringValue = tokenPatch.String,
                    NumberValue = tokenPatch.Number,
                    DecimalValue = tokenPatch.Decimal,
                    DateTimeValue = tokenPatch.DateTime,
                    GuidValue = tokenPatch.Guid,
                    TextValue = tokenPatch.Text,
                    Terms = tokenPatch.Terms
                });
                SetDocumentTokenHolders(document, token.Id, tokenPatch.Holders);
            }
        }
        AttachDocumentTokens(document);
    }

    /// <summary>
    /// Maps holder Guids to internal ids, creating ids for new Guids. Public-only mode ignores the
    /// input and returns the public holder. Null or empty input gives an empty array, and the
    /// shared public holder array is recognised by reference. Repeated Guids produce repeated ids.
    /// </summary>
    private int[] ConvertHolders(Guid[]? holders)
    {
        if (_publicOnly)
        {
            return _publicHolderArray;
        }
        if (holders == null || holders.Length == 0)
        {
            return [];
        }
        if (holders == SearchEngine.PublicHolderArray)
        {
            return _publicHolderArray;
        }
        var convertedHolders = new int[holders.Length];
        for (var i = 0; i < holders.Length; i++)
        {
            // GetOrAdd together with Interlocked lets concurrent readers register new holders;
            // each new Guid takes its id from the shared counter.
            convertedHolders[i] = HoldersMap.GetOrAdd(holders[i], _ => Interlocked.Increment(ref _holderIdCounter));
            _holderUids?.TryAdd(convertedHolders[i], holders[i]);
        }
        return convertedHolders;
    }

    /// <summary>
    /// The holder profile of a read request, normalized by ProfileHelper before conversion.
    /// </summary>
    private int[] ConvertProfile(Guid[]? holders) => ConvertHolders(ProfileHelper.Normalize(holders));

    /// <summary>
    /// Finds or creates the token for the definition's value id. An unknown token name throws
    /// KeyNotFoundException from the dictionary indexer. An existing token is returned unchanged,
    /// whatever values the API token carries; a new token is entered in the term index and in each
    /// value index that applies.
    /// </summary>
    private TokenEntity GetOrAddToken(Api.Token apiToken)
    {
        var definition = TokenNameToTokenDefinitionMap[apiToken.TokenName];
        if (definition.ValueIdTokenIdMap.TryGetValue(apiToken.ValueId, out var tokenId))
        {
            return TokenIdToTokenMap[tokenId];
        }
        var token = new TokenEntity(apiToken.SourceTokenId)
        {
            ValueId = apiToken.ValueId,
            Definition = definition,
            DateTimeValue = ScalarStorage.Timestamp(apiToken.DateTimeValue),
            StringValue = apiToken.StringValue,
            DecimalValue = ScalarStorage.Money(apiToken.DecimalValue),
            NumberValue = apiToken.NumberValue,
            GuidValue = apiToken.GuidValue
        };
        TokenIdToTokenMap[token.Id] = token;
        // The string value is indexed as one solid term, the text is split on spaces and
        // punctuation, and explicit terms are added as given.
        definition.TermTokenIndex.Add(token.StringValue, TermSplitRule.Solid, token.Id);
        definition.TermTokenIndex.Add(apiToken.TextValue, TermSplitRule.SpacesAndPunctuation, token.Id);
        definition.TermTokenIndex.Add(apiToken.Terms, token.Id);
        if (_storedTerms != null)
        {
            _storedTerms[token.Id] = TermTokensBinaryIndex.ExportTerms(apiToken);
        }
        if (token.StringValue != null)
        {
            definition.StringValueTokensIndex.Add(token.StringValue, token.Id);
        }
        if (token.NumberValue.HasValue)
        {
            definition.NumberValueTokensIndex.Add(token.NumberValue.Value, token.Id);
        }
        if (token.DateTimeValue.HasValue)
        {
            definition.DateTimeValueTokensIndex.Add(token.DateTimeValue.Value, token.Id);
        }
        if (token.DecimalValue.HasValue)
        {
            definition.DecimalValueTokensIndex.Add(token.DecimalValue.Value, token.Id);
        }
        if (token.GuidValue.HasValue)
        {
            definition.GuidValueTokensIndex.Add(token.GuidValue.Value, token.Id);
        }
        // From this point the value id resolves to this token for later GetOrAddToken calls and
        // for the lookups in SameDocument and HasTokenQuery.
        definition.ValueIdTokenIdMap[apiToken.ValueId] = token.Id;
        // A token with no scalar value and blank text counts as a null value for IsNullQuery, even
        // when it has explicit terms.
        if (token.StringValue == null && token.NumberValue == null && token.DecimalValue == null &&
            token.DateTimeValue == null && token.GuidValue == null &&
            string.IsNullOrWhiteSpace(apiToken.TextValue))
        {
            definition.NullValueTokens.Add(token.Id);
        }
        return token;
    }

    /// <summary>
    /// Removes a document's postings and map entries and empties the entity so that AddDocument can
    /// refill it. document.Holders is cleared only at the end, because the bucket loop reads it.
    /// </summary>
    private void TryRemoveDocument(DocumentEntity document)
    {
        if (_publicOnly)
        {
            RemovePublicDocument(document);
            return;
        }
        foreach (var holderId in document.Holders)
        {
            HolderToDocumentsIdsMap.RemoveItem(holderId, document.Id);
        }
        DetachDocumentTokens(document);
        document.TokenHolders.Clear();
        DocumentIdToDocumentMap.Remove(document.Id);
        DocumentUidToDocumentMap.Remove(document.DocumentId);
        document.Holders.Clear();
        document.HolderTokenMap.Clear();
    }

    /// <summary>
    /// Counts the documents a query matches for the caller's holders, not counting the placeholder.
    /// </summary>
    public async Task<int> Count(CountDocumentsRequest request)
    {
        await _lock.EnterReadLock();
        try
        {
            var holders = ConvertProfile(request.Holders);
            var query = Query.Parse(request.QueryExpression);
            // Public-only fast path: a match-all or empty query is answered from the size of the
            // id set, without building a copy of it.
            if (_publicOnly && (query == null || query is AllwaysQuery))
            {
                return _publicDocumentIds!.Count - (_publicDocumentIds.Contains(
                    WellKnownDocumentId) ? 1 : 0);
            }
            var documents = SearchDocuments(query, holders);
            return documents.Count;
        }
        finally
        {
            _lock.ReleaseReadLock();
        }
    }

    /// <summary>
    /// Loads, by Guid, the documents the caller's holders can see. Unknown Guids and documents that
    /// share no holder with the profile are skipped, duplicates collapse, and results follow set
    /// order rather than request order.
    /// </summary>
    public async Task<DocumentInfo[]> LoadDocuments(LoadDocumentsRequest request)
    {
        await _lock.EnterReadLock();
        try
        {
            var holders = ConvertProfile(request.Holders);
            var resultDocumentIds = new HashSet<int>();
            foreach (var documentId in request.DocumentsIds)
            {
                if (!DocumentUidToDocumentMap.TryGetValue(documentId, out var document))
                {
                    continue;
                }
                if (_publicOnly || document.Holders.Overlaps(holders))
                {
                    resultDocumentIds.Add(document.Id);
                }
            }
            var definitions = ResolveReturnedTokens(request.TokensToReturn);
            // Checked after visibility filtering but before any document is built.
            if (request.WithTerms && _storedTerms == null)
            {
                throw new NotSupportedException("LoadDocuments.WithTerms requires InMemorySearchEngineOptions.StoreTerms = true.");
            }
            var documents = resultDocumentIds
                .Select(id => MaterializeDocument(DocumentIdToDocumentMap[id], holders, definitions))
                .ToArray();
            if (request.WithTerms)
            {
                foreach (var document in documents)
                {
                    foreach (var token in document.Tokens)
                    {
                        // The token id indexes the stored terms directly, and each array is
                        // cloned.
                        token.Terms = (string[])_storedTerms![(int)token.Id].Clone();
                    }
                }
            }
            return documents;
        }
        finally
        {
            _lock.ReleaseReadLock();
        }
    }

    /// <summary>
    /// Runs a query and returns one page. Without a sort token the page is ordered by internal id,
    /// highest first; with one, documents are ordered by that token through GetDocumentsPage.
    /// </summary>
    public async Task<DocumentInfo[]> Search(SearchDocumentsRequest request)
    {
        await _lock.EnterReadLock();
        try
        {
            var holders = ConvertProfile(request.Holders);
            var docIds = SearchDocuments(Query.Parse(request.QueryExpression), holders);
            if (request.SortTokenName == null)
            {
                // A negative start is treated as 0, a Count of 0 means no limit, and a negative
                // Count gives an empty page. The cap keeps start + number within int range; for
                // example, start 5 with Count 0 sets number to int.MaxValue - 5.
                var start = Math.Max(0, request.StartIndex);
                if (start >= docIds.Count)
                {
                    return [];
                }
                var number = request.Count == 0 ? int.MaxValue : Math.Max(0, request.Count);
                number = Math.Min(number, int.MaxValue - start);
                var definitions = ResolveReturnedTokens(request.TokensToReturn);
                return [.. docIds.OrderDescending().Skip(start).Take(number)
                    .Select(id => MaterializeDocument(DocumentIdToDocumentMap[id], holders, definitions))];
            }
            var documents = ConvertToDocumentWithTokens(docIds, holders, request.SortTokenName);
            var comparer = new DocumentWithTokensComparer(request.SortTokenName,
                request.SortTokenField, request.SortTokenDirection);
            return GetDocumentsPage(documents, request.StartIndex, request.Count,
                holders, request.TokensToReturn, comparer, docIds?.Count ?? 0);
        }
        finally
        {
            _lock.ReleaseReadLock();
        }
    }

    /// <summary>
    /// Matches documents against groups of ranked expressions. A document must match at least one
    /// expression in every group, and for each group it keeps the highest rank among the
    /// expressions it matches. Results are ordered by these ranks, group by group with the highest
    /// first, then by the sort token.
    /// </summary>
    public async Task<DocumentInfo[]> RankedSearch(RankedSearchDocumentsRequest request)
    {
        await _lock.EnterReadLock();
        try
        {
            var holders = ConvertProfile(request.Holders);
            HashSet<int>? result = null;
            var ranksMap = new Dictionary<int, int[]>();
            var index = 0;
            foreach (var rankedGroup in request.RankedQueryExpressionGroups)
            {
                HashSet<int>? groupResult = null;
                foreach (var rankedExpression in rankedGroup.RankedQueryExpressions)
                {
                    var found = SearchDocuments(Query.Parse(rankedExpression.QueryExpression), holders);
                    if (found.Count == 0)
                    {
                        continue;
                    }
                    // Only documents found by the first group received rank arrays, so later
                    // groups drop any other document before recording ranks.
                    if (index > 0)
                    {
                        found.RemoveWhere(x => !ranksMap.ContainsKey(x));
                    }
                    foreach (var docId in found)
                    {
                        var ranks = index == 0
                            ? ranksMap.GetOrAdd(docId, x => new int[request.RankedQueryExpressionGroups.Length])
                            : ranksMap[docId];
                        // For example, if the first group has expressions ranked 5 and 3, a
                        // document matching both gets 5 as its first rank. A document matching
                        // only the second gets 3 and sorts after it when later ranks tie.
                        ranks[index] = Math.Max(ranks[index], rankedExpression.Rank);
                    }
                    (groupResult ??= new HashSet<int>()).UnionWith(found);
                }
                // A group that matches nothing empties the whole result and stops the loop, so
                // later groups are not evaluated. index advances only after a group that matched.
                if (groupResult != null)
                {
                    if (result == null)
                    {
                        result = groupResult;
                    }
                    else
                    {
                        result.IntersectWith(groupResult);
                    }
                }
                else if (result != null)
                {
                    result.Clear();
                    break;
                }
                else
                {
                    break;
                }
                index++;
            }
            // result is null when there were no groups or the first group matched nothing.
            var documents = ConvertToDocumentWithTokens(result ?? _emptyIntHashSet,
                holders, request.SortTokenName);
            var comparer = new DocumentWithTokensComparer(request.SortTokenName,
                request.SortTokenField, request.SortTokenDirection, ranksMap);
            return GetDocumentsPage(documents, request.StartIndex, request.Count,
                holders, request.TokensToReturn, comparer, result?.Count ?? 0);
        }
        finally
        {
            _lock.ReleaseReadLock();
        }
    }

    /// <summary>
    /// Returns one page of sorted documents. A negative count gives an empty page, 0 means no
    /// limit, and the count is capped so that start + count fits in an int. Small pages, where
    /// start + count is at most 4096, use a bounded heap; larger ones use a full stable sort.
    /// </summary>
    private DocumentInfo[] GetDocumentsPage(
        IEnumerable<DocumentWithTokens> documents, int startIndex,
        int count, int[] holders, string[]? tokenNames,
        DocumentWithTokensComparer comparer, int availableCount)
    {
        startIndex = Math.Max(0, startIndex);
        if (count < 0)
        {
            count = -1;
        }
        if (count == 0)
        {
            count = int.MaxValue;
        }
        count = Math.Min(count, int.MaxValue - startIndex);
        if (count <= 0 || startIndex >= availableCount)
        {
            return [];
        }
        var definitions = ResolveReturnedTokens(tokenNames);
        // The heap keeps the limit best candidates, with the worst at its top through the reversed
        // comparer, and a new document replaces the top only when it sorts strictly before it.
        // Ties fall back to enumeration order, which matches the stable OrderBy of the large-page
        // path. For start 10 and count 20, at most 30 documents are kept and the last 20 are
        // returned.
        if ((long)startIndex + count <= 4096)
        {
            var limit = Math.Min(startIndex + count, availableCount);
            var candidateComparer = new PageCandidateComparer(comparer);
            var queue = new PriorityQueue<PageCandidate, PageCandidate>(
                limit, new ReversePageCandidateComparer(candidateComparer));
            var ordinal = 0;
            foreach (var document in documents)
            {
                var candidate = new PageCandidate(document, ordinal++);
                if (queue.Count < limit)
                {
                    queue.Enqueue(candidate, candidate);
                }
                else if (candidateComparer.Compare(candidate, queue.Peek()) < 0)
                {
                    queue.DequeueEnqueue(candidate, candidate);
                }
            }
            var candidates = new PageCandidate[queue.Count];
            // Dequeuing yields the worst candidate first, so the array is filled from the end and
            // comes out in ascending order.
            for (var i = candidates.Length - 1; i >= 0; i--)
            {
                candidates[i] = queue.Dequeue();
            }
            return [.. candidates.Skip(startIndex)
                .Select(x => MaterializeDocument(x.Document.Document, holders, definitions))];
        }
        return [.. documents.OrderBy(x => x, comparer)
            .Skip(startIndex).Take(count)
            .Select(document => MaterializeDocument(
                document.Document, holders, definitions))];
    }

    /// <summary>
    /// Normalizes scalar values in the query, treats a null query as match-all, and removes the
    /// placeholder from the result.
    /// </summary>
    private HashSet<int> SearchDocuments(Query? query, int[] holders)
    {
        query = query == null ? null : ScalarStorage.Normalize(query);
        if (query == null)
        {
            var allDocuments = GetQueryResult(Query.AllwaysQuery, holders);
            allDocuments.Remove(WellKnownDocumentId);
            return allDocuments;
        }
        var documents = GetQueryResult(query, holders);
        documents.Remove(WellKnownDocumentId);
        return documents;
    }

    /// <summary>
    /// Lazily pairs each document with its sorting token. The enumeration runs while
    /// GetDocumentsPage builds the page, still inside the caller's read lock.
    /// </summary>
    private IEnumerable<DocumentWithTokens> ConvertToDocumentWithTokens(
        HashSet<int> docIds, int[] holders, string? sortingTokenName)
    {
        var sortingDefinition = sortingTokenName == null ?
            null : TokenNameToTokenDefinitionMap.GetValueOrDefault(sortingTokenName);
        Dictionary<int, int>? positions = null;
        // With more than 8 profile holders, a position map replaces repeated linear IndexOf calls.
        // TryAdd keeps the first position of a holder that appears twice.
        if (sortingDefinition != null && holders.Length > 8)
        {
            positions = new Dictionary<int, int>(holders.Length);
            for (var index = 0; index < holders.Length; index++)
            {
                positions.TryAdd(holders[index], index);
            }
        }
        foreach (var docId in docIds)
        {
            var document = DocumentIdToDocumentMap[docId];
            TokenEntity? sortingToken = null;
            // A public-only document takes its token from the first live slot of the sorting
            // definition.
            if (_publicOnly && sortingDefinition != null)
            {
                for (var slot = 0; slot < document.PublicTokenSlotsUsed; slot++)
                {
                    var tokenId = document.PublicTokenIds[slot];
                    if (tokenId > 0)
                    {
                        var token = TokenIdToTokenMap[tokenId];
                        if (token.Definition == sortingDefinition)
                        {
                            sortingToken = token;
                            break;
                        }
                    }
                }
            }
            else if (sortingDefinition != null)
            {
                // In the holder layout, the token comes from the document holder listed earliest
                // in the profile, so profile order decides between holders that give different
                // tokens. Holders outside the profile are ignored.
                var position = int.MaxValue;
                foreach (var holderId in document.HolderTokenMap)
                {
                    var index = positions == null ?
                        Array.IndexOf(holders, holderId) :
                        positions.GetValueOrDefault(holderId, -1);
                    if (index < 0 || index >= position)
                    {
                        continue;
                    }
                    foreach (var tokenId in document.HolderTokenMap.GetValueOrDefault(holderId))
                    {
                        var token = TokenIdToTokenMap[tokenId];
                        if (token.Definition == sortingDefinition)
                        {
                            sortingToken = token;
                            position = index;
                            break;
                        }
                    }
                }
            }
            yield return new DocumentWithTokens
            {
                Document = document,
                SortingToken = sortingToken
            };
        }
    }

    /// <summary>
    /// Turns requested token names into definition ids. Null or empty input returns null, meaning
    /// no tokens are wanted; unknown names are ignored, so the returned set may be empty.
    /// </summary>
    private HashSet<int>? ResolveReturnedTokens(string[]? names)
    {
        if (names == null || names.Length == 0)
        {
            return null;
        }
        var ids = new HashSet<int>();
        foreach (var name in names)
        {
            if (TokenNameToTokenDefinitionMap.TryGetValue(name, out var definition))
            {
                ids.Add(definition.Id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Builds the API view of a document with only those tokens of the wanted definitions that the
    /// profile holders can see, each listed once and ordered by token name.
    /// </summary>
    private DocumentInfo MaterializeDocument(DocumentEntity document, int[] holders, HashSet<int>? definitions)
    {
        if (_publicOnly)
        {
            return MaterializePublicDocument(document, definitions);
        }
        HashSet<int>? tokens = null;
        if (definitions != null && definitions.Count > 0)
        {
            foreach (var holderId in holders)
            {
                var holderTokens = document.HolderTokenMap.GetValueOrDefault(holderId);
                if (holderTokens == null)
                {
                    continue;
                }
                foreach (var tokenId in holderTokens)
                {
                    if (definitions.Contains(TokenIdToTokenMap[tokenId].Definition.Id))
                    {
                        (tokens ??= new HashSet<int>()).Add(tokenId);
                    }
                }
            }
        }
        return new DocumentInfo
        {
            Id = document.DocumentId,
            SourceOrder = document.Id,
            LastUpdateTime = document.CreationDate,
            Tokens = ConvertTokensToApi(tokens)
        };
    }

    /// <summary>
    /// Null means no tokens were selected; selected tokens are ordered by definition name.
    /// </summary>
    private TokenInfo[] ConvertTokensToApi(HashSet<int>? tokens)
    {
        if (tokens == null)
        {
            return [];
        }
        return [.. tokens.Select(x => TokenIdToTokenMap[x])
            .OrderBy(x => x.Definition.TokenName)
            .Select(x => ConvertTokenToApi(x, 0))];
    }

    /// <summary>
    /// Copies the token fields. statistics is passed in because it depends on the request, and
    /// terms are left to the callers that have them.
    /// </summary>
    private static TokenInfo ConvertTokenToApi(TokenEntity token, int statistics)
    {
        return new TokenInfo
        {
            Id = token.Id,
            ValueId = token.ValueId,
            TokenName = token.Definition.TokenName,
            StringValue = token.StringValue,
            NumberValue = token.NumberValue,
            DateTimeValue = token.DateTimeValue,
            DecimalValue = token.DecimalValue,
            GuidValue = token.GuidValue,
            Statistics = statistics
        };
    }

    /// <summary>
    /// Public-only form of the put loop. A replaced document keeps its entity, so its internal id
    /// and creation time survive the replacement.
    /// </summary>
    private int PutPublicDocuments(IReadOnlyCollection<Api.Document> documents)
    {
        var updateCount = 0;
        foreach (var apiDocument in documents)
        {
            DocumentUidToDocumentMap.TryGetValue(apiDocument.Id, out var document);
            if (document != null && SamePublicDocument(apiDocument, document))
            {
                // Same document; counted as an update only when tokens carry explicit holders.
                if (apiDocument.Tokens.Any(token => token.Holders.Length != 0))
                {
                    updateCount++;
                }
                continue;
            }
            if (document != null)
            {
                RemovePublicDocument(document);
            }
            AddPublicDocument(apiDocument, document);
            updateCount++;
        }
        return updateCount;
    }

    /// <summary>
    /// Compares an incoming document with the stored slots. It requires exactly one holder, the
    /// same set of tokens, at most one holder per token and the same explicit flag for each token,
    /// where a token is explicit when it was given with holders.
    /// </summary>
    private bool SamePublicDocument(Api.Document incoming, DocumentEntity document)
    {
        if (incoming.Holders.Length != 1)
        {
            return false;
        }
        _comparisonTokens.Clear();
        _comparisonExplicitTokens?.Clear();
        for (var slot = 0; slot < document.PublicTokenSlotsUsed; slot++)
        {
            if (document.PublicTokenIds[slot] > 0)
            {
                _comparisonTokens.Add(document.PublicTokenIds[slot]);
                if (IsExplicit(document, slot))
                {
                    (_comparisonExplicitTokens ??= []).Add(document.PublicTokenIds[slot]);
                }
            }
        }
        // Equal counts plus one successful Remove per incoming token prove the two sets are equal,
        // because a repeated incoming token fails its second Remove.
        if (_comparisonTokens.Count != incoming.Tokens.Length)
        {
            return false;
        }
        foreach (var token in incoming.Tokens)
        {
            if (TokenNameToTokenDefinitionMap.TryGetValue(token.TokenName, out var definition) &&
                definition.ValueIdTokenIdMap.TryGetValue(token.ValueId, out var tokenId) &&
                _comparisonTokens.Remove(tokenId) && token.Holders.Length <= 1 &&
                (token.Holders.Length != 0) == (_comparisonExplicitTokens?.Contains(tokenId) ?? false))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stores a document in slot form: live slots hold token ids in input order, the explicit bits
    /// mark tokens given with holders, and the free list starts empty.
    /// </summary>
    private void AddPublicDocument(Api.Document incoming, DocumentEntity? document)
    {
        // A new entity takes SourceOrder as its internal id when the input provides one.
        document ??= new DocumentEntity
        {
            Id = incoming.SourceOrder ?? _documentsIdCounter++,
            DocumentId = incoming.Id,
            CreationDate = incoming.SourceCreationTime ?? DateTime.Now
        };
        // Keeps the counter ahead of any id set through SourceOrder. With the counter at 5 and
        // SourceOrder 40 it becomes 41, so later documents without SourceOrder do not reuse 40.
        _documentsIdCounter = Math.Max(_documentsIdCounter, document.Id + 1);
        DocumentIdToDocumentMap[document.Id] = document;
        DocumentUidToDocumentMap[incoming.Id] = document;
        _publicDocumentIds!.Add(document.Id);
        var tokenIds = new int[incoming.Tokens.Length];
        var count = 0;
        _comparisonTokens.Clear();
        foreach (var apiToken in incoming.Tokens)
        {
            var token = GetOrAddToken(apiToken);
            // Only the first occurrence of a token takes a slot and a posting. The IndexOf below
            // finds that slot among the first count entries.
            if (!_comparisonTokens.Add(token.Id))
            {
                // A duplicate token without holders makes the token not explicit.
                if (apiToken.Holders.Length == 0)
                {
                    SetExplicit(document, Array.IndexOf(tokenIds, token.Id, 0, count), false);
                }
                continue;
            }
            // Runs before the slot is filled. SetExplicit grows the bit array only when the flag
            // is true.
            SetExplicit(document, count, apiToken.Holders.Length != 0);
            tokenIds[count++] = token.Id;
            AttachPublicToken(document.Id, token);
        }
        // Shrinks the array when repeated tokens left slots unused, so every slot below
        // PublicTokenSlotsUsed is live.
        if (count != tokenIds.Length)
        {
            Array.Resize(ref tokenIds, count);
        }
        document.PublicTokenIds = tokenIds;
        document.PublicTokenSlotsUsed = count;
        document.PublicTokenFreeHead = -1;
    }

    /// <summary>
    /// Adds a document to a token's public postings, which grow from null to a one-element array
    /// and then to a set on the second document. The first document also enters the token in its
    /// definition's PublicTokenIds and raises UsageCount. Each new pair raises Statistic, and
    /// adding a document already present changes nothing.
    /// </summary>
    private static void AttachPublicToken(int documentId, TokenEntity token)
    {
        switch (token.PublicDocuments)
        {
            case HashSet<int> documents:
                if (!documents.Add(documentId))
                {
                    return;
                }
                break;
            case int[] { } documents:
                if (documents[0] == documentId)
                {
                    return;
                }
                token.PublicDocuments = new HashSet<int> { documents[0], documentId };
                break;
            default:
                token.PublicDocuments = new[] { documentId };
                token.Definition.PublicTokenIds.Add(token.Id);
                token.Definition.UsageCount++;
                break;
        }
        token.Definition.Statistic++;
    }

    /// <summary>
    /// Reverses AttachPublicToken. Removing an absent document changes nothing. Removing the last
    /// document resets the postings to null and takes the token out of the definition's public
    /// list; an emptied set goes straight back to null, not to a one-element array.
    /// </summary>
    private static void DetachPublicToken(int documentId, TokenEntity token)
    {
        switch (token.PublicDocuments)
        {
            case HashSet<int> documents when documents.Remove(documentId):
                if (documents.Count == 0)
                {
                    token.PublicDocuments = null;
                }
                break;
            case int[] { } documents when documents[0] == documentId:
                token.PublicDocuments = null;
                break;
            default:
                return;
        }
        token.Definition.Statistic--;
        if (token.PublicDocuments == null)
        {
            token.Definition.PublicTokenIds.Remove(token.Id);
            token.Definition.UsageCount--;
        }
    }

    /// <summary>
    /// Detaches every live slot and removes the document from all maps, then resets the slots and
    /// explicit bits so that AddPublicDocument can refill the entity.
    /// </summary>
    private void RemovePublicDocument(DocumentEntity document)
    {
        for (var slot = 0; slot < document.PublicTokenSlotsUsed; slot++)
        {
            if (document.PublicTokenIds[slot] > 0)
            {
                DetachPublicToken(document.Id, TokenIdToTokenMap[document.PublicTokenIds[slot]]);
            }
        }
        _publicDocumentIds!.Remove(document.Id);
        DocumentUidToDocumentMap.Remove(document.DocumentId);
        DocumentIdToDocumentMap.Remove(document.Id);
        document.PublicTokenIds = [];
        document.PublicExplicitTokens = null;
        document.PublicTokenSlotsUsed = 0;
        document.PublicTokenFreeHead = -1;
    }

    /// <summary>
    /// Public-only patch that changes tokens only; any holders in the patch are not applied here.
    /// Freed slots are kept on a free list threaded through PublicTokenIds and are reused before
    /// the array grows.
    /// </summary>
    private void PatchPublicDocument(DocumentPatch patch, DocumentEntity document)
    {
        // A patch without tokens leaves the document unchanged.
        if (patch.Tokens == null || patch.Tokens.Length == 0)
        {
            return;
        }
        var patchedDefinitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tokenPatch in patch.Tokens)
        {
            if (!TokenNameToTokenDefinitionMap.TryGetValue(tokenPatch.Name, out var definition))
            {
                continue;
            }
            if (patchedDefinitions.Add(tokenPatch.Name))
            {
                // First patch of this definition replaces all existing tokens of that name.
                for (var slot = 0; slot < document.PublicTokenSlotsUsed; slot++)
                {
                    var id = document.PublicTokenIds[slot];
                    if (id > 0 && TokenIdToTokenMap[id].Definition == definition)
                    {
                        DetachPublicToken(document.Id, TokenIdToTokenMap[id]);
                        // Pushes the slot onto the free list by storing -(previous head + 2). With
                        // an empty list (head -1) the slot holds -1, and after slot 3 is freed,
                        // the next freed slot holds -5. The negative values keep free slots out of
                        // every > 0 live check.
                        document.PublicTokenIds[slot] = -(document.PublicTokenFreeHead + 2);
                        SetExplicit(document, slot, false);
                        document.PublicTokenFreeHead = slot;
                    }
                }
            }
            var incoming = new Api.Token
            {
                TokenName = tokenPatch.Name,
                ValueId = tokenPatch.ValueId,
                StringValue = tokenPatch.String,
                NumberValue = tokenPatch.Number,
                DecimalValue = tokenPatch.Decimal,
                DateTimeValue = tokenPatch.DateTime,
                GuidValue = tokenPatch.Guid,
                TextValue = tokenPatch.Text,
                Terms = tokenPatch.Terms
            };
            var token = GetOrAddToken(incoming);
            // A token already in a live slot is not attached again. If the repeat comes without
            // holders, its explicit flag is cleared, as in AddPublicDocument.
            var slotIndex = Array.IndexOf(document.PublicTokenIds, token.Id, 0,
                document.PublicTokenSlotsUsed);
            if (slotIndex >= 0)
            {
                if (tokenPatch.Holders.Length == 0)
                {
                    SetExplicit(document, slotIndex, false);
                }
                continue;
            }
            // Pops the head of the free list: a stored -5 gives -(-5) - 2 = 3 as the next free
            // slot, and a stored -1 gives -1, which marks the list empty.
            if (document.PublicTokenFreeHead >= 0)
            {
                var slot = document.PublicTokenFreeHead;
                document.PublicTokenFreeHead = -document.PublicTokenIds[slot] - 2;
                document.PublicTokenIds[slot] = token.Id;
                SetExplicit(document, slot, tokenPatch.Holders.Length != 0);
            }
            else
            {
                // With no free slot, the token is appended and the array doubles in size, to at
                // least 4 entries. Entries past PublicTokenSlotsUsed are never read as tokens.
                if (document.PublicTokenSlotsUsed == document.PublicTokenIds.Length)
                {
                    Array.Resize(ref document.PublicTokenIds,
                        Math.Max(4, document.PublicTokenSlotsUsed * 2));
                }
                SetExplicit(document, document.PublicTokenSlotsUsed, tokenPatch.Holders.Length != 0);
                document.PublicTokenIds[document.PublicTokenSlotsUsed++] = token.Id;
            }
            AttachPublicToken(document.Id, token);
        }
    }

    /// <summary>
    /// Reads bit slot % 64 of word slot / 64; a missing or short bit array means not explicit. For
    /// example, slot 70 is bit 6 of word 1.
    /// </summary>
    private static bool IsExplicit(DocumentEntity document, int slot)
    {
        var bits = document.PublicExplicitTokens;
        return bits != null && slot / 64 < bits.Length &&
            ((bits[slot / 64] >> (slot % 64)) & 0x1ul) != 0;
    }

    /// <summary>
    /// The bit array grows only to set a bit. Clearing a bit beyond the array needs no work,
    /// because missing bits read as false.
    /// </summary>
    private static void SetExplicit(DocumentEntity document, int slot, bool value)
    {
        var index = slot / 64;
        if (value && (document.PublicExplicitTokens == null ||
            index >= document.PublicExplicitTokens.Length))
        {
            Array.Resize(ref document.PublicExplicitTokens, index + 1);
        }
        var bits = document.PublicExplicitTokens;
        if (bits != null && index < bits.Length)
        {
            var mask = 0x1ul << (slot % 64);
            bits[index] = value ? bits[index] | mask : bits[index] & ~mask;
        }
    }

    /// <summary>
    /// Unions the public postings of the given tokens into a new set. Unknown token ids and tokens
    /// without documents are skipped, and a null sequence gives an empty set.
    /// </summary>
    private HashSet<int> FindPublicDocuments(IEnumerable<int> tokens)
    {
        HashSet<int>? result = null;
        foreach (var tokenId in tokens ?? [])
        {
            if (TokenIdToTokenMap.TryGetValue(tokenId, out var token))
            {
                var documents = token.PublicDocuments;
                if (documents != null && documents.Count > 0)
                {
                    if (result == null)
                    {
                        result = new HashSet<int>(documents);
                    }
                    else
                    {
                        result.UnionWith(documents);
                    }
                }
            }
        }
        return result ?? [];
    }

    /// <summary>
    /// Public-only counterpart of MaterializeDocument: it returns every live slot token of a wanted
    /// definition, ordered by token name.
    /// </summary>
    private DocumentInfo MaterializePublicDocument(DocumentEntity document, HashSet<int>? definitions)
    {
        List<TokenEntity>? tokens = null;
        if (definitions != null && definitions.Count > 0)
        {
            for (var slot = 0; slot < document.PublicTokenSlotsUsed; slot++)
            {
                var tokenId = document.PublicTokenIds[slot];
                if (tokenId > 0)
                {
                    var token = TokenIdToTokenMap[tokenId];
                    if (definitions.Contains(token.Definition.Id))
                    {
                        (tokens ??= []).Add(token);
                    }
                }
            }
        }
        return new DocumentInfo
        {
            Id = document.DocumentId,
            LastUpdateTime = document.CreationDate,
            SourceOrder = document.Id,
            Tokens = tokens == null ? [] : [.. tokens.OrderBy(t => t.Definition.TokenName)
                .Select(t => ConvertTokenToApi(t, 0))]
        };
    }

    /// <summary>
    /// Adds to target the tokens a document carries for the profile: all live slots in public-only
    /// mode, otherwise the tokens under each profile holder.
    /// </summary>
    private void CollectDocumentTokens(DocumentEntity document, int[] holders, HashSet<int> target)
    {
        if (_publicOnly)
        {
            for (var slot = 0; slot < document.PublicTokenSlotsUsed; slot++)
            {
                if (document.PublicTokenIds[slot] > 0)
                {
                    target.Add(document.PublicTokenIds[slot]);
                }
            }
            return;
        }
        foreach (var holderId in holders)
        {
            var tokens = document.HolderTokenMap.GetValueOrDefault(holderId);
            if (tokens != null)
            {
                target.UnionWith(tokens);
            }
        }
    }

    /// <summary>
    /// Counts the documents that carry the token, not counting the placeholder, limited to filter
    /// when one is given; the holder layout delegates to CalcStatistics. For example, a token on
    /// documents {0, 4, 8} counts 2, or 1 with the filter {4, 5}.
    /// </summary>
    private int TokenStatistics(int id, int[] holders, HashSet<int>? filter)
    {
        if (!_publicOnly)
        {
            return CalcStatistics(id, holders, filter);
        }
        var documents = TokenIdToTokenMap[id].PublicDocuments;
        if (documents == null)
        {
            return 0;
        }
        if (filter == null)
        {
            return documents.Count - (documents.Contains(WellKnownDocumentId) ? 1 : 0);
        }
        if (documents is int[] single)
        {
            return single[0] != WellKnownDocumentId && filter.Contains(single[0]) ? 1 : 0;
        }
        var count = 0;
        foreach (var documentId in (HashSet<int>)documents)
        {
            if (documentId != WellKnownDocumentId && filter.Contains(documentId))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Dispatches on the runtime query type; any other type throws NotSupportedException.
    /// </summary>
    private HashSet<int> GetQueryResult(Query query, int[] holders)
    {
        return query switch
        {
            OrQuery orQuery => GetQueryResult(orQuery, holders),
            AndQuery andQuery => GetQueryResult(andQuery, holders),
            NotQuery notQuery => GetQueryResult(notQuery, holders),
            HasTokenQuery hasTokenQuery => GetQueryResult(hasTokenQuery, holders),
            ContainsTextQuery containsTextQuery => GetQueryResult(containsTextQuery, holders),
            StringEqualsQuery stringEqualsQuery => GetQueryResult(stringEqualsQuery, holders),
            NumberEqualsQuery numberEqualsQuery => GetQueryResult(numberEqualsQuery, holders),
            GuidEqualsQuery guidEqualsQuery => GetQueryResult(guidEqualsQuery, holders),
            DecimalEqualsQuery decimalEqualsQuery => GetQueryResult(decimalEqualsQuery, holders),
            DateTimeEqualsQuery dateTimeEqualsQuery => GetQueryResult(dateTimeEqualsQuery, holders),
            IsNullQuery isNullQuery => GetQueryResult(isNullQuery, holders),
            NumberRangeQuery numberRangeQuery => GetQueryResult(numberRangeQuery, holders),
            DecimalRangeQuery decimalRangeQuery => GetQueryResult(decimalRangeQuery, holders),
            DateTimeRangeQuery dateTimeRangeQuery => GetQueryResult(dateTimeRangeQuery, holders),
            AllwaysQuery allwaysQuery => GetQueryResult(allwaysQuery, holders),
            HasTokensQuery hasTokensQuery => GetQueryResult(hasTokensQuery, holders),
            _ => throw new NotSupportedException()
        };
    }

    /// <summary>
    /// Pushes negation down using De Morgan's laws and removes double negation, so only leaf
    /// queries are complemented. A leaf is complemented against every document the holders can see,
    /// including the placeholder, which SearchDocuments removes afterwards.
    /// </summary>
    private HashSet<int> GetQueryResult(NotQuery notQuery, int[] holders)
    {
        var query = notQuery.Query;
        if (query is AndQuery andQuery)
        {
            return GetQueryResult(new OrQuery(andQuery.Queries.Select(x => !x)), holders);
        }
        if (query is OrQuery orQuery)
        {
            return GetQueryResult(new AndQuery(orQuery.Queries.Select(x => !x)), holders);
        }
        if (query is NotQuery notNotQuery)
        {
            return GetQueryResult(notNotQuery.Query, holders);
        }
        var docs = GetQueryResult(query, holders);
        // Match-all returns a new set, so ExceptWith does not alter any shared posting.
        var allDocs = GetQueryResult(new AllwaysQuery(), holders);
        allDocs.ExceptWith(docs);
        return allDocs;
    }

    /// <summary>
    /// The first non-empty child result becomes the accumulator, and later results are unioned into
    /// it. When nothing matches, the shared empty set is returned.
    /// </summary>
    private HashSet<int> GetQueryResult(OrQuery orQuery, int[] holders)
    {
        HashSet<int>? result = null;
        foreach (var query in orQuery.Queries)
        {
            var docIds = GetQueryResult(query, holders);
            if (docIds.Count != 0)
            {
                if (result == null)
                {
                    result = docIds;
                }
                else
                {
                    result.UnionWith(docIds);
                }
            }
        }
        return result ?? _emptyIntHashSet;
    }

    /// <summary>
    /// Children are evaluated in order, and evaluation stops at the first empty child or empty
    /// intersection. With no children the result is empty, not match-all.
    /// </summary>
    private HashSet<int> GetQueryResult(AndQuery andQuery, int[] holders)
    {
        HashSet<int>? result = null;
        foreach (var query in andQuery.Queries)
        {
            var docIds = GetQueryResult(query, holders);
            if (docIds.Count == 0)
            {
                return _emptyIntHashSet;
            }
            if (result == null)
            {
                result = docIds;
            }
            else
            {
                result.IntersectWith(docIds);
                if (result.Count == 0)
                {
                    return _emptyIntHashSet;
                }
            }
        }
        return result ?? _emptyIntHashSet;
    }

    /// <summary>
    /// TokenId is either a value id, resolved through the named definition, or a token id used as
    /// is. A value id that cannot be resolved gives no documents.
    /// </summary>
    private HashSet<int> GetQueryResult(HasTokenQuery query, int[] holders)
    {
        int? tokenId = null;
        if (!SearchEngine.IsValueId(query.TokenId))
        {
            tokenId = (int)query.TokenId;
        }
        else if (TokenNameToTokenDefinitionMap.TryGetValue(query.TokenName, out var definition) &&
            definition.ValueIdTokenIdMap.TryGetValue(query.TokenId, out var id))
        {
            tokenId = id;
        }
        if (tokenId == null)
        {
            return _emptyIntHashSet;
        }
        return FindDocuments(new[] { tokenId.Value }, holders, null);
    }

    /// <summary>
    /// Documents carrying any token of the definition that the holders can see.
    /// </summary>
    private HashSet<int> GetQueryResult(HasTokensQuery query, int[] holders)
    {
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = GetHolderTokens(definition, holders);
        return FindDocuments(tokens, holders, definition);
    }

    /// <summary>
    /// Always returns a new set, because callers remove from it or take its complement.
    /// </summary>
    private HashSet<int> GetQueryResult(AllwaysQuery query, int[] holders)
    {
        if (_publicOnly)
        {
            return new HashSet<int>(_publicDocumentIds!);
        }
        HashSet<int>? set = null;
        foreach (var holderId in holders)
        {
            var docs = HolderToDocumentsIdsMap.GetValueOrDefault(holderId);
            if (docs != null && docs.Count > 0)
            {
                if (set == null)
                {
                    set = new HashSet<int>(docs);
                }
                else
                {
                    set.UnionWith(docs);
                }
            }
        }
        return set ?? [];
    }

    /// <summary>
    /// Matches tokens whose terms start with the whole pattern and, when the pattern splits into
    /// several terms, tokens that have a term starting with each of them. For example, if one
    /// term's estimate is 40 tokens and another's is 5, the intersection starts from the 5 tokens
    /// of the second term.
    /// </summary>
    private HashSet<int> GetQueryResult(ContainsTextQuery query, int[] holders)
    {
        if (string.IsNullOrEmpty(query.Pattern))
        {
            return _emptyIntHashSet;
        }
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var patternTerms = query.Pattern.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries)
            .Select(TermTokensBinaryIndex.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var tokens = definition.TermTokenIndex.FindTokensStartsWith(query.Pattern) ?? [];
        // A pattern made only of separators, or a single term equal to the normalized pattern,
        // needs no term intersection.
        if (patternTerms.Length == 0)
        {
            return FindDocuments(tokens, holders, definition);
        }
        if (patternTerms.Length == 1 &&
            string.Equals(TermTokensBinaryIndex.Normalize(query.Pattern), patternTerms[0],
                StringComparison.OrdinalIgnoreCase))
        {
            return FindDocuments(tokens, holders, definition);
        }
        // Intersect term postings starting from the most selective term.
        var ordered = patternTerms.Select(term =>
            (Term: term, Count: definition.TermTokenIndex.EstimateTokensStartsWith(term)))
            .OrderBy(term => term.Count).ToArray();
        // A term with no candidates would empty the intersection, so only whole-pattern matches
        // are kept.
        if (ordered[0].Count == 0)
        {
            return FindDocuments(tokens, holders, definition);
        }
        var coverage = definition.TermTokenIndex.FindTokensStartsWith(ordered[0].Term);
        if (coverage != null)
        {
            foreach (var term in ordered.Skip(1))
            {
                definition.TermTokenIndex.IntersectWithTokensStartsWith(coverage, term.Term);
                if (coverage.Count == 0)
                {
                    break;
                }
            }
            tokens.UnionWith(coverage);
        }
        return FindDocuments(tokens, holders, definition);
    }

    /// <summary>
    /// The value queries all follow one path: resolve the definition by name, collect the tokens
    /// with that value from its index, and pass them with the holders to FindDocuments. An unknown
    /// name gives no documents.
    /// </summary>
    private HashSet<int> GetQueryResult(StringEqualsQuery query, int[] holders)
    {
        var value = query.Value;
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.StringValueTokensIndex.FindTokens(value);
        return FindDocuments(tokens, holders, definition);
    }

    private HashSet<int> GetQueryResult(NumberEqualsQuery query, int[] holders)
    {
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.NumberValueTokensIndex.FindTokens(query.Value);
        return FindDocuments(tokens, holders, definition);
    }

    private HashSet<int> GetQueryResult(DateTimeEqualsQuery query, int[] holders)
    {
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.DateTimeValueTokensIndex.FindTokens(query.Value);
        return FindDocuments(tokens, holders, definition);
    }

    private HashSet<int> GetQueryResult(GuidEqualsQuery query, int[] holders)
    {
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.GuidValueTokensIndex.FindTokens(query.Value);
        return FindDocuments(tokens, holders, definition);
    }

    private HashSet<int> GetQueryResult(DecimalEqualsQuery query, int[] holders)
    {
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.DecimalValueTokensIndex.FindTokens(query.Value);
        return FindDocuments(tokens, holders, definition);
    }

    private HashSet<int> GetQueryResult(DecimalRangeQuery query, int[] holders)
    {
        // Rejects an inverted range, and an equal-bounds range unless both limits are included.
        if (query.From > query.To || (query.From == query.To && query.RangeLimitsInclusion != RangeLimitsInclusion.Included))
        {
            return [];
        }
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.DecimalValueTokensIndex.EnumerateTokensBetween(query.From, query.To);
        // Included adds both bounds, and a half-open mode one, to the
        // interior tokens from EnumerateTokensBetween.
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included ||
            query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            tokens = tokens.Concat(definition.DecimalValueTokensIndex.FindTokens(query.From));
        }
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included ||
            query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            tokens = tokens.Concat(definition.DecimalValueTokensIndex.FindTokens(query.To));
        }
        // For example, From 10 and To 20 with LeftIncludedRightExcluded give the tokens between
        // the bounds plus those equal to 10.
        return FindDocuments(tokens, holders, definition);
    }

    /// <summary>
    /// Uses the same bound handling as the decimal range. An inverted range, or equal bounds that
    /// are not both included, yields an empty set; Included with equal bounds adds the tokens of
    /// that one value as both bounds.
    /// </summary>
    private HashSet<int> GetQueryResult(NumberRangeQuery query, int[] holders)
    {
        if (query.From > query.To || (query.From == query.To && query.RangeLimitsInclusion != RangeLimitsInclusion.Included))
        {
            return [];
        }
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.NumberValueTokensIndex.EnumerateTokensBetween(query.From, query.To);
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included ||
            query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            tokens = tokens.Concat(definition.NumberValueTokensIndex.FindTokens(query.From));
        }
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included ||
            query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            tokens = tokens.Concat(definition.NumberValueTokensIndex.FindTokens(query.To));
        }
        return FindDocuments(tokens, holders, definition);
    }

    /// <summary>
    /// Uses the same bound handling as the other ranges, applied to the values SearchDocuments
    /// normalized through ScalarStorage.
    /// </summary>
    private HashSet<int> GetQueryResult(DateTimeRangeQuery query, int[] holders)
    {
        if (query.From > query.To || (query.From == query.To && query.RangeLimitsInclusion != RangeLimitsInclusion.Included))
        {
            return [];
        }
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        var tokens = definition.DateTimeValueTokensIndex.EnumerateTokensBetween(query.From, query.To);
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included ||
            query.RangeLimitsInclusion == RangeLimitsInclusion.LeftIncludedRightExcluded)
        {
            tokens = tokens.Concat(definition.DateTimeValueTokensIndex.FindTokens(query.From));
        }
        if (query.RangeLimitsInclusion == RangeLimitsInclusion.Included ||
            query.RangeLimitsInclusion == RangeLimitsInclusion.LeftExcludedRightIncluded)
        {
            tokens = tokens.Concat(definition.DateTimeValueTokensIndex.FindTokens(query.To));
        }
        return FindDocuments(tokens, holders, definition);
    }

    private HashSet<int> GetQueryResult(IsNullQuery query, int[] holders)
    {
        var definition = TokenNameToTokenDefinitionMap.GetValueOrDefault(query.TokenName);
        if (definition == null)
        {
            return _emptyIntHashSet;
        }
        // NullValueTokens holds the definition's tokens created without any value.
        return FindDocuments(definition.NullValueTokens, holders, definition);
    }

    // Linear over the small per-holder array.
    private static bool ContainsToken(HashSet<int>?[] holderTokens, int tokenId)
    {
        foreach (var tokens in holderTokens)
        {
            if (tokens != null && tokens.Contains(tokenId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tokens of a definition that the holders can see. Public-only mode returns the definition's
    /// own PublicTokenIds set rather than a copy; the holder layout builds a new union.
    /// </summary>
    private HashSet<int> GetHolderTokens(TokenDefinitionEntity definition, int[] holders)
    {
        if (_publicOnly)
        {
            return definition.PublicTokenIds;
        }
        var holderTokenMap = definition.HolderTokenMap;
        HashSet<int>? result = null;
        foreach (var holderId in holders)
        {
            var tokens = holderTokenMap.GetValueOrDefault(holderId);
            if (tokens != null)
            {
                if (result == null)
                {
                    result = new HashSet<int>(tokens);
                }
                else
                {
                    result.UnionWith(tokens);
                }
            }
        }
        return result ?? [];
    }

    /// <summary>
    /// Lists tokens of the requested definitions that the holders can see, sorted as each request
    /// asks and cut to each request's Count. With DocumentsFilter, only tokens carried by matching
    /// documents are listed, and their Statistics become the number of those documents that carry
    /// them.
    /// </summary>
    public async Task<List<TokenInfo>> SearchTokensByNames(TokensByNamesRequest request)
    {
        await _lock.EnterReadLock();
        try
        {
            if (request.TokensRequests == null || request.TokensRequests.Length == 0)
            {
                return [];
            }
            HashSet<int>? filteredDocuments = null;
            HashSet<int>? scopeTokens = null;
            var holders = ConvertProfile(request.Holders);
            // A filter that matches nothing leaves scopeTokens empty, so the intersection below
            // empties the result.
            if (!string.IsNullOrEmpty(request.DocumentsFilter))
            {
                scopeTokens = [];
                filteredDocuments = [];
                foreach (var docId in SearchDocuments(Query.Parse(request.DocumentsFilter), holders))
                {
                    filteredDocuments.Add(docId);
                    var document = DocumentIdToDocumentMap[docId];
                    CollectDocumentTokens(document, holders, scopeTokens);
                }
            }
            var descendingTokenIds = new HashSet<int>();
            // Unknown names are dropped and a definition requested twice is processed once; the
            // first request with its name sets the sort and the count.
            foreach (var definition in new HashSet<TokenDefinitionEntity>(request.TokensRequests
                         .Select(x => TokenNameToTokenDefinitionMap.GetValueOrDefault(x.TokenName))
                         .Where(x => x != null)))
            {
                if (_publicOnly)
                {
                    descendingTokenIds.UnionWith(definition.PublicTokenIds);
                }
                else
                {
                    var holderTokenMap = definition.HolderTokenMap;
                    foreach (var holderId in holders)
                    {
                        descendingTokenIds.UnionWith(holderTokenMap.GetValueOrDefault(holderId) ?? _emptyIntHashSet);
                    }
                }
            }
            if (scopeTokens != null)
            {
                descendingTokenIds.IntersectWith(scopeTokens);
            }
            var tokensByDefinition = new Dictionary<TokenDefinitionEntity, List<TokenEntity>>();
            foreach (var tokenId in descendingTokenIds)
            {
                var token = TokenIdToTokenMap[tokenId];
                tokensByDefinition.GetOrAdd(token.Definition, _ => new List<TokenEntity>()).Add(token);
            }
            var statisticsMap = new Dictionary<int, int>();
            foreach (var pair in tokensByDefinition)
            {
                var requestedToken = request.TokensRequests.First(x =>
                    pair.Key.TokenName.Equals(x.TokenName, StringComparison.OrdinalIgnoreCase));
                // Statistics are computed up front only when the sort needs them or a filter
                // changes their meaning. Otherwise only the returned tokens get an unfiltered
                // count below.
                if (requestedToken.SortField == TokenSortField.Statistic || filteredDocuments != null)
                {
                    foreach (var token in pair.Value)
                    {
                        statisticsMap[token.Id] = TokenStatistics(token.Id, holders, filteredDocuments);
                    }
                }
                pair.Value.Sort((x, y) =>
                {
                    if (requestedToken.SortField == TokenSortField.Statistic)
                    {
                        var xStatistics = statisticsMap[x.Id];
                        var yStatistics = statisticsMap[y.Id];
                        return requestedToken.SortDirection == SortDirection.Ascending ?
                            xStatistics.CompareTo(yStatistics) :
                            yStatistics.CompareTo(xStatistics);
                    }
                    return requestedToken.SortDirection == SortDirection.Ascending ?
                        x.CompareTo(y, requestedToken.SortField) :
                        y.CompareTo(x, requestedToken.SortField);
                });
            }
            var result = new List<TokenInfo>();
            foreach (var pair in tokensByDefinition)
            {
                var requestedToken = request.TokensRequests.First(x =>
                    pair.Key.TokenName.Equals(x.TokenName, StringComparison.OrdinalIgnoreCase));
                // Take with a Count of 0 returns nothing for that definition. Groups follow the
                // enumeration order of tokensByDefinition.
                result.AddRange(pair.Value.Take(requestedToken.Count).Select(x =>
                    ConvertTokenToApi(x, statisticsMap.TryGetValue(x.Id, out var statistics) ?
                        statistics : TokenStatistics(x.Id, holders, null))));
            }
            return result;
        }
        finally
        {
            _lock.ReleaseReadLock();
        }
    }

    /// <summary>
    /// Finds tokens of the requested definitions by pattern; candidates are tokens with a term that
    /// starts with the whole pattern or with any one of its split terms. Each definition's list
    /// puts exact whole-pattern matches first, then whole-pattern prefix matches, then sorts by the
    /// requested field.
    /// </summary>
    public async Task<IReadOnlyList<TokenInfo>> SearchTokens(SearchTokensRequest request)
    {
        await _lock.EnterReadLock();
        try
        {
            if (request.TokensRequests == null || request.TokensRequests.Length == 0)
            {
                return [];
            }
            if (string.IsNullOrEmpty(request.Pattern))
            {
                return [];
            }
            HashSet<int>? filteredDocuments = null;
            HashSet<int>? scopeTokens = null;
            var holders = ConvertProfile(request.Holders);
            if (!string.IsNullOrEmpty(request.DocumentsFilter))
            {
                scopeTokens = [];
                var docQuery = Query.Parse(request.DocumentsFilter);
                filteredDocuments = SearchDocuments(docQuery, holders);
                foreach (var docId in filteredDocuments)
                {
                    var document = DocumentIdToDocumentMap[docId];
                    CollectDocumentTokens(document, holders, scopeTokens);
                }
                // The filter matched no documents, or none with visible tokens, so no token can
                // qualify.
                if (scopeTokens.Count == 0)
                {
                    return [];
                }
            }
            var pattern = request.Pattern;
            var patternTerms = pattern.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries);
            // Tokens reachable through the term index of the requested definitions.
            var startsLikePatternTokens = new HashSet<int>();
            var patternEqualsTokens = new HashSet<int>();
            HashSet<int>? descendingTokenIds = null;
            var requestedDefinitionIds = new HashSet<int>(request.TokensRequests
                .Select(x => TokenNameToTokenDefinitionMap.GetValueOrDefault(x.TokenName))
                .Where(x => x != null).Select(x => x!.Id));
            foreach (var definition in TokenNameToTokenDefinitionMap.Values)
            {
                if (!requestedDefinitionIds.Contains(definition.Id))
                {
                    continue;
                }
                startsLikePatternTokens.UnionWith(definition.TermTokenIndex.FindTokensStartsWith(pattern) ?? []);
                patternEqualsTokens.UnionWith(definition.TermTokenIndex.FindTokens(pattern) ?? []);
                // Unlike ContainsTextQuery, split terms are combined with OR here: a token needs
                // only one term prefix to become a candidate.
                foreach (var patternTerm in patternTerms)
                {
                    var tokens = definition.TermTokenIndex.FindTokensStartsWith(patternTerm);
                    if (tokens == null)
                    {
                        continue;
                    }
                    if (descendingTokenIds == null)
                    {
                        descendingTokenIds = new HashSet<int>(tokens);
                    }
                    else
                    {
                        descendingTokenIds.UnionWith(tokens);
                    }
                    if (descendingTokenIds.Count == 0)
                    {
                        break;
                    }
                }
            }
            descendingTokenIds ??= new HashSet<int>();
            descendingTokenIds.UnionWith(startsLikePatternTokens);
            if (descendingTokenIds.Count == 0)
            {
                return [];
            }
            // Drops tokens that no profile holder can see: in public-only mode, tokens with no
            // documents; otherwise, tokens with no posting under any profile holder.
            descendingTokenIds.RemoveWhere(x =>
            {
                var editMatchingToken = TokenIdToTokenMap[x];
                if (_publicOnly)
                {
                    return editMatchingToken.PublicDocuments == null;
                }
                foreach (var holderId in editMatchingToken.HolderDocumentMap)
                {
                    if (holders.Contains(holderId))
                    {
                        return false;
                    }
                }
                return true;
            });
            // When a filter was given, scopeTokens is non-empty here, because an empty scope
            // already returned above.
            if (filteredDocuments != null && filteredDocuments.Count > 0)
            {
                descendingTokenIds.IntersectWith(scopeTokens!);
            }
            var tokensByDefinition = new Dictionary<string, List<TokenEntity>>();
            foreach (var tokenId in descendingTokenIds)
            {
                var token = TokenIdToTokenMap[tokenId];
                tokensByDefinition.GetOrAdd(token.Definition.TokenName, _ => new List<TokenEntity>()).Add(token);
            }
            var statisticsMap = new Dictionary<int, int>();
            foreach (var pair in tokensByDefinition)
            {
                var requestedToken = request.TokensRequests.First(x =>
                    string.Equals(x.TokenName, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (requestedToken.SortField == TokenSortField.Statistic || filteredDocuments != null)
                {
                    foreach (var token in pair.Value)
                    {
                        statisticsMap[token.Id] = TokenStatistics(token.Id, holders, filteredDocuments);
                    }
                }
                // Ranks exact matches first, then prefix matches, then the requested field. The
                // sort direction applies only to this last step.
                pair.Value.Sort((x, y) =>
                {
                    var xMatch = patternEqualsTokens.Contains(x.Id) ? 1 : 0;
                    var yMatch = patternEqualsTokens.Contains(y.Id) ? 1 : 0;
                    var compare = yMatch.CompareTo(xMatch);
                    if (compare != 0)
                    {
                        return compare;
                    }
                    xMatch = startsLikePatternTokens.Contains(x.Id) ? 1 : 0;
                    yMatch = startsLikePatternTokens.Contains(y.Id) ? 1 : 0;
                    compare = yMatch.CompareTo(xMatch);
                    if (compare != 0)
                    {
                        return compare;
                    }
                    var sortDirection = requestedToken.SortDirection == SortDirection.Ascending ? 1 : -1;
                    if (requestedToken.SortField == TokenSortField.Statistic)
                    {
                        var xFrequency = statisticsMap[x.Id];
                        var yFrequency = statisticsMap[y.Id];
                        return xFrequency.CompareTo(yFrequency) * sortDirection;
                    }
                    return x.CompareTo(y, requestedToken.SortField) * sortDirection;
                });
            }
            var result = new List<TokenInfo>();
            foreach (var pair in tokensByDefinition)
            {
                var requestedToken = request.TokensRequests.First(x =>
                    string.Equals(x.TokenName, pair.Key, StringComparison.OrdinalIgnoreCase));
                result.AddRange(pair.Value.Take(requestedToken.Count).Select(x =>
                    ConvertTokenToApi(x, statisticsMap.TryGetValue(x.Id, out var statistics) ?
                        statistics : TokenStatistics(x.Id, holders, null))));
            }
            return result;
        }
        finally
        {
            _lock.ReleaseReadLock();
        }
    }

    /// <summary>
    /// A document paired with its enumeration position, which breaks ties in the heap.
    /// </summary>
    private readonly record struct PageCandidate(DocumentWithTokens Document, int Ordinal);

    /// <summary>
    /// Orders candidates by the document comparer and then by ordinal; ordinals are distinct, so no
    /// two candidates compare equal.
    /// </summary>
    private sealed class PageCandidateComparer(DocumentWithTokensComparer comparer) : IComparer<PageCandidate>
    {
        public int Compare(PageCandidate x, PageCandidate y)
        {
            var result = comparer.Compare(x.Document, y.Document);
            if (result == 0)
            {
                return x.Ordinal.CompareTo(y.Ordinal);
            }
            return result;
        }
    }

    /// <summary>
    /// Reverses the order so that PriorityQueue, which dequeues the smallest element, keeps the
    /// worst retained candidate at its top.
    /// </summary>
    private sealed class ReversePageCandidateComparer(PageCandidateComparer comparer) : IComparer<PageCandidate>
    {
        public int Compare(PageCandidate x, PageCandidate y) => comparer.Compare(y, x);
    }

    /// <summary>
    /// Orders documents for a page: first by rank arrays when they are given, then by the sorting
    /// token, or by internal id descending when no sort token is named.
    /// </summary>
    private class DocumentWithTokensComparer : IComparer<DocumentWithTokens>
    {
        private readonly string? _sortingTokenName;
        private readonly TokenSortField _sortingField;
        private readonly SortDirection _sortDirection;
        private readonly Dictionary<int, int[]>? _ranksMap;

        public DocumentWithTokensComparer(string? sortingTokenName, TokenSortField sortingField,
            SortDirection sortDirection, Dictionary<int, int[]>? ranksMap = null)
        {
            _sortingTokenName = sortingTokenName;
            _sortingField = sortingField;
            _sortDirection = sortDirection;
            _ranksMap = ranksMap;
        }

        public int Compare(DocumentWithTokens x, DocumentWithTokens y)
        {
            // Every result document has a rank array, because the results are a subset of the
            // first group's matches. Ranks are compared group by group, and a higher rank sorts
            // first.
            if (_ranksMap != null)
            {
                var xRanks = _ranksMap[x.Document.Id];
                var yRanks = _ranksMap[y.Document.Id];
                for (var i = 0; i < xRanks.Length; i++)
                {
                    var rankCompare = xRanks[i].CompareTo(yRanks[i]);
                    if (rankCompare != 0)
                    {
                        return -rankCompare;
                    }
                }
            }
            // With no sort token name, higher internal ids come first, matching the unsorted
            // Search path.
            if (_sortingTokenName == null)
            {
                return y.Document.Id.CompareTo(x.Document.Id);
            }
            var xToken = x.SortingToken;
            var yToken = y.SortingToken;
            // Documents without the sorting token tie with each other. In ascending order they
            // sort before documents that have the token, and in descending order after them.
            if (xToken == null && yToken == null)
            {
                return 0;
            }
            var direction = _sortDirection == SortDirection.Ascending ? 1 : -1;
            if (xToken == null)
            {
                return -direction;
            }
            if (yToken == null)
            {
                return direction;
            }
            // The Statistic field, or the default field value, compares token ids.
            if (_sortingField == TokenSortField.Statistic || _sortingField == default)
            {
                return direction * xToken.Id.CompareTo(yToken.Id);
            }
            return direction * xToken.CompareTo(yToken, _sortingField);
        }
    }
}
