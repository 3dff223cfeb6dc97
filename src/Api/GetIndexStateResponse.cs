/*
 * Reports an index's state: its token names, its current version and one entry per version. Each
 * version entry holds document totals, queued tasks and per-token counts. Every field starts empty
 * or zero, so an unfilled response has no null arrays.
 */
namespace Cyriren.SearchEngine.Api;

public class GetIndexStateResponse
{
    public string IndexName { get; set; } = string.Empty;
    public string[] TokenNames { get; set; } = [];
    public int IndexVersion { get; set; } = 0;
    public IndexVersionState[] Versions { get; set; } = [];
}

public class IndexVersionState
{
    public IndexTokenState[] Tokens { get; set; } = [];
    public int Version { get; set; } = 0;
    public int TotalDocuments { get; set; } = 0;
    public int TasksInProcessingQueue { get; set; } = 0;
}

/// <summary>
/// One token's totals within a single version entry.
/// </summary>
public class IndexTokenState
{
    public string TokenName { get; set; } = string.Empty;
    public int TotalCount { get; set; } = 0;    
    public int TotalLinks { get; set; } = 0;    
}
