using System.Runtime.InteropServices;

namespace Cyriren.SearchEngine.InMemory;

/// <summary>
/// Token ids by normalized term, with the terms kept sorted for prefix reads.
/// </summary>
internal sealed class TermTokensBinaryIndex
{
    private readonly Dictionary<string, TokenPostingList> _tokens = new(StringComparer.Ordinal);
    private readonly SortedKeyCache<string> _terms = new(StringComparer.Ordinal);

    public static string Normalize(string value) => value.ToLowerInvariant();

    /// <summary>
    /// Solid keeps the value whole, Spaces splits it on spaces, any other rule on punctuation.
    /// </summary>
    private static IEnumerable<string> Split(string? value, TermSplitRule splitRule)
    {
        if (string.IsNullOrEmpty(value))
        {
            return [];
        }
        return splitRule switch
        {
            TermSplitRule.Solid => [value],
            TermSplitRule.Spaces => value.Split(Separators.Spaces, StringSplitOptions.RemoveEmptyEntries),
            _ => value.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries)
        };
    }

    /// <summary>
    /// The terms a token is indexed under, as the term index stores them.
    /// </summary>
    public static string[] ExportTerms(Api.Token token) =>
        [.. Split(token.StringValue, TermSplitRule.Solid)
            .Concat(Split(token.TextValue, TermSplitRule.SpacesAndPunctuation))
            .Concat((token.Terms ?? []).SelectMany(term => Split(term.Value, term.SplitRule)))
            .Select(Normalize).Distinct()];

    public void Add(string? value, TermSplitRule splitRule, int tokenId)
    {
        foreach (var term in Split(value, splitRule))
        {
            Add(term, tokenId);
        }
    }

    public void Add(Api.Term[]? terms, int tokenId)
    {
        foreach (var term in terms ?? [])
        {
            Add(term.Value, term.SplitRule, tokenId);
        }
    }

    public void Add(string? value, int tokenId)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        var term = Normalize(value);
        ref var tokens = ref CollectionsMarshal.GetValueRefOrAddDefault(_tokens, term, out var exists);
        if (!exists)
        {
            _terms.Add(term);
        }
        tokens.Add(tokenId);
    }

    public HashSet<int>? FindTokens(string value)
    {
        if (!_tokens.TryGetValue(Normalize(value), out var tokens))
        {
            return null;
        }
        var result = new HashSet<int>();
        tokens.UnionInto(result);
        return result;
    }

    private IEnumerable<string> TermsStartsWith(string prefix)
    {
        prefix = Normalize(prefix);
        var terms = _terms.GetValues(_tokens.Keys);
        var index = terms.BinarySearch(prefix, StringComparer.Ordinal);
        for (index = index < 0 ? ~index : index;
             index < terms.Count && terms[index].StartsWith(prefix, StringComparison.Ordinal); index++)
        {
            yield return terms[index];
        }
    }

    /// <summary>
    /// A fresh set of the tokens having a term that starts with the prefix, or null when none has.
    /// </summary>
    public HashSet<int>? FindTokensStartsWith(string prefix)
    {
        HashSet<int>? result = null;
        foreach (var term in TermsStartsWith(prefix))
        {
            _tokens[term].UnionInto(result ??= []);
        }
        return result;
    }

    /// <summary>
    /// Counts postings, so a token with several matching terms counts more than once.
    /// </summary>
    public int EstimateTokensStartsWith(string prefix) =>
        TermsStartsWith(prefix).Sum(term => _tokens[term].Count);

    public void IntersectWithTokensStartsWith(HashSet<int> tokens, string prefix) =>
        tokens.IntersectWith(FindTokensStartsWith(prefix) ?? []);
}
