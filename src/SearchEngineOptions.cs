/*
 * Default options with no cached queries and a zero query-cache timeout.
 */
namespace Cyriren.SearchEngine;
internal class SearchEngineOptions : ISearchEngineOptions
{
	public IReadOnlyList<Query> CachedQueries => [];

	public TimeSpan QueryCacheTimeout => TimeSpan.Zero;
}
