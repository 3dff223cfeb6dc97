/*
 * Carries one document search: its query, tokens to return, sort token and paging window.
 */
using System.Buffers.Text;

namespace Cyriren.SearchEngine;

public class SearchDocumentsRequest
{
	public Query SearchQuery { get; init; }
	public string[] TokensToReturn { get; init; }
	public SortTokenInfo SortToken { get; set; }
	public int StartIndex { get; init; }
	public int Count { get; init; }
}
