/*
 * Asks for tokens by their numeric ids within one named index.
 */
namespace Cyriren.SearchEngine.Api;

public class TokensByIdsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public long[] RequestedTokensIds { get; set; } = [];
}
