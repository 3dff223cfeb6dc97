namespace Cyriren.SearchEngine;

public class SearchTokensRequest
{
	public string Pattern { get; set; }
	/// <summary>
	/// Number of tokens returned for each token name.
	/// </summary>
	public int CountPerTokenName { get; set; }
	public string[] ExcludedTokensNames { get; set; }
	public Query DocumentsFilter { get; set; }
	/// <summary>
	/// Defaults to an empty array, not null.
	/// </summary>
	public string[] TokensNames { get; set; } = [];
}
