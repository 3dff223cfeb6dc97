namespace Cyriren.SearchEngine;

public class SortTokenInfo
{
	/// <summary>
	/// Name of the token to sort by; empty by default.
	/// </summary>
	public string Name { get; set; } = string.Empty;
	public TokenSortField Field { get; set; }
	public SortDirection Direction { get; set; }
}
