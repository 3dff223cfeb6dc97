/*
 * Names the documents to load by id and which tokens to return.
 */
namespace Cyriren.SearchEngine;

public class LoadDocumentsRequest
{
    public Guid[] DocumentsIds { get; init; }
    public string[] TokensToReturn { get; init; }
}
