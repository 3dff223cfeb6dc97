/*
 * Wraps the engine's version state records in the read-only state interfaces.
 * SearchIndexVersionState reads one version's figures from the wrapped Api.IndexVersionState and
 * wraps each of its tokens in a TokenDefinitionState. SearchIndexState forwards every figure of
 * the current version and adds the list of versions.
 */
namespace Cyriren.SearchEngine;

internal sealed class SearchIndexVersionState(Api.IndexVersionState state) : ISearchIndexVersionState
{
    public int VersionNumber => state.Version;
    public int TotalDocuments => state.TotalDocuments;
    /// <summary>
    /// These two totals add up the per-token counts on every read, while Tokens below is
    /// materialized once, when this object is built.
    /// </summary>
    public int TotalTokens => state.Tokens.Sum(x => x.TotalCount);
    public int TotalTokenEntries => state.Tokens.Sum(x => x.TotalLinks);
    public int DocumentsInProcessingQueue => state.TasksInProcessingQueue;
    public IReadOnlyList<ITokenDefinitionState> Tokens { get; } = [.. state.Tokens.Select(x => new TokenDefinitionState(x))];

    private sealed class TokenDefinitionState(Api.IndexTokenState state) : ITokenDefinitionState
    {
        public string TokenName => state.TokenName;
        public int TotalCount => state.TotalCount;
        public int TotalEntries => state.TotalLinks;
    }
}

/// <summary>
/// The state of the current version, with every version the engine holds.
/// </summary>
internal sealed class SearchIndexState(ISearchIndexVersionState current, IReadOnlyList<ISearchIndexVersionState> versions) : ISearchIndexState
{
    public int VersionNumber => current.VersionNumber;
    public int TotalDocuments => current.TotalDocuments;
    public int TotalTokens => current.TotalTokens;
    public int TotalTokenEntries => current.TotalTokenEntries;
    public int DocumentsInProcessingQueue => current.DocumentsInProcessingQueue;
    public IReadOnlyList<ITokenDefinitionState> Tokens => current.Tokens;
    public IReadOnlyList<ISearchIndexVersionState> ExistingVersions => versions;
}
