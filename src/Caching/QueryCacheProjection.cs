
/*
 * Builds the view of one committed cached document that a holder profile may see. The constructor
 * checks the state and indexes tokens by id and access lists by holder. ForProfile then merges the
 * tokens granted to the profile's holders.
 */
namespace Cyriren.SearchEngine.Caching;
using Cyriren.SearchEngine.Api;

internal sealed class QueryCacheProjection
{
    private readonly DocumentInfo _document;
    private readonly HashSet<Guid> _holders;
    private readonly Dictionary<long, TokenInfo> _tokens;
    private readonly Dictionary<Guid, long[]> _access;
    private readonly bool _sourceTokenOrder;

    /// <summary>
    /// Throws InvalidDataException when the snapshot is incomplete, when an access list names an
    /// unknown token id, or, if signedTokenIds is false and the public holder is absent, when an
    /// access entry belongs to an unlisted holder.
    /// </summary>
    internal QueryCacheProjection(QueryCacheDocument state, bool signedTokenIds = false)
    {
        _document = state.Document;
        _sourceTokenOrder = signedTokenIds;
        if (!QueryCacheSnapshot.Complete(_document, signedTokenIds))
        {
            throw new InvalidDataException("Incomplete committed cache state.");
        }
        _holders = state.Holders.ToHashSet();
        _tokens = _document.Tokens.ToDictionary(t => t.Id);
        _access = state.Access.ToDictionary(a => a.Holder, a => a.TokenIds);
        if (_access.Values.Any(ids => ids.Any(id => !_tokens.ContainsKey(id))) ||
            !signedTokenIds && !_holders.Contains(SearchEngine.PublicHolder) && _access.Keys.Any(h => !_holders.Contains(h)))
        {
            throw new InvalidDataException("Invalid committed token access.");
        }
    }

    internal Guid Id => _document.Id;

    internal DocumentInfo? ForProfile(Guid[] profile)
    {
        // Returns null when no profile entry is a document holder.
        if (!profile.Any(_holders.Contains))
        {
            return null;
        }
        var seen = new HashSet<long>();
        var tokens = new List<TokenInfo>();
        foreach (var holder in profile)
        {
            if (_access.TryGetValue(holder, out var ids))
            {
                foreach (var id in ids)
                {
                    // A token granted to several holders is added once, in first-seen order.
                    if (seen.Add(id))
                    {
                        tokens.Add(_tokens[id]);
                    }
                }
            }
        }
        return new DocumentInfo
        {
            Id = _document.Id, SourceOrder = _document.SourceOrder, LastUpdateTime = _document.LastUpdateTime,
            Tokens = _sourceTokenOrder ? _document.Tokens.Where(t => seen.Contains(t.Id)).ToArray() :
                tokens.OrderBy(t => t.TokenName).ToArray()
        };
    }
}
