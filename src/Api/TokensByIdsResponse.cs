/*
 * Returns the tokens for the requested ids, as an empty array by default.
 */
namespace Cyriren.SearchEngine.Api;

public class TokensByIdsResponse
{
    public TokenInfo[] Tokens { get; set; } = [];
}
