/*
 * Reports how many documents a put request processed.
 */
namespace Cyriren.SearchEngine.Api;

public class PutDocumentsResponse
{
    public int ProcessedDocumentsCount { get; set; }
}
