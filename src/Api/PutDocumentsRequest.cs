/*
 * Request to store a batch of whole documents in one named index.
 */
namespace Cyriren.SearchEngine.Api;

using System.Collections.Generic;

public class PutDocumentsRequest
{
    public required string IndexName { get; init; }
    /// <summary>
    /// Defaults to false when the caller does not set it.
    /// </summary>
    public bool Immediately { get; set; } = false;
    public IReadOnlyCollection<Document> Documents { get; set; } = [];
}
