/*
 * Request naming an index, the document ids to delete, and an Immediately flag.
 */
namespace Cyriren.SearchEngine.Api;

public class DeleteDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public IEnumerable<Guid> DocumentIds { get; set; } = [];
    public bool Immediately { get; set; } = false;
}
