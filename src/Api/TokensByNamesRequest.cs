/*
 * Asks for tokens by name within an index and holders, optionally narrowed by a documents filter.
 */
namespace Cyriren.SearchEngine.Api;

using System;

public class TokensByNamesRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    public string? DocumentsFilter { get; set; } = null;
    public TokensRequest[] TokensRequests { get; set; } = [];
}
