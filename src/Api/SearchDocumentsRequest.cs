/*
 * Search request for one index, naming holders, an optional query expression, tokens to return, a
 * result window and an optional sort token.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class SearchDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    /// <summary>
    /// Nullable, so a request may leave out the expression.
    /// </summary>
    public string? QueryExpression { get; set; }
    public string[] TokensToReturn { get; set; } = [];
    public int StartIndex { get; set; } = 0;
    public int Count { get; set; }
    public string? SortTokenName { get; set; }
    public TokenSortField SortTokenField { get; set; }
    public SortDirection SortTokenDirection { get; set; }
}
