/*
 * Keeps a per-profile copy of documents in a private in-memory Index and answers searches, loads,
 * counts and token lookups against it. The constructor fixes the profile's holder set and base
 * query; Init and PutDocuments store only documents that share a holder with that set and satisfy
 * the base query. AlignDocument rewrites each stored document and token under the public holder,
 * so index requests pass only the public holder array. Read methods first require the request's
 * holders to equal the profile's set, then strip the base query's conjuncts from the requested
 * query, and refresh LastAccessTime on success.
 */
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.InMemory;

public class SearchEngineQueryCache
{
    private readonly Index _index;
    /// <summary>
    /// Ids of the real documents currently in the index; the well-known document is not added, so
    /// removals only reach documents stored through Init or PutDocuments.
    /// </summary>
    private readonly HashSet<Guid> _documentsId = [];
    /// <summary>
    /// Constructor holders plus the public holder; used for overlap checks when aligning and for
    /// exact set comparison in MatchesProfile.
    /// </summary>
    private readonly HashSet<Guid> _profileHolders;
    private DateTime _lastAccessTime;

    /// <summary>
    /// Built once from the token definitions and stored under Guid.Empty by Init.
    /// </summary>
    private readonly Document _wellKnownDocument;

    public SearchEngineQueryCache(IEnumerable<ITokenDefinition> tokenDefinitions
        , IEnumerable<Guid> profileHolders
        , Guid profileId
        , Query baseQuery)
    {
        // A fresh Guid string gives each cache's index its own name, which every forwarded request
        // carries as IndexName.
        _index = new(Guid.NewGuid().ToString()
            , tokenDefinitions.Select(x => x.Name).ToArray()
            , writeMode: true
            , assignId: false);

        HashSet<Guid> profilesHolders = [];
        foreach (var profileHolder in profileHolders)
        {
            var holderId = profileHolder;
            profilesHolders.Add(holderId);
        }

        // The public holder is always included because MatchesProfile appends it to the request's
        // holders; constructor holders {A} become {A, Public}.
        profilesHolders.Add(SearchEngine.PublicHolder);
        _profileHolders = profilesHolders;

        ProfileId = profileId;
        BaseQuery = baseQuery;

        _wellKnownDocument = BuildWellKnownDocument(tokenDefinitions);
    }

    public Guid ProfileId { get; }
    public Query BaseQuery { get; }
    public DateTime LastAccessTime => _lastAccessTime;

    public async Task Init(IEnumerable<Document> initialDocuments)
    {
        // Documents with no shared holder become null here and are filtered out before
        // MatchesBaseQuery sees them, hence the null check first.
        var documents = initialDocuments.Select(AlignDocument)
            .Where(x => x != null && MatchesBaseQuery(x))
            .ToList();

        // The well-known document is put in its own call, ahead of the initial documents.
        await _index.PutDocuments([_wellKnownDocument]);
        await _index.PutDocuments(documents);

        foreach (var doc in documents)
        {
            _documentsId.Add(doc!.Id);
        }

        _lastAccessTime = DateTime.Now;
    }

    public async Task PutDocuments(IReadOnlyCollection<Document> documents)
    {
        List<Document> documentsToAdd = [];

        foreach (var document in documents)
        {
            var alignedDocument = AlignDocument(document);

            // A document that is no longer visible or no longer matches the base query is removed
            // if it was cached and otherwise ignored.
            if (alignedDocument == null)
            {
                if (_documentsId.Contains(document.Id))
                {
                    _documentsId.Remove(document.Id);
                    await _index.RemoveDocument(document.Id);
                }
            }
            else if (!MatchesBaseQuery(alignedDocument))
            {
                if (_documentsId.Contains(document.Id))
                {
                    _documentsId.Remove(document.Id);
                    await _index.RemoveDocument(document.Id);
                }
            }
            else
            {
                documentsToAdd.Add(alignedDocument);
                // Removals happen immediately, while additions are collected and written in a
                // single PutDocuments call after the loop.
                _documentsId.Add(alignedDocument.Id);
            }
        }

        await _index.PutDocuments(documentsToAdd);
    }

    public Task DeleteDocument(DeleteDocumentRequest request)
    {
        // HashSet.Remove returns true only for a cached id, so unknown ids cause no index call.
        if (_documentsId.Remove(request.DocumentId))
        {
            return _index.RemoveDocument(request.DocumentId);
        }

        return Task.CompletedTask;
    }

