/*
 * Returns the tokens found by a token search, as an empty array by default.
 */
namespace Cyriren.SearchEngine.Api;

public class SearchTokensResponse
{
    public TokenInfo[] Tokens { get; set; } = [];
}
