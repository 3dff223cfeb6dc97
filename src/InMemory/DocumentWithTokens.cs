/*
 * Pairs a document entity with the token used to sort it.
 */
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.InMemory;

internal readonly struct DocumentWithTokens
{
    public required DocumentEntity Document { get; init; }

    public TokenEntity SortingToken { get; init; }
}
