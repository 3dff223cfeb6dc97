/*
 * The default QueryCache uses QueryCacheTimeout as its idle timeout when positive; zero or a
 * negative value falls back to 15 minutes.
 */
namespace Cyriren.SearchEngine;

public interface ISearchEngineOptions
{
    IReadOnlyList<Query> CachedQueries { get; }
    TimeSpan QueryCacheTimeout { get; }
    QueryCacheOptions QueryCache => new QueryCacheOptions { IdleTimeout = QueryCacheTimeout > TimeSpan.Zero ? QueryCacheTimeout : TimeSpan.FromMinutes(15) };
}
