/*
 * Asks for tokens of several names at once, with one count per name and a document filter query.
 */
namespace Cyriren.SearchEngine;

public class GetTokensByNamesRequest
{
    public int CountPerTokenName { get; set; }
    public Query DocumentsFilter { get; set; }
    public string[] TokensNames { get; set; } = Array.Empty<string>();
}