    public Task<DocumentInfo[]> SearchDocuments(SearchDocumentsRequest request)
    {
        // A holder mismatch returns an empty result, the same shape as a search with no hits.
        if (!MatchesProfile(request.Holders))
        {
            return Task.FromResult(Array.Empty<DocumentInfo>());
        }

        var requestedQuery = Query.Parse(request.QueryExpression);
        var query = ExtractRealQuery(requestedQuery);

        // Null means the requested query is not the base query narrowed by extra conjuncts, so
        // this cache does not answer it.
        if (query == null)
        {
            return Task.FromResult(Array.Empty<DocumentInfo>());
        }

        _lastAccessTime = DateTime.Now;
        // Holders are replaced by the public holder array because AlignDocument stores every
        // document under it.
        var idxRequest = new SearchDocumentsRequest
        {
            QueryExpression = query.ToString(),
            StartIndex = request.StartIndex,
            IndexName = _index.Name,
            Count = request.Count,
            SortTokenField = request.SortTokenField,
            SortTokenDirection = request.SortTokenDirection,
            SortTokenName = request.SortTokenName,
            Holders = SearchEngine.PublicHolderArray,
            TokensToReturn = request.TokensToReturn
        };

        return _index.Search(idxRequest);
    }

    public Task<DocumentInfo[]> LoadDocuments(LoadDocumentsRequest request)
    {
        if (!MatchesProfile(request.Holders))
        {
            return Task.FromResult(Array.Empty<DocumentInfo>());
        }

        _lastAccessTime = DateTime.Now;
        var idxRequest = new LoadDocumentsRequest
        {
            IndexName = _index.Name,
            Holders = SearchEngine.PublicHolderArray,
            TokensToReturn = request.TokensToReturn,
            DocumentsIds = request.DocumentsIds
        };

        return _index.LoadDocuments(idxRequest);
    }

    public Task<int> CountDocuments(CountDocumentsRequest request)
    {
        if (!MatchesProfile(request.Holders))
        {
            // Returns -1 rather than 0 so a caller can tell "cannot answer here" from "no
            // documents".
            return Task.FromResult(-1);
        }

        var requestedQuery = Query.Parse(request.QueryExpression);
        var query = ExtractRealQuery(requestedQuery);

        if (query == null)
        {
            return Task.FromResult(-1);
        }

        _lastAccessTime = DateTime.Now;
        var idxRequest = new CountDocumentsRequest
        {
            QueryExpression = query.ToString(),
            IndexName = _index.Name,
            Holders = SearchEngine.PublicHolderArray
        };

        return _index.Count(idxRequest);
    }

    public Task<IReadOnlyList<TokenInfo>> SearchTokens(SearchTokensRequest request)
    {
        if (!MatchesProfile(request.Holders))
        {
            return Task.FromResult<IReadOnlyList<TokenInfo>>(Array.Empty<TokenInfo>());
        }

        // A missing filter becomes AllwaysQuery, which marks "no filter" and is turned back into
        // null by the ReferenceEquals check below.
        var filter = request.DocumentsFilter != null
            ? ExtractRealQuery(Query.Parse(request.DocumentsFilter))
            : Query.AllwaysQuery;

        if (filter == null)
        {
            return Task.FromResult<IReadOnlyList<TokenInfo>>(Array.Empty<TokenInfo>());
        }

        _lastAccessTime = DateTime.Now;
        var idxRequest = new SearchTokensRequest
        {
            IndexName = _index.Name,
            Holders = SearchEngine.PublicHolderArray,
            Pattern = request.Pattern,
            TokensRequests = request.TokensRequests,
            DocumentsFilter = ReferenceEquals(filter, Query.AllwaysQuery) ? null : filter.ToString()
        };

        return _index.SearchTokens(idxRequest);
    }

    public Task<List<TokenInfo>> TokensByNames(TokensByNamesRequest request)
    {
        if (!MatchesProfile(request.Holders))
        {
            return Task.FromResult(new List<TokenInfo>());
        }

        var filter = request.DocumentsFilter != null
            ? ExtractRealQuery(Query.Parse(request.DocumentsFilter))
            : Query.AllwaysQuery;

        if (filter == null)
        {
            return Task.FromResult(new List<TokenInfo>());
        }

        _lastAccessTime = DateTime.Now;
        var idxRequest = new TokensByNamesRequest
        {
            IndexName = _index.Name,
            Holders = SearchEngine.PublicHolderArray,
            TokensRequests = request.TokensRequests,
            DocumentsFilter = ReferenceEquals(filter, Query.AllwaysQuery) ? null : filter.ToString()
        };

        return _index.SearchTokensByNames(idxRequest);
    }

