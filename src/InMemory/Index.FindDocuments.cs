namespace Cyriren.SearchEngine.InMemory;

internal partial class Index
{
    /// <summary>
    /// A fresh set of the documents that hold any of the tokens for any of the holders. With a
    /// definition, tokens that none of the holders can see are skipped before their documents are
    /// read.
    /// </summary>
    private HashSet<int> FindDocuments(IEnumerable<int>? tokens, int[] holders, TokenDefinitionEntity? definition)
    {
        if (_publicOnly)
        {
            return FindPublicDocuments(tokens);
        }
        var holderTokens = definition == null ? null :
            holders.Select(holderId => definition.HolderTokenMap.GetValueOrDefault(holderId)).ToArray();
        var result = new HashSet<int>();
        foreach (var tokenId in tokens ?? [])
        {
            if ((holderTokens != null && !ContainsToken(holderTokens, tokenId)) ||
                !TokenIdToTokenMap.TryGetValue(tokenId, out var token))
            {
                continue;
            }
            foreach (var holderId in holders)
            {
                var documents = token.HolderDocumentMap.GetValueOrDefault(holderId);
                if (documents != null)
                {
                    result.UnionWith(documents);
                }
            }
        }
        return result;
    }
}
