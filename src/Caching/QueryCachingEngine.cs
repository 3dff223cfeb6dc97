/*
 * Wraps an ISearchEngine and answers reads from in-memory snapshots of the documents matched by a
 * fixed list of configured queries, with one snapshot per query and holder profile, and falls back
 * to the wrapped engine whenever a request cannot be served that way. A read that passes the
 * safety checks looks for a configured query that its own query implies. It then reuses a built
 * snapshot or builds one through count, search and load calls on the source, and replays the
 * request against that snapshot's engine. Writes run the source operation under the write side of
 * an async reader-writer lock, then either patch the affected snapshots from the committed
 * document state or drop every entry. All entries share one dictionary guarded by a monitor, a
 * byte estimate and counters, and they are trimmed on access and by a periodic timer for idleness,
 * lifetime, entry count and size.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;
using Cyriren.SearchEngine.ScalarTokens;

namespace Cyriren.SearchEngine.Caching;
using Cyriren.SearchEngine.Api;

// Exact, immutable document cache.
internal sealed class QueryCachingEngine : ISearchEngine
{
    /// <summary>
    /// The meter is static and shared by every instance, so each recording is tagged with the index
    /// name to tell instances apart.
    /// </summary>
    private static readonly Meter Meter = new("Cyriren.SearchEngine.QueryCache", "1.0");
    private static readonly Counter<long> EventsMeter = Meter.CreateCounter<long>("querycache.events");
    private static readonly Histogram<double> BuildTime = Meter.CreateHistogram<double>("querycache.build.duration", "ms");

    /// <summary>
    /// Selects what Write does after the source change: Upsert, Patch and Delete can refresh
    /// snapshots in place, while Invalidate always ends in dropping every entry.
    /// </summary>
    private enum ChangeKind { Invalidate, Upsert, Patch, Delete }

    /// <summary>
    /// One cache slot per pair of configured-query position and holder profile key; Snapshot stays
    /// null until a build publishes one, and Build holds the single in-flight build that concurrent
    /// readers share.
    /// </summary>
    private sealed class Entry
    {
        public required (int Query, string Profile) Key;
        public required Guid[] Holders;
        public required DateTimeOffset Created;
        public DateTimeOffset Used, RetryAfter;
        public int Failures;
        public QueryCacheSnapshot? Snapshot;
        public Lazy<Task<QueryCacheSnapshot?>>? Build;
        /// <summary>
        /// Fixed cost charged against the byte budget before any snapshot exists; for example,
        /// three holders give 512 + 3 × 96 = 800 bytes.
        /// </summary>
        public long MetadataBytes => 512 + Holders.Length * 96L;
    }

    /// <summary>
    /// The timer callback goes through a weak reference so the timer does not keep the engine
    /// alive; once the engine has been collected, the next tick disposes the timer.
    /// </summary>
    private sealed class Sweep(QueryCachingEngine owner)
    {
        private readonly WeakReference<QueryCachingEngine> _owner = new(owner);
        /// <summary>
        /// Assigned after construction because the timer is created with this object as its state.
        /// </summary>
        public ITimer? Timer;
        public void Tick() { if (_owner.TryGetTarget(out var o)) o.Trim(); else Timer?.Dispose(); }
    }

    private readonly ISearchEngine _source;
    private readonly IQueryCacheSource? _capability;
    /// <summary>
    /// Reads hold the read side for their whole operation, and writes and Reset take the write
    /// side, so a mutation and its snapshot refresh do not interleave with a cached read.
    /// </summary>
    private readonly AsyncReaderWriterLock _access = new();
    /// <summary>
    /// Guards _entries, _bytes, _evictions, _rejections and the per-entry fields; C# lock is
    /// reentrant, so Trim and Remove are called while it is already held.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<(int Query, string Profile), Entry> _entries = [];
    private readonly string _indexName;
    private readonly Query[] _queries;
    private readonly string[] _tokenNames;
    /// <summary>
    /// Only token names whose main value type is not Text; a query, returned token or sort token
    /// outside this set makes a request uncacheable.
    /// </summary>
    private readonly HashSet<string> _safeTokens;
    private readonly QueryCacheOptions _options;
    private readonly SemaphoreSlim _buildSlots;
    private readonly ConcurrentDictionary<QueryCacheEventKind, long> _events = new();
    /// <summary>
    /// _bytes, _evictions and _rejections change only under _sync, while the other counters are
    /// updated with Interlocked and are also touched outside it.
    /// </summary>
    private long _revision, _bytes, _hits, _misses, _builds, _evictions, _rejections;
    private long _sourceReads, _countReads, _searchReads, _loadReads, _successfulBuilds, _warmHits, _buildThenHits, _logErrors;

    /// <summary>
    /// Maintenance and warmup bypass the cache and do not invalidate it.
    /// </summary>
    public Task<MaintainResponse> Maintain(MaintainRequest request, CancellationToken cancellationToken = default)
        => _source.Maintain(request, cancellationToken);

    public Task<WarmupWorkingSetResponse> WarmupWorkingSet(WarmupWorkingSetRequest request, CancellationToken cancellationToken = default)
        => _source.WarmupWorkingSet(request, cancellationToken);

    /// <summary>
    /// Binds the adapter to the index, validates the options, fixes the cacheable token set and the
    /// list of configured queries, and starts the sweep timer; the array position of each query
    /// becomes part of the entry key.
    /// </summary>
    internal QueryCachingEngine(ISearchEngine source, string indexName, IEnumerable<ITokenDefinition> definitions,
                                ISearchEngineOptions options, SearchIndex index)
    {
        _source = source;
        _capability = source as IQueryCacheSource;
        _indexName = indexName;
        (source as IQueryCacheAdapter)?.BindQueryCache(indexName);
        _options = options.QueryCache;
        _options.Validate();
        _safeTokens = definitions.Where(d => d.MainValueType is not ValueType.Text).Select(d => d.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _tokenNames = [.. _safeTokens];
        // A query whose variables resolve to null is cached as the always-true query; Distinct
        // after normalization keeps two spellings of one query from occupying two slots.
        _queries = [.. options.CachedQueries.Select(q => ScalarStorage.Normalize(q.ResolveVariables(index) ?? Query.AllwaysQuery)).Distinct()];
        // Build takes a slot without waiting, so builds beyond MaxConcurrentBuilds are rejected as
        // Busy instead of queueing.
        _buildSlots = new(_options.MaxConcurrentBuilds);
        // Starting from the source's current revision means the first CheckRevision does not clear
        // anything.
        _revision = _capability?.QueryCacheRevision ?? 0;
        var sweep = new Sweep(this);
        sweep.Timer = _options.TimeProvider.CreateTimer(state => ((Sweep)state!).Tick(), sweep,
            _options.SweepInterval, _options.SweepInterval);
    }

    /// <summary>
    /// Without a capability source that reports snapshot support, every read is forwarded and
    /// writes skip the lock.
    /// </summary>
    private bool Supported => _capability?.SupportsQueryCacheSnapshots == true;
    private DateTimeOffset Now => _options.TimeProvider.GetUtcNow();
    /// <summary>
    /// A null name, meaning no sort token, counts as safe.
    /// </summary>
    private bool SafeToken(string? name) => name is null || _safeTokens.Contains(name);

    /// <summary>
    /// All four checks must pass: the adapter, if any, accepts the query; the query policy accepts
    /// it over the safe tokens; every requested token is safe; and the sort token is safe or
    /// absent.
    /// </summary>
    private bool Safe(Query query, IEnumerable<string?>? tokens = null, string? sort = null)
    {
        var adapter = _source as IQueryCacheAdapter;
        return (adapter is null || adapter.CanCacheQuery(query)) &&
            QueryCachePolicy.Safe(query, _safeTokens.Contains) &&
            (tokens?.All(_safeTokens.Contains) ?? true) && SafeToken(sort);
    }

    private bool Compatible(object? request)
    {
        var adapter = _source as IQueryCacheAdapter;
        return adapter is null || adapter.CanCacheOperation(request);
    }

    /// <summary>
    /// Sorting and removing duplicates makes the profile independent of order, so holders [B, A, A]
    /// and [A, B] produce the same key.
    /// </summary>
    private static Guid[] Profile(IEnumerable<Guid>? holders)
        => [.. (holders ?? []).Distinct().Order()];

    private static string Key(Guid[] holders) => string.Join(',', holders);

    /// <summary>
    /// Built under _sync so the entry count, warm count, bytes and eviction and rejection totals
    /// come from one moment; the Interlocked counters are read one by one, and Events is copied so
    /// later increments do not show through.
    /// </summary>
    internal QueryCacheStatistics Statistics
    {
        get
        {
            lock (_sync)
                return new(_entries.Count, _entries.Values.Count(e => e.Snapshot is not null),
                    _bytes, Interlocked.Read(ref _hits), Interlocked.Read(ref _misses),
                    Interlocked.Read(ref _builds), _evictions, _rejections, Supported)
                {
                    SourceReads = Interlocked.Read(ref _sourceReads),
                    BuildCountReads = Interlocked.Read(ref _countReads),
                    BuildSearchReads = Interlocked.Read(ref _searchReads),
                    BuildLoadReads = Interlocked.Read(ref _loadReads),
                    SuccessfulBuilds = Interlocked.Read(ref _successfulBuilds),
                    WarmHits = Interlocked.Read(ref _warmHits),
                    BuildThenHits = Interlocked.Read(ref _buildThenHits),
                    LogErrors = Interlocked.Read(ref _logErrors),
                    Events = new Dictionary<QueryCacheEventKind, long>(_events)
                };
        }
    }

    /// <summary>
    /// With null holders every entry is removed; otherwise only entries whose profile key matches
    /// the normalized holders are removed. Taking the write lock first waits for cached reads that
    /// are in progress.
    /// </summary>
    internal async Task Reset(IEnumerable<Guid>? holders, CancellationToken ct)
    {
        var key = holders is null ? null : Key(Profile(holders));
        await _access.EnterWriteLock(ct);
        Report(QueryCacheEventKind.Reset);
        try
        {
            lock (_sync)
                foreach (var entry in _entries.Values.Where(e => key is null || e.Key.Profile == key).ToArray())
                    Remove(entry);
        }
        finally { _access.ReleaseWriteLock(); }
    }

    /// <summary>
    /// Removing an entry that is no longer in the dictionary does nothing, so a second Remove of
    /// the same entry neither subtracts its bytes twice nor counts another eviction.
    /// </summary>
    private void Remove(Entry entry)
    {
        if (!_entries.Remove(entry.Key)) return;
        _bytes -= entry.MetadataBytes + (entry.Snapshot?.EstimatedBytes ?? 0);
        _evictions++;
    }

    /// <summary>
    /// Either limit expires an entry: idle time since last use or total age since creation.
    /// </summary>
    private bool Expired(Entry entry, DateTimeOffset now)
        => now - entry.Used >= _options.IdleTimeout || now - entry.Created >= _options.AbsoluteLifetime;

    /// <summary>
    /// Expired entries go first, then the least recently used entries are evicted one at a time
    /// until both the entry count and the byte estimate are within limits. Runs from the timer,
    /// from the read and write paths, and after each insert or publish.
    /// </summary>
    internal void Trim()
    {
        lock (_sync)
        {
            var now = Now;
            foreach (var entry in _entries.Values.Where(e => Expired(e, now)).ToArray())
            {
                Report(QueryCacheEventKind.Expired, entry);
                Remove(entry);
            }
            while (_entries.Count > _options.MaxEntries || _bytes > _options.MaxEstimatedBytes)
            {
                var oldest = _entries.Values.MinBy(e => e.Used)!;
                Report(QueryCacheEventKind.Capacity, oldest);
                Remove(oldest);
            }
        }
    }

    /// <summary>
    /// Any difference from the last seen source revision, upward or downward, discards all entries,
    /// because snapshots built against another state no longer match the source.
    /// </summary>
    private void CheckRevision()
    {
        var revision = _capability?.QueryCacheRevision ?? 0;
        lock (_sync)
            if (_revision != revision)
            {
                Report(QueryCacheEventKind.SourceChanged);
                foreach (var entry in _entries.Values.ToArray()) Remove(entry);
                _revision = revision;
            }
    }

    /// <summary>
    /// Returns null when no cached snapshot can serve the query, and the caller then reads from the
    /// source.
    /// </summary>
    private async Task<QueryCacheSnapshot?> Get(Query query, Guid[] holders)
    {
        if (!Supported) return null;
        CheckRevision();
        Trim();
        var profile = Profile(holders);
        var profileKey = Key(profile);
        // A covering query must select a superset of the requested documents.
        var candidates = Enumerable.Range(0, _queries.Length)
            .Where(i => Safe(_queries[i]) && QueryCachePolicy.Implies(query, _queries[i])).ToArray();
        // There is no early return here: with no candidates, both the warm lookup and the build
        // loop find nothing and null is returned.
        if (candidates.Length == 0) Report(QueryCacheEventKind.NoCoveringQuery);

        lock (_sync)
        {
            // Among covering snapshots that are already built, the one with the fewest documents
            // is chosen as the tightest superset; for example, if two covering snapshots hold 40
            // and 10,000 documents, the 40-document one is used.
            var warm = candidates.Select(i => _entries.GetValueOrDefault((i, profileKey)))
                .Where(e => e?.Snapshot is not null).MinBy(e => e!.Snapshot!.Documents.Count);
            if (warm is not null)
            {
                warm.Used = Now;
                Interlocked.Increment(ref _warmHits);
                Report(QueryCacheEventKind.WarmHit, warm);
                return warm.Snapshot;
            }
        }

        // Builds prefer a configured query equal to the request, then the candidate that implies
        // the most other candidates, which is the narrowest one. If a build is deferred or returns
        // null, the next candidate is tried.
        foreach (var selected in candidates.OrderByDescending(i => _queries[i].Equals(query ?? Query.AllwaysQuery))
            .ThenByDescending(i => candidates.Count(j => QueryCachePolicy.Implies(_queries[i], _queries[j]))))
        {
            Lazy<Task<QueryCacheSnapshot?>> build;
            lock (_sync)
            {
                var key = (selected, profileKey);
                if (!_entries.TryGetValue(key, out var e))
                {
                    // A new entry is charged its metadata bytes at once; if even that exceeds the
                    // total budget, caching is abandoned for this request.
                    e = new() { Key = key, Holders = profile, Created = Now, Used = Now };
                    if (e.MetadataBytes > _options.MaxEstimatedBytes) return null;
                    // Trim here can evict other entries to make room.
                    _entries.Add(key, e); _bytes += e.MetadataBytes; Trim();
                }
                e.Used = Now;
                if (e.Snapshot is not null)
                {
                    Interlocked.Increment(ref _warmHits);
                    Report(QueryCacheEventKind.WarmHit, e);
                    return e.Snapshot;
                }
                // Entries that failed recently are skipped until RetryAfter passes; permanent
                // rejections set it to the maximum date, so those entries stay skipped until they
                // are evicted or expire.
                if (e.RetryAfter > Now)
                {
                    Report(QueryCacheEventKind.RetryDeferred, e);
                    continue;
                }
                var selectedEntry = e;
                // ExecutionAndPublication makes concurrent readers of the same entry await one
                // shared build task instead of starting several.
                build = e.Build ??= new(() => Build(selectedEntry), LazyThreadSafetyMode.ExecutionAndPublication);
            }
            // The build is awaited outside _sync so other readers and the timer are not blocked
            // during source calls.
            if (await build.Value is { } snapshot)
            {
                Interlocked.Increment(ref _buildThenHits);
                Report(QueryCacheEventKind.BuildThenHit);
                return snapshot;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a snapshot in three source steps: count the matches, fetch their IDs, then load those
    /// documents with terms. Any failed check rejects the build and returns null. The revision is
    /// read before the first call and compared after the snapshot is created, so a change that
    /// lands during the build discards the result.
    /// </summary>
    private async Task<QueryCacheSnapshot?> Build(Entry entry)
    {
        // Returns before the try, so the finally never releases a slot that was not taken.
        if (!await _buildSlots.WaitAsync(0)) return Reject(entry, QueryCacheEventKind.Busy, _options.BusyRetryDelay);
        using var timeout = new CancellationTokenSource(_options.BuildTimeout, _options.TimeProvider);
        var started = Stopwatch.GetTimestamp();
        try
        {
            Interlocked.Increment(ref _builds);
            Report(QueryCacheEventKind.BuildStarted, entry);
            var revision = _capability!.QueryCacheRevision;
            Interlocked.Increment(ref _sourceReads); Interlocked.Increment(ref _countReads);
            // WaitAsync with the timeout token ends the wait when the timeout fires, even if the
            // source call does not observe the token.
            var count = (await _source.CountDocuments(new()
            {
                IndexName = _indexName, Holders = entry.Holders, QueryExpression = _queries[entry.Key.Query].ToString()
            }, timeout.Token).WaitAsync(timeout.Token)).DocumentsCount;
            // A negative count is treated as an incomplete answer and is rejected permanently.
            if (count < 0) return Reject(entry, QueryCacheEventKind.IncompleteSnapshot);
            if (count > _options.MaxDocumentsPerEntry) return Reject(entry, QueryCacheEventKind.DocumentLimit);

            Guid[] ids = [];
            if (count > 0)
            {
                Interlocked.Increment(ref _sourceReads); Interlocked.Increment(ref _searchReads);
                // Asking for one more document than the limit lets a result that grew past the
                // limit after counting be detected.
                var searched = await _source.SearchDocuments(new()
                {
                    IndexName = _indexName, Holders = entry.Holders, QueryExpression = _queries[entry.Key.Query].ToString(),
                    Count = _options.MaxDocumentsPerEntry + 1
                }, timeout.Token).WaitAsync(timeout.Token);
                ids = [.. searched.Documents.Select(d => d.Id)];
            }
            if (ids.Length > _options.MaxDocumentsPerEntry) return Reject(entry, QueryCacheEventKind.DocumentLimit);
            // A mismatch between the count and the fetched IDs means the source changed between
            // the two calls, so the entry may retry immediately.
            if (ids.Length != count) return Reject(entry, QueryCacheEventKind.SourceChanged, TimeSpan.Zero);

            // One extra Guid.Empty record is requested along with the matched IDs, so a complete
            // load must return exactly ids.Length + 1 documents.
            var documents = await Load([.. ids.Append(Guid.Empty).Distinct()], entry.Holders, timeout.Token);
            if (documents is null || documents.Length != ids.Length + 1) return Reject(entry, QueryCacheEventKind.IncompleteSnapshot);
            if (!Fits(documents)) return Reject(entry, QueryCacheEventKind.MemoryLimit);
            var snapshot = await QueryCacheSnapshot.Create(documents, _tokenNames, _source as IQueryCacheAdapter);
            // The timeout is checked again after snapshot creation because Create receives no
            // token.
            if (timeout.IsCancellationRequested) return Reject(entry, QueryCacheEventKind.BuildTimeout);
            if (revision != _capability.QueryCacheRevision) return Reject(entry, QueryCacheEventKind.SourceChanged, TimeSpan.Zero);
            Publish(entry, snapshot);
            // A successful build resets the backoff exponent used by Reject.
            entry.Failures = 0;
            Interlocked.Increment(ref _successfulBuilds);
            Report(QueryCacheEventKind.BuildSucceeded, entry, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return snapshot;
        }
        catch (OperationCanceledException) { return Reject(entry, QueryCacheEventKind.BuildTimeout); }
        catch (QueryCacheCapacityException) { return Reject(entry, QueryCacheEventKind.MemoryLimit); }
        catch { return Reject(entry, QueryCacheEventKind.BuildError); }
        finally { _buildSlots.Release(); }
    }

    /// <summary>
    /// A single snapshot is held to whichever budget is tighter, the per-entry limit or the
    /// whole-cache limit.
    /// </summary>
    private bool Fits(IEnumerable<DocumentInfo> documents)
        => QueryCacheSnapshot.Estimate(documents) <= Math.Min(_options.MaxEntryEstimatedBytes, _options.MaxEstimatedBytes);

    /// <summary>
    /// Clearing Build lets a later reader start a fresh build once RetryAfter passes.
    /// DocumentLimit, MemoryLimit and IncompleteSnapshot are permanent; other reasons wait the
    /// given delay or an exponential backoff. With a 100 ms base and a 5 s cap, failures 0, 1 and 2
    /// wait 100, 200 and 400 ms. An explicit delay skips the right side of ??, so Busy and
    /// SourceChanged do not advance Failures.
    /// </summary>
    private QueryCacheSnapshot? Reject(Entry entry, QueryCacheEventKind reason, TimeSpan? retryDelay = null)
    {
        lock (_sync)
        {
            _rejections++; entry.Build = null;
            var permanent = reason is QueryCacheEventKind.DocumentLimit or QueryCacheEventKind.MemoryLimit or QueryCacheEventKind.IncompleteSnapshot;
            var delay = retryDelay ?? TimeSpan.FromMilliseconds(Math.Min(_options.MaxTransientRetryDelay.TotalMilliseconds,
                _options.TransientRetryDelay.TotalMilliseconds * Math.Pow(2, Math.Min(entry.Failures++, 10))));
            entry.RetryAfter = permanent ? DateTimeOffset.MaxValue : Now + delay;
        }
        Report(reason, entry);
        return null;
    }

    /// <summary>
    /// Publishes only if this exact entry object is still in the dictionary; if the entry was
    /// evicted or replaced during the build, the snapshot is dropped. The old snapshot's estimate
    /// is swapped for the new one before trimming.
    /// </summary>
    private void Publish(Entry entry, QueryCacheSnapshot snapshot)
    {
        lock (_sync)
        {
            if (!_entries.TryGetValue(entry.Key, out var current) || !ReferenceEquals(entry, current)) return;
            _bytes -= entry.Snapshot?.EstimatedBytes ?? 0;
            entry.Snapshot = snapshot; entry.Build = null;
            _bytes += snapshot.EstimatedBytes; Trim();
        }
    }

    /// <summary>
    /// Loads IDs in batches of LoadBatchSize, and an adapter also receives the byte budget. Any
    /// document that is not complete for caching makes the whole load return null. The running
    /// total is checked after each batch and throws a capacity exception, which Build turns into a
    /// MemoryLimit rejection.
    /// </summary>
    private async Task<DocumentInfo[]?> Load(Guid[] ids, Guid[] holders, CancellationToken ct = default)
    {
        var result = new List<DocumentInfo>();
        foreach (var batch in ids.Chunk(_options.LoadBatchSize))
        {
            var request = new LoadDocumentsRequest
            {
                IndexName = _indexName, Holders = holders,
                DocumentsIds = batch, TokensToReturn = _tokenNames, WithTerms = true
            };
            Interlocked.Increment(ref _sourceReads); Interlocked.Increment(ref _loadReads);
            var documents = (_source as IQueryCacheAdapter) is { } adapter
                ? await adapter.LoadQueryCacheDocuments(request, ct,
                    Math.Min(_options.MaxEntryEstimatedBytes, _options.MaxEstimatedBytes)).WaitAsync(ct)
                : (await _source.LoadDocuments(request, ct).WaitAsync(ct)).Documents;
            if (documents.Any(d => !QueryCacheSnapshot.Complete(d, _source is IQueryCacheAdapter))) return null;
            result.AddRange(documents);
            if (!Fits(result)) throw new QueryCacheCapacityException();
        }
        return [.. result];
    }

    /// <summary>
    /// Shared read path for every query operation: operation is called either with the source and
    /// the caller's index name or with the snapshot's engine and its internal index name. A
    /// non-null loadIds switches to a lookup-only mode that never builds.
    /// </summary>
    private async Task<T> Read<T>(string indexName, Query query, Guid[] holders, bool safe,
                                  Func<ISearchEngine, string, Task<T>> operation, CancellationToken ct,
                                  Guid[]? loadIds = null, object? request = null)
    {
        holders = ProfileHelper.Normalize(holders);
        // The reported miss reason is chosen in a fixed order: cache disabled, other index,
        // request options, query rejected by the adapter, and then any remaining unsafe query or
        // token.
        if (!safe || !Supported || !indexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _misses); Interlocked.Increment(ref _sourceReads);
            Report(!Supported ? QueryCacheEventKind.Disabled :
                   !indexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase) ? QueryCacheEventKind.DifferentIndex :
                   request is not null && !Compatible(request) ? QueryCacheEventKind.OperationOptionsNotCacheable :
                   _source is IQueryCacheAdapter adapter && !adapter.CanCacheQuery(query) ? QueryCacheEventKind.UnsafeQuery :
                   QueryCacheEventKind.UnsafeOptions);
            return await operation(_source, indexName);
        }
        await _access.EnterReadLock(ct);
        try
        {
            QueryCacheSnapshot? snapshot;
            // A load is served from any built snapshot of the same profile that already contains
            // every requested ID, whichever configured query it belongs to; if none qualifies, the
            // request goes to the source.
            if (loadIds is not null)
            {
                CheckRevision(); Trim();
                var key = Key(Profile(holders));
                lock (_sync)
                {
                    var entry = _entries.Values.FirstOrDefault(e => e.Key.Profile == key && e.Snapshot is { } s && loadIds.All(s.Documents.ContainsKey));
                    snapshot = entry?.Snapshot;
                    if (entry is not null)
                    {
                        entry.Used = Now;
                        Interlocked.Increment(ref _warmHits);
                        Report(QueryCacheEventKind.WarmHit, entry);
                    }
                    else Report(QueryCacheEventKind.LoadNotCovered);
                }
            }
            else snapshot = await Get(query, holders);
            // Cancellation is checked after a possibly long build and before the operation runs.
            ct.ThrowIfCancellationRequested();
            if (snapshot is null) { Interlocked.Increment(ref _misses); Interlocked.Increment(ref _sourceReads); return await operation(_source, indexName); }
            Interlocked.Increment(ref _hits);
            // The read lock stays held until this replay finishes, so a write waits for it.
            return await operation(snapshot.Engine, "query-cache.1");
        }
        finally { _access.ReleaseReadLock(); }
    }

    /// <summary>
    /// Runs a source mutation under the write lock and then keeps snapshots in line with it.
    /// Snapshots are refreshed in place only when the source revision advanced by exactly one
    /// during the call. Any other jump, a throwing action, a throwing refresh, or a revision move
    /// during the refresh clears every entry.
    /// </summary>
    private async Task<T> Write<T>(Func<Task<T>> action, Guid[] ids, CancellationToken ct,
        ChangeKind kind = ChangeKind.Invalidate, Func<Task<QueryCacheMutationResult<T>>>? capture = null)
    {
        if (!Supported) return await action();
        await _access.EnterWriteLock(ct);
        try
        {
            CheckRevision(); Trim();
            var needsCapture = false;
            // Captured state is only requested when some snapshot exists that could be refreshed.
            lock (_sync) needsCapture = _entries.Values.Any(e => e.Snapshot is not null);
            var before = _capability?.QueryCacheRevision ?? 0;
            Api.QueryCacheDocument[]? committed = null;
            T result;
            try
            {
                // Capture runs only for upserts or patches of 1 to MaxDocumentsPerEntry IDs
                // without Guid.Empty; it performs the mutation itself and returns the committed
                // documents together with the response.
                if (needsCapture && kind is ChangeKind.Upsert or ChangeKind.Patch &&
                    capture is not null && ids.Length > 0 && ids.Length <= _options.MaxDocumentsPerEntry &&
                    !ids.Contains(Guid.Empty))
                {
                    var captured = await capture();
                    (result, committed) = (captured.Response, captured.Documents);
                }
                else result = await action();
            }
            catch { Clear(); throw; }
            var after = _capability?.QueryCacheRevision ?? 0;
            try
            {
                // For example, before 7 and after 8 allows a refresh, while after 7 or after 9
                // clears every entry.
                if (after != before + 1) Clear();
                else if (ids.Length > 0 || kind == ChangeKind.Invalidate)
                {
                    if (kind == ChangeKind.Delete) await Refresh(ids, []);
                    else if (committed is not null && (kind == ChangeKind.Patch ||
                             (kind == ChangeKind.Upsert && committed.Length == ids.Length))) await Refresh(ids, committed);
                    else Clear();
                }
                if (_capability?.QueryCacheRevision != after) Clear();
            }
            catch { Clear(); }
            // Recording the post-write revision keeps the next CheckRevision from clearing entries
            // that this write already refreshed.
            _revision = after;
            return result;
        }
        finally { _access.ReleaseWriteLock(); }
    }

    private void Clear()
    {
        Report(QueryCacheEventKind.Invalidated);
        lock (_sync) foreach (var entry in _entries.Values.ToArray()) Remove(entry);
    }

    /// <summary>
    /// Applies committed documents to every built snapshot without rebuilding it. Deletes pass no
    /// committed documents, so nothing matches and the IDs are only removed.
    /// </summary>
    private async Task Refresh(Guid[] ids, Api.QueryCacheDocument[] committed)
    {
        Trim();
        Entry[] entries;
        lock (_sync) entries = [.. _entries.Values.Where(e => e.Snapshot is not null)];
        if (entries.Length == 0 || ids.Length == 0) return;
        // Guid.Empty among the IDs, as CreateIndex and DropIndex pass it, or more IDs than an
        // entry may hold, clears every entry.
        if (ids.Contains(Guid.Empty) || ids.Length > _options.MaxDocumentsPerEntry)
        {
            Clear();
            return;
        }
        // Refresh only replaces documents listed in the IDs, so other cached documents that carry
        // a changed token would keep its old values; the cache is cleared instead.
        if (_source is IQueryCacheAdapter &&
            SharedTokenChanged(entries, committed))
        {
            Clear();
            return;
        }
        var revision = _capability!.QueryCacheRevision;
        var expected = ids.ToHashSet();
        var changes = committed.Select(d => new QueryCacheProjection(d, _source is IQueryCacheAdapter)).ToArray();
        // The exception is caught by Write, which then clears every entry.
        if (changes.Any(d => !expected.Contains(d.Id)) ||
            changes.Select(d => d.Id).Distinct().Count() != changes.Length)
            throw new InvalidDataException("Unexpected IDs in committed cache state.");

        // Refreshes share one immutable projection per profile. Each entry keeps its
        // own query snapshot. Probe the changed IDs instead of evaluating every
        // snapshot document per query.
        foreach (var group in entries.GroupBy(e => e.Key.Profile))
        {
            // Projections that do not come out as a DocumentInfo for this profile are dropped by
            // OfType, so for this group those IDs act only as removals.
            var documents = changes.Select(d => d.ForProfile(group.First().Holders)).OfType<DocumentInfo>().ToArray();
            if (!Fits(documents))
            {
                foreach (var entry in group) lock (_sync) Remove(entry);
                continue;
            }
            // A temporary snapshot holding just the changed documents lets each entry's configured
            // query run once over them to find which documents still match.
            var changed = documents.Length == 0 ? null :
                await QueryCacheSnapshot.Create(documents, _tokenNames, _source as IQueryCacheAdapter);
            foreach (var entry in group)
            {
                var matching = changed is null ? [] :
                    (await changed.Engine.SearchDocuments(new() { IndexName = "query-cache.1",
                        QueryExpression = _queries[entry.Key.Query].ToString(), Count = int.MaxValue }, default))
                        .Documents.Select(d => d.Id).ToHashSet();
                // Entries where no changed document matches and none of the IDs was cached are
                // left as they are.
                if (matching.Count == 0 && !ids.Any(entry.Snapshot!.Documents.ContainsKey)) continue;
                var next = new Dictionary<Guid, DocumentInfo>(entry.Snapshot!.Documents);
                foreach (var id in ids) next.Remove(id);
                foreach (var doc in documents) if (matching.Contains(doc.Id)) next[doc.Id] = doc;
                // The Guid.Empty record does not count toward the per-entry document limit.
                if (next.Count - (next.ContainsKey(Guid.Empty) ? 1 : 0) > _options.MaxDocumentsPerEntry || !Fits(next.Values))
                {
                    lock (_sync) Remove(entry);
                    continue;
                }
                var updatedEntry = entry;
                var updated = await entry.Snapshot.Update(next, ids, _tokenNames,
                    Math.Min(_options.MaxEntryEstimatedBytes, _options.MaxEstimatedBytes));
                Publish(updatedEntry, updated);
            }
        }
        if (_capability!.QueryCacheRevision != revision) Clear();
    }

    /// <summary>
    /// Returns true when a token Id present in the committed documents appears in a cached document
    /// with a different value, name or term list. Only the first cached occurrence of each Id is
    /// compared, and if the committed set repeats an Id, the last occurrence wins.
    /// </summary>
    private static bool SharedTokenChanged(Entry[] entries, Api.QueryCacheDocument[] committed)
    {
        var current = committed.SelectMany(d => d.Document.Tokens).GroupBy(t => t.Id)
            .ToDictionary(g => g.Key, g => g.Last());
        if (current.Count == 0) return false;
        var seen = new HashSet<long>();
        foreach (var entry in entries)
            foreach (var stored in entry.Snapshot!.Documents.Values.SelectMany(d => d.Tokens))
            {
                if (!current.TryGetValue(stored.Id, out var updated) || !seen.Add(stored.Id)) continue;
                if (stored.ValueId != updated.ValueId || stored.TokenName != updated.TokenName ||
                    stored.StringValue != updated.StringValue || stored.NumberValue != updated.NumberValue ||
                    stored.DecimalValue != updated.DecimalValue || stored.GuidValue != updated.GuidValue ||
                    stored.DateTimeValue != updated.DateTimeValue || !(stored.Terms ?? []).SequenceEqual(updated.Terms ?? []))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Every event is counted in _events first; meter and log failures are swallowed and counted in
    /// _logErrors, so a failing callback does not fail the cache operation.
    /// </summary>
    private void Report(QueryCacheEventKind kind, Entry? entry = null, double? elapsed = null)
    {
        _events.AddOrUpdate(kind, 1, static (_, n) => n + 1);
        try
        {
            if (EventsMeter.Enabled)
                EventsMeter.Add(1, new KeyValuePair<string, object?>("index", _indexName),
                    new KeyValuePair<string, object?>("reason", kind.ToString()));
            if (elapsed is not null && BuildTime.Enabled)
                BuildTime.Record(elapsed.Value, new KeyValuePair<string, object?>("index", _indexName));
            // Hits can be extremely common. Keep metrics/statistics but avoid an
            // unconditional delegate invocation unless an application opts into
            // hit logging or logs another event kind.
            if (_options.LogCacheHits || kind is not (QueryCacheEventKind.WarmHit or QueryCacheEventKind.BuildThenHit))
                _options.Log?.Invoke(new(Now, _indexName, kind, entry?.Key.Query, entry?.Holders.Length, elapsed));
        }
        catch { Interlocked.Increment(ref _logErrors); }
    }

    /// <summary>
    /// For a zero-count search, the first safe covering configured query, in list order rather than
    /// the narrowest-first order Get uses, gets an entry for this profile without a snapshot. If
    /// the entry already exists, only its last-use time is refreshed.
    /// </summary>
    private async Task RegisterEmptyRequest(Query query, Guid[] holders, CancellationToken ct)
    {
        await _access.EnterReadLock(ct);
        try
        {
            CheckRevision(); Trim();
            var normalized = ProfileHelper.Normalize(holders);
            var selected = Enumerable.Range(0, _queries.Length)
                .FirstOrDefault(i => Safe(_queries[i]) && QueryCachePolicy.Implies(query, _queries[i]), -1);
            if (selected >= 0)
                lock (_sync)
                {
                    var key = (selected, Key(normalized));
                    if (!_entries.TryGetValue(key, out var entry))
                    {
                        // Holders gets its own copy of the normalized array.
                        entry = new() { Key = key, Holders = (Guid[])normalized.Clone(), Created = Now, Used = Now };
                        if (entry.MetadataBytes <= _options.MaxEstimatedBytes)
                        {
                            _entries.Add(key, entry); _bytes += entry.MetadataBytes; Trim();
                        }
                    }
                    else entry.Used = Now;
                }
            Report(QueryCacheEventKind.EmptyRequest);
        }
        finally { _access.ReleaseReadLock(); }
    }

    /// <summary>
    /// A zero-count search with an adapter is answered with an empty list after registering the
    /// entry, without calling the source.
    /// </summary>
    public async Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest r, CancellationToken ct = default)
    {
        var query = Query.Parse(r.QueryExpression);
        var safe = Compatible(r) && Safe(query, r.TokensToReturn, r.SortTokenName);
        if (_source is IQueryCacheAdapter && r.Count == 0 && safe &&
            Supported && r.IndexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase))
        {
            await RegisterEmptyRequest(query, r.Holders, ct);
            return new() { Documents = [] };
        }
        return await Read(r.IndexName, query, r.Holders, safe,
            (e, n) => e.SearchDocuments(new()
            {
                IndexName = n, Holders = r.Holders, QueryExpression = r.QueryExpression,
                TokensToReturn = r.TokensToReturn, StartIndex = r.StartIndex, Count = r.Count,
                SortTokenName = r.SortTokenName, SortTokenField = r.SortTokenField,
                SortTokenDirection = r.SortTokenDirection
            }, ct), ct, request: r);
    }

    /// <summary>
    /// A load passes no query, so Safe checks only the returned tokens, and any request asking for
    /// terms always goes to the source.
    /// </summary>
    public Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest r, CancellationToken ct = default)
        => Read(r.IndexName, null!, r.Holders, Compatible(r) && !r.WithTerms && Safe(null!, r.TokensToReturn), (e, n) => e.LoadDocuments(new()
        {
            IndexName = n, Holders = r.Holders, DocumentsIds = r.DocumentsIds,
            TokensToReturn = r.TokensToReturn, WithTerms = r.WithTerms
        }, ct), ct, r.DocumentsIds, r);

    public Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest r, CancellationToken ct = default)
    {
        var query = Query.Parse(r.QueryExpression);
        return Read(r.IndexName, query, r.Holders, Compatible(r) && Safe(query), (e, n) => e.CountDocuments(new()
        {
            IndexName = n, Holders = r.Holders, QueryExpression = r.QueryExpression
        }, ct), ct, request: r);
    }

    public Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest r, CancellationToken ct = default)
    {
        var query = Query.Parse(r.DocumentsFilter);
        return Read(r.IndexName, query, r.Holders, Compatible(r) &&
            Safe(query, r.TokensRequests.Select(t => t.TokenName), null), (e, n) => e.TokensByNames(new()
        { IndexName = n, Holders = r.Holders, TokensRequests = r.TokensRequests, DocumentsFilter = r.DocumentsFilter }, ct), ct, request: r);
    }

    public Task<SearchTokensResponse> SearchTokens(SearchTokensRequest r, CancellationToken ct = default)
    {
        var query = Query.Parse(r.DocumentsFilter);
        return Read(r.IndexName, query, r.Holders, Compatible(r) &&
            Safe(query, r.TokensRequests.Select(t => t.TokenName), null), (e, n) => e.SearchTokens(new()
        { IndexName = n, Holders = r.Holders, TokensRequests = r.TokensRequests, DocumentsFilter = r.DocumentsFilter, Pattern = r.Pattern }, ct), ct, request: r);
    }

    public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest r, CancellationToken ct = default)
    {
        // Ranked groups are combined into an AND of ORs, so a configured query covers the request
        // only if it covers that combined expression.
        Query query = new AndQuery(r.RankedQueryExpressionGroups.Select(g =>
            new OrQuery(g.RankedQueryExpressions.Select(q => Query.Parse(q.QueryExpression)))));
        return Read(r.IndexName, query, r.Holders, Compatible(r) && Safe(query, r.TokensToReturn, r.SortTokenName), (e, n) => e.RankedSearchDocuments(new()
        {
            IndexName = n, Holders = r.Holders, RankedQueryExpressionGroups = r.RankedQueryExpressionGroups,
            Count = r.Count, StartIndex = r.StartIndex, TokensToReturn = r.TokensToReturn,
            SortTokenName = r.SortTokenName, SortTokenField = r.SortTokenField, SortTokenDirection = r.SortTokenDirection
        }, ct), ct, request: r);
    }

    /// <summary>
    /// Index creation and deletion pass Guid.Empty with Invalidate, which ends in clearing every
    /// entry.
    /// </summary>
    public Task<CreateIndexResponse> CreateIndex(CreateIndexRequest r, CancellationToken ct = default)
        => Write(() => _source.CreateIndex(r, ct), [Guid.Empty], ct);
    public Task<DropIndexResponse> DropIndex(DropIndexRequest r, CancellationToken ct = default)
        => Write(() => _source.DropIndex(r, ct), [Guid.Empty], ct);

    public Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest r, CancellationToken ct = default)
        => _source.GetIndexState(r, ct);
    public Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest r, CancellationToken ct = default)
    {
        // Duplicate IDs are removed, so the upsert refresh compares the committed documents
        // against distinct IDs.
        var ids = r.Documents.Select(d => d.Id).Distinct().ToArray();
        // A write to another index name is treated as Invalidate and clears the cache after the
        // source call.
        return Write(() => _source.PutDocuments(r, ct), ids, ct,
            r.IndexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase) ? ChangeKind.Upsert : ChangeKind.Invalidate,
            (_source as IQueryCacheMutationSource) is { } source
                ? () => source.PutDocumentsWithCacheState(r, _tokenNames,
                    Math.Min(_options.MaxEntryEstimatedBytes, _options.MaxEstimatedBytes), ct)
                : null);
    }

    public Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest r, CancellationToken ct = default)
    {
        var ids = r.DocumentsPatches.Select(d => d.Id).Distinct().ToArray();
        return Write(() => _source.PatchDocuments(r, ct), ids, ct,
            r.IndexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase) ? ChangeKind.Patch : ChangeKind.Invalidate,
            (_source as IQueryCacheMutationSource) is { } source
                ? () => source.PatchDocumentsWithCacheState(r, _tokenNames,
                    Math.Min(_options.MaxEntryEstimatedBytes, _options.MaxEstimatedBytes), ct)
                : null);
    }

    /// <summary>
    /// A delete on this index refreshes snapshots by removing the deleted IDs from every entry that
    /// holds them.
    /// </summary>
    public Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest r, CancellationToken ct = default)
        => Write(() => _source.DeleteDocument(r, ct), [r.DocumentId], ct,
            r.IndexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase) ? ChangeKind.Delete : ChangeKind.Invalidate);
    public Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest r, CancellationToken ct = default)
        => Write(() => _source.DeleteDocuments(r, ct), r.DocumentIds.Distinct().ToArray(), ct,
            r.IndexName.Equals(_indexName, StringComparison.OrdinalIgnoreCase) ? ChangeKind.Delete : ChangeKind.Invalidate);
}
