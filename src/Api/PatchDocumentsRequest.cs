/*
 * Request to apply a batch of document patches to one named index.
 */
namespace Cyriren.SearchEngine.Api;

using System.Collections.Generic;

public class PatchDocumentsRequest
{
    public required string IndexName { get; init; }
    public bool Immediately { get; set; } = false;
    /// <summary>
    /// Starts as an empty collection rather than null.
    /// </summary>
    public IReadOnlyCollection<DocumentPatch> DocumentsPatches { get; set; } = [];
}
