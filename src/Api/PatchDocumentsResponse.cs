/*
 * Reports how many documents a patch request processed.
 */
namespace Cyriren.SearchEngine.Api;

public class PatchDocumentsResponse
{
    public int ProcessedDocumentsCount { get; set; }
}
