/*
 * Binds one index to a fixed holder list and turns each context call into an engine request. Every
 * request carries the versioned engine index name and these holders, with queries turned into text
 * by the index. Document results are wrapped as DocumentEntry and token results as
 * TokensEntriesList. When no token names are given, the names of every definition are used.
 * CheckDocument is the only call that does not reach the engine: it tests a converted document
 * against the query locally.
 */
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine;

/// <summary>
/// Sends every call to the index's engine on behalf of a fixed list of holders.
/// </summary>
internal sealed class SearchContext(SearchIndex index, Guid[] holders) : ISearchContext
{
    public ISearchIndex Index => index;
    /// <summary>
    /// The holders as given; the public holder is not added here, only in CheckDocument's local
    /// profile.
    /// </summary>
    public IReadOnlyList<Guid> Holders => holders;

    /// <summary>
    /// The engine name has the form "Name.Version", so each call targets the definition's current
    /// version.
    /// </summary>
    private string EngineIndexName => index.EngineIndexName;

    /// <summary>
    /// No names asked for means the tokens of every definition.
    /// </summary>
    private string[] TokenNames(IEnumerable<string>? names) =>
        names == null ? index.TokenNames : [.. names];

    /// <summary>
    /// Each entry records the names that were asked for as its requested names, not the tokens the
    /// engine actually returned.
    /// </summary>
    private static IReadOnlyList<IDocumentEntry> ToEntries(Api.DocumentInfo[] documents, string[] names) =>
        [.. documents.Select(x => new DocumentEntry(x, names))];

    /// <summary>
    /// Token counts of 0 mean no limit; an unset sort takes the definition's default.
    /// </summary>
    private Api.TokensRequest TokensRequest(string name, int count, TokenSortField sortField = TokenSortField.NotSpecified,
        SortDirection sortDirection = SortDirection.Ascending)
    {
        // When the lookup gives null, an unset sort field stays NotSpecified and the direction
        // that was passed is sent as is.
        var definition = index.TokenDefinitions[name];
        var useDefault = sortField == TokenSortField.NotSpecified && definition != null;
        return new Api.TokensRequest
        {
            TokenName = name,
            Count = count > 0 ? count : int.MaxValue,
            SortField = useDefault ? definition!.DefaultSortingField : sortField,
            SortDirection = useDefault ? definition!.DefaultSortDirection : sortDirection
        };
    }

