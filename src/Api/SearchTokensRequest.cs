/*
 * Token search request: an optional pattern and documents filter, plus one request per token name,
 * scoped to an index and its holders.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class SearchTokensRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    public string? Pattern { get; set; }
    public string? DocumentsFilter { get; set; } = null;
    public TokensRequest[] TokensRequests { get; set; } = [];
}
