/*
 * Parameters for reading one token name's tokens a page at a time: start index, count, sort field
 * and direction, and a document filter query.
 */
namespace Cyriren.SearchEngine;

public class GetTokensByNameRequest
{
    public string TokenName { get; set; } = string.Empty;
    public int StartIndex { get; set; }
    public int Count { get; set; }
    public TokenSortField SortField { get; set; }
    public SortDirection SortDirection { get; set; }
    public Query DocumentsFilter { get; set; }
}
