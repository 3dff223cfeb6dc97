/*
 * QueryCache here replaces the interface default, and QueryCacheTimeout reads its IdleTimeout
 * back, so the interface's 15-minute fallback never applies.
 */
namespace Cyriren.SearchEngine;

public sealed class InMemorySearchEngineOptions : ISearchEngineOptions
{
    public bool StoreTerms { get; init; } = false;
    public IReadOnlyList<Query> CachedQueries { get; init; } = Array.Empty<Query>();
    public TimeSpan QueryCacheTimeout => this.QueryCache.IdleTimeout;
    public QueryCacheOptions QueryCache { get; init; } = new QueryCacheOptions();
}
