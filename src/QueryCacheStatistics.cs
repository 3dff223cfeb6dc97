/*
 * Immutable snapshot of query-cache counters: the positional fields hold the core totals, while
 * the init-only properties add breakdowns that stay zero unless set.
 */
namespace Cyriren.SearchEngine;

public sealed record QueryCacheStatistics(
    int Entries,
    int ReadyEntries,
    long EstimatedBytes,
    long Hits,
    long Misses,
    long Builds,
    long Evictions,
    long RejectedBuilds,
    bool SourceSupported)
{
    public long SourceReads { get; init; }
    public long BuildCountReads { get; init; }
    public long BuildSearchReads { get; init; }
    public long BuildLoadReads { get; init; }
    public long SuccessfulBuilds { get; init; }
    public long WarmHits { get; init; }
    public long BuildThenHits { get; init; }
    public long LogErrors { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so a snapshot made without event counts still has a readable
    /// Events map.
    /// </summary>
    public IReadOnlyDictionary<QueryCacheEventKind, long> Events { get; init; } =
        new Dictionary<QueryCacheEventKind, long>();
}