    public async Task<IReadOnlyList<IDocumentEntry>> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default)
    {
        var names = TokenNames(request.TokensToReturn);
        var response = await index.Engine.SearchDocuments(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            QueryExpression = index.ToExpression(request.SearchQuery),
            TokensToReturn = names,
            StartIndex = request.StartIndex,
            Count = request.Count,
            SortTokenName = string.IsNullOrEmpty(request.SortToken?.Name) ? null : request.SortToken.Name,
            SortTokenField = request.SortToken?.Field ?? default,
            SortTokenDirection = request.SortToken?.Direction ?? default
        }, cancellationToken);
        return ToEntries(response.Documents, names);
    }

    public async Task<IReadOnlyList<IDocumentEntry>> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default)
    {
        var names = TokenNames(request.TokensToReturn);
        // A null id list is sent as an empty array rather than null.
        var response = await index.Engine.LoadDocuments(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            DocumentsIds = request.DocumentsIds ?? [],
            TokensToReturn = names
        }, cancellationToken);
        return ToEntries(response.Documents, names);
    }

    public async Task<int> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default)
    {
        // A null filter query resolves to a null expression.
        var response = await index.Engine.CountDocuments(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            QueryExpression = index.ToExpression(request.FilterQuery)
        }, cancellationToken);
        return response.DocumentsCount;
    }

    /// <summary>
    /// Clears the cached queries for this holder profile; the index adds the public holder before
    /// clearing, and does nothing when it has no cache.
    /// </summary>
    public Task RebuildProfileCache(CancellationToken cancellationToken = default) =>
        index.ResetQueryCache(holders, cancellationToken);

    /// <summary>
    /// The document is visible when it is public or shares a holder with the context, and so is
    /// each of its tokens.
    /// </summary>
    public bool CheckDocument(CheckDocumentRequest request)
    {
        // Conversion throws ArgumentException for an object the index cannot take, before any
        // visibility check is made.
        var document = index.ConvertDocument(request.Document);
        // The public holder is added so that tokens and documents held only by the public holder
        // stay visible.
        var profile = holders.Append(SearchEngine.PublicHolder).ToHashSet();
        // A null or empty holder list counts as visible. Otherwise the holders must overlap the
        // profile: a document held by {A}, checked from a context of [B], is hidden.
        bool Visible(HoldersList? tokenHolders) => tokenHolders is not { Count: > 0 } || profile.Overlaps(tokenHolders);
        if (!Visible(document.Holders))
        {
            return false;
        }
        // Tokens the context cannot see are dropped before the query runs, so a condition on a
        // hidden token treats that token as absent.
        var checker = new DocumentChecker([.. document.Tokens.Where(x => Visible(x.Holders)).Select(x => x.ToApi())]);
        (request.Query?.ResolveVariables(index) ?? Query.AllwaysQuery).Visit(checker);
        return checker.Result;
    }

    /// <summary>
    /// Each AND group of the query is one ranked group; its OR members rank in their order, the
    /// first one highest.
    /// </summary>
    public async Task<IReadOnlyList<IDocumentEntry>> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default)
    {
        var names = TokenNames(request.TokensToReturn);
        // The query is first reshaped into AND groups; if the result is not an AndQuery, the whole
        // query is sent as one group.
        var query = Query.TransformToSimpleAndGroupsQuery(request.SearchQuery?.ResolveVariables(index));
        IReadOnlyList<Query> groups = query is AndQuery andQuery ? andQuery.Queries : [query];
        var response = await index.Engine.RankedSearchDocuments(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            RankedQueryExpressionGroups = [.. groups.Select(group =>
            {
                IReadOnlyList<Query> members = group is OrQuery orQuery ? orQuery.Queries : [group];
                return new Api.RankedQueryExpressionGroup
                {
                    RankedQueryExpressions = [.. members.Select((x, i) =>
                        new Api.RankedQueryExpression { QueryExpression = x.ToString(), Rank = members.Count - i })]
                };
            })],
            TokensToReturn = names,
            StartIndex = request.StartIndex,
            Count = request.Count,
            SortTokenName = string.IsNullOrEmpty(request.SortToken?.Name) ? null : request.SortToken.Name,
            SortTokenField = request.SortToken?.Field ?? default,
            SortTokenDirection = request.SortToken?.Direction ?? default
        }, cancellationToken);
        return ToEntries(response.Documents, names);
    }

    public async Task<TokensEntriesList> GetTokensByName(GetTokensByNameRequest request, CancellationToken cancellationToken = default)
    {
        // The engine returns tokens from the first one, so it is asked for start plus Count and
        // the start is skipped afterwards. StartIndex 20 with Count 10 requests 30 tokens and
        // keeps the last 10 or fewer. A Count of 0 sends 0, which becomes no limit.
        var start = Math.Max(0, request.StartIndex);
        var count = request.Count > 0 ? start + request.Count : 0;
        var response = await index.Engine.TokensByNames(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            DocumentsFilter = index.ToExpression(request.DocumentsFilter),
            TokensRequests = [TokensRequest(request.TokenName, count, request.SortField, request.SortDirection)]
        }, cancellationToken);
        return new TokensEntriesList([.. response.Tokens.Skip(start).Select(x => new TokenEntry(x))],
            index.TokenDefinitions[request.TokenName]);
    }

    public async Task<IReadOnlyList<TokensEntriesList>> GetTokensByNames(GetTokensByNamesRequest request, CancellationToken cancellationToken = default)
    {
        var response = await index.Engine.TokensByNames(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            DocumentsFilter = index.ToExpression(request.DocumentsFilter),
            TokensRequests = [.. (request.TokensNames ?? []).Select(x => TokensRequest(x, request.CountPerTokenName))]
        }, cancellationToken);
        return response.Tokens.ToTokensEntriesList(index.TokenDefinitions);
    }

    /// <summary>
    /// No names asked for means every definition, less the excluded names.
    /// </summary>
    public async Task<IReadOnlyList<TokensEntriesList>> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default)
    {
        // Null or empty names mean every definition. Except compares names ignoring case and also
        // drops repeated names.
        var names = TokenNames(request.TokensNames is { Length: > 0 } ? request.TokensNames : null)
            .Except(request.ExcludedTokensNames ?? [], StringComparer.OrdinalIgnoreCase);
        var response = await index.Engine.SearchTokens(new()
        {
            IndexName = EngineIndexName,
            Holders = holders,
            Pattern = request.Pattern,
            DocumentsFilter = index.ToExpression(request.DocumentsFilter),
            TokensRequests = [.. names.Select(x => TokensRequest(x, request.CountPerTokenName))]
        }, cancellationToken);
        return response.Tokens.ToTokensEntriesList(index.TokenDefinitions);
    }
}
