/*
 * Ranked search request for one index: like a plain search, except that the query comes as groups
 * of expressions, each with a rank, instead of one expression string.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class RankedSearchDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    public RankedQueryExpressionGroup[] RankedQueryExpressionGroups { get; set; } = [];
    public string[] TokensToReturn { get; set; } = [];
    public int StartIndex { get; set; } = 0;
    /// <summary>
    /// StartIndex and Count set the result window; Count has no default, so it is zero unless set.
    /// </summary>
    public int Count { get; set; }
    public string? SortTokenName { get; set; }
    public TokenSortField SortTokenField { get; set; }
    public SortDirection SortTokenDirection { get; set; }
}
