/*
 * Request and empty response for deleting one document by id from a named index.
 */
namespace Cyriren.SearchEngine.Api;

public class DeleteDocumentRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid DocumentId { get; set; }
    public bool Immediately { get; set; } = false;
}

public class DeleteDocumentResponse
{
}
