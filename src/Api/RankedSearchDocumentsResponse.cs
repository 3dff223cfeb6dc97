/*
 * Returns the documents matched by a ranked search, as an empty array by default.
 */
namespace Cyriren.SearchEngine.Api;

public class RankedSearchDocumentsResponse
{
    public DocumentInfo[] Documents { get; set; } = [];
}
