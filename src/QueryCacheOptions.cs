namespace Cyriren.SearchEngine;

/// <summary>
/// Limits and timings for the query-result cache. Validate must pass before any of these values are
/// used.
/// </summary>
public sealed class QueryCacheOptions
{
    /// <summary>
    /// Maximum number of completed query result entries kept in the in-memory cache.
    /// </summary>
    public int MaxEntries { get; init; } = 2_000;

    /// <summary>
    /// Maximum estimated bytes used by completed query result entries.
    /// </summary>
    public long MaxEstimatedBytes { get; init; } = 4_294_967_296L;

    /// <summary>
    /// Maximum estimated size for one explicit cache build.
    /// </summary>
    public long MaxEntryEstimatedBytes { get; init; } = 134_217_728L;

    /// <summary>
    /// Hard cap for replayed document ids per explicit cache build. There is no unlimited mode.
    /// </summary>
    public int MaxDocumentsPerEntry { get; init; } = 5_000;

    /// <summary>
    /// Preferred number of ids requested per page load.
    /// </summary>
    public int LoadBatchSize { get; init; } = 256;

    /// <summary>
    /// Default number of query execution pipelines allowed per database.
    /// </summary>
    public int MaxConcurrentBuilds { get; init; } = 2;

    /// <summary>
    /// Entries expire after this much time without access, and in any case once AbsoluteLifetime
    /// has passed since creation.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan AbsoluteLifetime { get; init; } = TimeSpan.FromHours(2);
    public TimeSpan SweepInterval { get; init; } = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Wait time before a build that was rejected for exceeding limits is attempted again.
    /// </summary>
    public TimeSpan RejectedEntryRetryDelay { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan BuildTimeout { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Short wait used when all concurrent build slots are taken.
    /// </summary>
    public TimeSpan BusyRetryDelay { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Starting delay for retries after a transient failure; MaxTransientRetryDelay caps how far it
    /// may grow.
    /// </summary>
    public TimeSpan TransientRetryDelay { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan MaxTransientRetryDelay { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Can be replaced so that expiry and retry timing can be tested without real waiting.
    /// </summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
    
    /// <summary>
    /// Optional receiver for cache telemetry events of type <see cref="QueryCacheEvent"/>.
    /// </summary>
    public Action<QueryCacheEvent>? Log { get; init; }

    /// <summary>
    /// Controls hit logging only.
    /// </summary>
    public bool LogCacheHits { get; init; }

    /// <summary>
    /// Rejects any zero or negative limit or interval. int.MaxValue is also refused for
    /// MaxDocumentsPerEntry, which matches the rule that there is no unlimited mode.
    /// </summary>
    internal void Validate()
    {
        if (MaxEntries <= 0
            || MaxEstimatedBytes <= 0
            || MaxEntryEstimatedBytes <= 0
            || MaxDocumentsPerEntry <= 0
            || MaxDocumentsPerEntry == int.MaxValue
            || LoadBatchSize <= 0
            || MaxConcurrentBuilds <= 0
            || IdleTimeout <= TimeSpan.Zero
            || AbsoluteLifetime <= TimeSpan.Zero
            || SweepInterval <= TimeSpan.Zero
            || RejectedEntryRetryDelay <= TimeSpan.Zero
            || BuildTimeout <= TimeSpan.Zero
            || BusyRetryDelay <= TimeSpan.Zero
            || TransientRetryDelay <= TimeSpan.Zero
            || MaxTransientRetryDelay < TransientRetryDelay
            || TimeProvider is null)
        {
            throw new ArgumentException("Query cache limits and expiration intervals must be positive.");
        }
    }
}
