/*
 * Pairs an engine factory with options. SetupIndex creates a new engine per call, builds the
 * definition, wraps both in a SearchIndex and awaits its Setup before returning it.
 */
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.PublicInMemory;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;

namespace Cyriren.SearchEngine;

public class SearchEngineProvider
{
	private readonly ISearchEngineOptions _options;
	internal ISearchEngineOptions Options => _options;
	protected readonly Func<ISearchEngine> BuildEngine;

	public SearchEngineProvider(Func<ISearchEngine> engineFactory, ISearchEngineOptions options)
	{
		BuildEngine = engineFactory;
		_options = options;
	}

	internal ISearchEngine CreateEngine()
	{
		return BuildEngine.Invoke();
	}

	public async Task<ISearchIndex> SetupIndex(
		SearchIndexDefinition indexDefinition,
		CancellationToken cancellationToken = default
		)
	{
		var engine = BuildEngine.Invoke();
		// The definition is built first; the base Build throws if the override never marked it
		// built.
		indexDefinition.Build();
		var index = new SearchIndex(indexDefinition, engine, _options);
		await index.Setup(cancellationToken);
		return index;
	}
}
