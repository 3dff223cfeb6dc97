/*
 * Returns the documents matched by a search, as an empty array by default.
 */
namespace Cyriren.SearchEngine.Api;

public class SearchDocumentsResponse
{
    public DocumentInfo[] Documents { get; set; } = [];
}
