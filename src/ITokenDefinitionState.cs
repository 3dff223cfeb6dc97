/*
 * Per-token counters: the token name, its total count and its total entries.
 */
namespace Cyriren.SearchEngine
{
    public interface ITokenDefinitionState
    {
        string TokenName { get;  }
        int TotalCount { get; }
        int TotalEntries { get; }
    }
}
