/*
 * Plain request shapes for ranked search, single and batch document removal, and adding or
 * removing document holders; none of them holds logic.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Cyriren.SearchEngine;

public class RankedSearchDocumentsRequest
{
    public Query SearchQuery { get; set; }
    public string[] TokensToReturn { get; set; }
    public SortTokenInfo SortToken { get; set; }
    public int StartIndex { get; set; }
    public int Count { get; set; }
}

public class RemoveDocumentRequest
{
    public Guid DocumentId { get; set; }
    public bool Immediately { get; set; }
}

public class RemoveDocumentsRequest
{
    /// <summary>
    /// Starts as an empty array, so a batch request built without ids has no null list.
    /// </summary>
    public Guid[] DocumentIds { get; set; } = [];
    public bool Immediately { get; set; }
}

public class AddDocumentHoldersRequest
{
    public Guid DocumentId { get; set; }
    /// <summary>
    /// The required modifier makes object initializers set Holders, while DocumentId can stay
    /// Guid.Empty.
    /// </summary>
    public required Guid[] Holders { get; set; }
}

public class RemoveDocumentHoldersRequest
{
    public Guid DocumentId { get; set; }
    public required Guid[] Holders { get; set; }
}