    /// <summary>
    /// Gathers each definition's known tokens (a null list counts as empty), keeps those with null
    /// holders or a holder shared with the profile, and clears holders on the API copy.
    /// </summary>
    private Document BuildWellKnownDocument(IEnumerable<ITokenDefinition> tokenDefinitions)
    {
        var wellKnownTokens = new List<IToken>();

        foreach (var tokenDefinition in tokenDefinitions)
        {
            wellKnownTokens.AddRange(tokenDefinition.GetKnownTokens() ?? Enumerable.Empty<IToken>());
        }

        return new Document
        {
            Id = Guid.Empty,
            Holders = SearchEngine.PublicHolderArray,
            Tokens = wellKnownTokens
                .Where(token => token.Holders == null || _profileHolders.Overlaps(token.Holders))
                .Select(token =>
                {
                    var tokenApi = token.ToApi();
                    tokenApi.Holders = [];
                    return tokenApi;
                })
                .ToArray()
        };
    }

    private bool MatchesProfile(Guid[]? holders)
    {
        // Set comparison ignores order and duplicates: with profile {A, Public}, request [A] or
        // null-plus-A matches, [A, B] fails, and null matches only when the profile had no holders
        // besides Public.
        return _profileHolders.SetEquals((holders ?? []).Append(SearchEngine.PublicHolder));
    }

    private bool MatchesBaseQuery(Document document)
    {
        // The checker walks the base query's tree over the document's tokens and reports whether
        // they satisfy it.
        var documentChecker = new DocumentChecker(document.Tokens);
        BaseQuery.Visit(documentChecker);

        return documentChecker.Result;
    }

    /// <summary>
    /// Returns what the request asks beyond the base query: base And(a,b) with request And(a,b,c)
    /// yields c, And(a,c) yields null because b is absent, and a request equal to the base yields
    /// AllwaysQuery. A non-And base counts as one conjunct.
    /// </summary>
    private Query? ExtractRealQuery(Query requestedQuery)
    {
        if (BaseQuery.Equals(requestedQuery))
        {
            return Query.AllwaysQuery;
        }

        if (requestedQuery is not AndQuery requestedAndQuery)
        {
            return null;
        }

        var baseAndQuery = BaseQuery as AndQuery;
        var baseQueries = baseAndQuery?.Queries ?? [BaseQuery];

        var requestedQueries = new List<Query>(requestedAndQuery.Queries);

        foreach (var baseSubQuery in baseQueries)
        {
            // List.Remove drops one equal item, so a base conjunct appearing twice must appear
            // twice in the request.
            if (!requestedQueries.Remove(baseSubQuery))
            {
                return null;
            }
        }

        return requestedQueries.Count switch
        {
            0 => Query.AllwaysQuery,
            1 => requestedQueries[0],
            _ => new AndQuery(requestedQueries)
        };
    }

    /// <summary>
    /// Returns null when the document shares no holder with the profile; otherwise copies it under
    /// the public holder, keeping tokens whose holders are empty or shared, dropping tokens that
    /// carry a TextValue, and copying fields without holders.
    /// </summary>
    private Document? AlignDocument(Document document)
    {
        if (!_profileHolders.Overlaps(document.Holders))
        {
            return null;
        }

        return new Document
        {
            Id = document.Id,
            Holders = SearchEngine.PublicHolderArray,
            Tokens = document.Tokens.Where(x => x.Holders.Length == 0 || _profileHolders.Overlaps(x.Holders))
                .Where(x => x.TextValue == null)
                .Select(x => new Token
                {
                    TokenName = x.TokenName,
                    ValueId = x.ValueId,
                    DateTimeValue = x.DateTimeValue,
                    DecimalValue = x.DecimalValue,
                    GuidValue = x.GuidValue,
                    NumberValue = x.NumberValue,
                    StringValue = x.StringValue,
                    Terms = x.Terms
                }).ToArray()
        };
    }
}
