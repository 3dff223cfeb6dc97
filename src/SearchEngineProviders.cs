/*
 * Builds the two in-memory providers; each provider's factory lambda creates a new engine on every
 * call.
 */
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.InMemory;
using Cyriren.SearchEngine.PublicInMemory;

namespace Cyriren.SearchEngine;

public sealed class SearchEngineProviders
{
	#region Constructors and destructors

	/// <summary>
	/// Internal, so callers outside the assembly use SearchEngine.Providers.
	/// </summary>
	internal SearchEngineProviders()
	{
	}

	#endregion

	#region Public methods

#pragma warning disable CA1024
	public SearchEngineProvider GetInMemoryProvider() => GetInMemoryProvider(new InMemorySearchEngineOptions());

	public SearchEngineProvider GetInMemoryProvider(InMemorySearchEngineOptions options)
	{
		// Null falls back to defaults; StoreTerms is read from this captured object each time an
		// engine is built.
		options ??= new InMemorySearchEngineOptions();
		return new SearchEngineProvider(() => new InMemorySearchEngine(false, options.StoreTerms), options);
	}

	public SearchEngineProvider GetPublicInMemoryProvider()
	{
		return new SearchEngineProvider(() => new PublicInMemorySearchEngine(), new SearchEngineOptions());
	}
#pragma warning restore CA1024

	#endregion
}
