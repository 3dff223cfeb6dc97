namespace Cyriren.SearchEngine;

/// <summary>
/// A found or loaded document with the tokens that were asked for; names ignore case.
/// </summary>
internal sealed class DocumentEntry(Api.DocumentInfo document, IReadOnlyList<string> requestedTokenNames) : IDocumentEntry
{
    private readonly ITokenEntry[] _tokens = [.. document.Tokens.Select(x => new TokenEntry(x))];

    public Guid DocumentId => document.Id;
    public DateTime CreationDate => document.LastUpdateTime;
    public IReadOnlyList<string> RequestedTokenNames => requestedTokenNames;

    public ITokenEntry GetSingleToken(string tokenName) =>
        _tokens.FirstOrDefault(x => x.Name.Equals(tokenName, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<ITokenEntry> GetTokensList(string tokenName) =>
        [.. _tokens.Where(x => x.Name.Equals(tokenName, StringComparison.OrdinalIgnoreCase))];
}
