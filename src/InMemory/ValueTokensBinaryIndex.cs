using System.Runtime.InteropServices;

namespace Cyriren.SearchEngine.InMemory;

/// <summary>
/// Token ids by value, with the values kept sorted for range reads.
/// </summary>
internal sealed class ValueTokensBinaryIndex<T> where T : notnull
{
    private readonly Dictionary<T, TokenPostingList> _tokens = [];
    private readonly SortedKeyCache<T> _values = new();

    public void Add(T value, int tokenId)
    {
        ref var tokens = ref CollectionsMarshal.GetValueRefOrAddDefault(_tokens, value, out var exists);
        if (!exists)
        {
            _values.Add(value);
        }
        tokens.Add(tokenId);
    }

    public IEnumerable<int> FindTokens(T value) =>
        _tokens.TryGetValue(value, out var tokens) ? tokens : [];

    /// <summary>
    /// Tokens whose value lies strictly between the two bounds.
    /// </summary>
    public IEnumerable<int> EnumerateTokensBetween(T from, T to)
    {
        var comparer = Comparer<T>.Default;
        var values = _values.GetValues(_tokens.Keys);
        var index = values.BinarySearch(from);
        index = index < 0 ? ~index : index + 1;
        for (; index < values.Count && comparer.Compare(values[index], to) < 0; index++)
        {
            foreach (var tokenId in _tokens[values[index]])
            {
                yield return tokenId;
            }
        }
    }
}
