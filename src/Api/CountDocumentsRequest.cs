/*
 * Request and response for counting the documents that the given holders can see and that match an
 * optional query text.
 */
namespace Cyriren.SearchEngine.Api;

public class CountDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    public string? QueryExpression { get; set; }
}

public class CountDocumentsResponse
{
    public int DocumentsCount { get; set; }
}
