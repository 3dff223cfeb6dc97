/*
 * Mirrors search-engine writes from a primary engine to a legacy engine. Each put, patch or delete
 * is applied to the primary first, then queued as a command that a background loop replays against
 * the legacy engine in arrival order. Reads and index administration touch only the primary. One
 * semaphore serialises writes, admin calls and drain cutoffs, and one lock guards the queue, the
 * per-document index, the budgets, the counters and the failure state. A later put trims or drops
 * queued commands for the same documents and inherits their oldest sequence, so DrainAsync can
 * wait for every write accepted before it. After the first failure on either side, further writes,
 * admin calls and drains throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.EngineMigraion;
using Cyriren.SearchEngine.Api;

/// <summary>Primary-authoritative migration dispatcher. Write paths are serialised until primary commits; queue entries record lamport sequence so later whole-document writes can safely supersede obsolete legacy writes, and the background task applies the same stream to the legacy engine.</summary>
internal sealed class MigrationEngine : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// One legacy write waiting in the queue: the cloned request, its byte reservation and a
    /// closure that replays it. In Mutate that closure captures the same object held in Request, so
    /// trimming Request in place changes what the legacy engine receives.
    /// </summary>
    private sealed class Command(
        long sequence,
        string operation,
        string index,
        object request,
        long bytes,
        Func<Task> apply)
    {
        public long Sequence { get; } = sequence;
        public string Operation { get; } = operation;
        public string IndexName { get; } = index;
        /// <summary>
        /// Lower-cased so index names that differ only in case share entries in the per-document
        /// index.
        /// </summary>
        public string IndexKey { get; } = index.ToLowerInvariant();
        public object Request { get; } = request;
        /// <summary>
        /// Settable because trimming a queued request re-estimates its size, and the reservation is
        /// adjusted by the difference.
        /// </summary>
        public long Bytes { get; set; } = bytes;
        public Func<Task> Apply { get; } = apply;

        /// <summary>Document IDs, each mapped to the command's original lamport sequence.</summary>
        public Dictionary<Guid, long> Origins { get; } = DocumentIds(request).Distinct().ToDictionary(id => id, _ => sequence);

        /// <summary>Oldest origin still present, used for migration-completion barriers.</summary>
        public long EarliestSequence { get; private set; } = sequence;

        /// <summary>
        /// Recomputed after ids move between commands; with no ids left it falls back to the
        /// command's own sequence. The command must be out of _outstanding while this changes,
        /// because that set is ordered by it.
        /// </summary>
        public void UpdateEarliest() => EarliestSequence = Origins.Count == 0 ? Sequence : Origins.Values.Min();
    }

    /// <summary>
    /// Only these four request types can be queued; any other throws while the Command is being
    /// constructed.
    /// </summary>
    private static IEnumerable<Guid> DocumentIds(object request) => request switch
    {
        PutDocumentsRequest r => r.Documents.Select(d => d.Id),
        PatchDocumentsRequest r => r.DocumentsPatches.Select(d => d.Id),
        DeleteDocumentsRequest r => r.DocumentIds,
        DeleteDocumentRequest r => [r.DocumentId],
        _ => throw new ArgumentException("Unknown migration command.")
    };

    /// <summary>
    /// Strips the given ids from a queued request in place and returns its new byte estimate. A
    /// single-document delete holds one id, so when it shares that id with an incoming put it loses
    /// all origins and is dropped whole rather than trimmed.
    /// </summary>
    private static long RemoveDocuments(object request, HashSet<Guid> ids) => request switch
    {
        PutDocumentsRequest r => Clear(() => r.Documents = r.Documents.Where(d => !ids.Contains(d.Id)).ToArray(), () => Estimate(r)),
        PatchDocumentsRequest r => Clear(() => r.DocumentsPatches = r.DocumentsPatches.Where(d => !ids.Contains(d.Id)).ToArray(), () => Estimate(r)),
        DeleteDocumentsRequest r when r.DocumentIds.Where(id => !ids.Contains(id)).ToArray() is var remaining =>
            Clear(() => r.DocumentIds = remaining, () => 256L + TextBytes(r.IndexName) + remaining.Length * 192L),
        _ => throw new InvalidOperationException("A single-document delete cannot be partially retained.")
    };

    /// <summary>
    /// Runs the mutation before the estimate so the size is measured on the trimmed request.
    /// </summary>
    private static long Clear(Action clear, Func<long> estimate)
    {
        clear();
        return estimate();
    }

    /// <summary>
    /// Appends a command to the legacy queue and indexes it by (index, id); must run under _sync.
    /// </summary>
    private void EnqueueLocked(Command incoming)
    {
        // Only puts supersede, since a put replaces the whole document; patches and deletes are
        // appended behind earlier writes. Example: put A with ids X and Y is queued at sequence 3,
        // then put B with X arrives at 7; A keeps only Y, B's origin for X becomes 3, and B's
        // EarliestSequence becomes 3.
        if (incoming.Request is PutDocumentsRequest)
        {
            // Drop the obsolete portion of previously acknowledged whole-document writes for the incoming ids.
            HashSet<LinkedListNode<Command>> affected = [];
            foreach (Guid id in incoming.Origins.Keys)
                if (_pendingByDocument.TryGetValue((incoming.IndexKey, id), out HashSet<LinkedListNode<Command>>? nodes))
                    affected.UnionWith(nodes);
            foreach (LinkedListNode<Command> node in affected)
            {
                Command queued = node.Value;
                // Removed before its origins change because the SortedSet orders by
                // EarliestSequence; changing that key while the entry is inside the set would
                // strand it.
                _outstanding.Remove(queued);
                HashSet<Guid> shared = queued.Origins.Keys.Where(incoming.Origins.ContainsKey).ToHashSet();
                foreach (Guid id in shared)
                {
                    // Keeps the oldest sequence for the id, so a drain cutoff that covered the
                    // dropped write now waits for the incoming command instead.
                    incoming.Origins[id] = Math.Min(incoming.Origins[id], queued.Origins[id]);
                    queued.Origins.Remove(id);
                    RemoveIndexEntryLocked(queued.IndexKey, id, node);
                }
                long old = queued.Bytes;
                // Fully superseded: its reservation is returned and it counts as superseded, which
                // keeps the pending figure in Statistics equal to accepted minus applied minus
                // superseded.
                if (queued.Origins.Count == 0)
                {
                    _queue.Remove(node);
                    _reservedCommands--;
                    _reservedBytes -= old;
                    _superseded++;
                }
                else
                {
                    // The request shrinks in place, and the legacy replay uses that same object,
                    // so only the remaining documents reach the legacy engine.
                    queued.Bytes = RemoveDocuments(queued.Request, shared);
                    queued.UpdateEarliest();
                    _outstanding.Add(queued);
                    _reservedBytes -= old - queued.Bytes;
                }
            }
            incoming.UpdateEarliest();
        }
        // The incoming command keeps its own reservation until the worker releases it.
        LinkedListNode<Command> newNode = _queue.AddLast(incoming);
        foreach (Guid id in incoming.Origins.Keys)
        {
            (string, Guid) key = (incoming.IndexKey, id);
            if (!_pendingByDocument.TryGetValue(key, out HashSet<LinkedListNode<Command>>? nodes)) _pendingByDocument.Add(key, nodes = []);
            nodes.Add(newNode);
        }
        _outstanding.Add(incoming);
    }

    /// <summary>
    /// Used when the worker dequeues a node, so later puts no longer treat a command that is
    /// running or finished as supersedable.
    /// </summary>
    private void UnindexLocked(LinkedListNode<Command> node)
    {
        foreach (Guid id in node.Value.Origins.Keys)
            RemoveIndexEntryLocked(node.Value.IndexKey, id, node);
    }

    /// <summary>
    /// A missing key or node is ignored; empty sets are removed so the dictionary holds only
    /// documents that still have queued writes.
    /// </summary>
    private void RemoveIndexEntryLocked(string index, Guid id, LinkedListNode<Command> node)
    {
        (string, Guid) key = (index, id);
        if (!_pendingByDocument.TryGetValue(key, out HashSet<LinkedListNode<Command>>? nodes) || !nodes.Remove(node)) return;
        if (nodes.Count == 0) _pendingByDocument.Remove(key);
    }

    private readonly LinkedList<Command> _queue = new();
    /// <summary>
    /// Maps (lower-cased index, document id) to the queued nodes that still carry that id; entries
    /// leave when the id is superseded or its node is dequeued.
    /// </summary>
    private readonly Dictionary<(string Index, Guid Id), HashSet<LinkedListNode<Command>>> _pendingByDocument = new();
    /// <summary>
    /// Commands not yet finished on the legacy side, including the one being applied, ordered by
    /// oldest origin and then by own sequence; DrainAsync reads Min.
    /// </summary>
    private readonly SortedSet<Command> _outstanding = new(Comparer<Command>.Create((a, b) =>
        a.EarliestSequence.CompareTo(b.EarliestSequence) is var c && c != 0 ? c : a.Sequence.CompareTo(b.Sequence)));
    /// <summary>
    /// Serialises writes, admin calls and drain cutoffs, so each sequence (_accepted + 1) is unique
    /// and queue order matches primary commit order.
    /// </summary>
    private readonly SemaphoreSlim _writes = new(1);
    private readonly object _sync = new();
    private readonly Lazy<ISearchEngine> _primary;
    private readonly Lazy<ISearchEngine> _legacy;
    private readonly MigrationProviderOptions _options;
    private readonly Task _worker;
    /// <summary>
    /// Replaced on every state change; waiters capture the current task under the lock, await it,
    /// then re-check.
    /// </summary>
    private TaskCompletionSource _changed = Signal();
    private TaskCompletionSource _idle = Signal();
    private Task? _dispose;
    /// <summary>
    /// _closing makes Enter refuse new calls; _queueCompleted lets the worker stop once it finds
    /// the queue empty.
    /// </summary>
    private bool _closing, _queueCompleted;
    private int _active;
    /// <summary>
    /// The reserved counters cover commands between Reserve and Release; _accepted counts primary
    /// commits and supplies sequences.
    /// </summary>
    private long _reservedCommands, _reservedBytes, _accepted, _applied, _superseded;
    private MigrationFailure? _failure;

    internal MigrationEngine(Func<ISearchEngine> primary, Func<ISearchEngine> legacy, MigrationProviderOptions options)
    {
        options.Validate();
        _options = options;
        _primary = new Lazy<ISearchEngine>(primary);
        _legacy = new Lazy<ISearchEngine>(legacy);
        _worker = Task.Run(Consume);
        // Runs only when the worker faults, reading its exception so it is observed even if nobody
        // awaits Completion.
        _worker.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Factory runs before the chained constructor, so null or identical engines throw before the
    /// worker starts. Forcing both lazies marks them as created, so disposal covers both unless
    /// LeaveOpen is set.
    /// </summary>
    internal MigrationEngine(ISearchEngine primary, ISearchEngine legacy, MigrationProviderOptions options)
        : this(Factory(primary, legacy), () => legacy, options)
    { _ = _primary.Value; _ = _legacy.Value; }

    private static Func<ISearchEngine> Factory(ISearchEngine primary, ISearchEngine legacy)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(legacy);
        if (ReferenceEquals(primary, legacy)) throw new ArgumentException("Primary and legacy engines must be different.");
        return () => primary;
    }

    internal Task Completion => _worker;
    internal MigrationProviderStatistics Statistics
    {
        // Taken under the lock so the counters form one consistent snapshot.
        get { lock (_sync) return new(_accepted, _applied, _accepted - _applied - _superseded, _reservedBytes, _failure, _superseded); }
    }

    /// <summary>
    /// Registers an active call, which is refused once disposal has begun; disposing the returned
    /// lease ends it.
    /// </summary>
    private Lease Enter()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closing, this);
            _active++;
            return new Lease(this);
        }
    }

    /// <summary>
    /// Completing the old source wakes everyone who captured it; later waiters get the new source
    /// and wait for the next change.
    /// </summary>
    private void PulseLocked()
    {
        TaskCompletionSource old = _changed;
        _changed = Signal();
        old.TrySetResult();
    }

    private void ThrowIfFailedLocked()
    {
        if (_failure != null) throw new MigrationReplicationException(_failure);
    }

    /// <summary>
    /// Only the first failure is kept and reported to Error, outside the lock and with any
    /// exception swallowed. Marking the queue completed lets the worker stop once the queue is
    /// empty.
    /// </summary>
    private void Fail(MigrationFailure failure)
    {
        bool first;
        lock (_sync)
        {
            first = _failure == null;
            _failure ??= failure;
            _queueCompleted = true;
            PulseLocked();
        }
        if (first) try { _options.Error?.Invoke(failure); } catch { }
    }

    /// <summary>
    /// Waits until the command fits both the queue capacity and the byte budget, either of which
    /// may be unset. A request larger than the whole budget, e.g. 900 bytes against 512, is
    /// rejected up front instead of waiting forever. The check subtracts from the budget rather
    /// than adding, so it cannot overflow.
    /// </summary>
    private async Task Reserve(long bytes, CancellationToken ct)
    {
        if (bytes > _options.QueueBytes) throw new ArgumentException("The mutation exceeds the migration queue byte budget. Split the request or increase QueueBytes.");
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            Task change;
            lock (_sync)
            {
                ThrowIfFailedLocked();
                if ((_options.QueueCapacity is not { } capacity || _reservedCommands < capacity)
                    && (_options.QueueBytes is not { } budget || bytes <= budget - _reservedBytes))
                {
                    _reservedBytes = checked(_reservedBytes + bytes);
                    _reservedCommands++;
                    return;
                }
                change = _changed.Task;
            }
            // Woken by any pulse, including worker releases and failures, and then re-checks.
            await change.WaitAsync(ct);
        }
    }

    /// <summary>
    /// The worker passes its command, so drains forget it and successes are counted; Mutate passes
    /// only bytes when the write never reached the queue.
    /// </summary>
    private void Release(long bytes, bool applied = false, Command? command = null)
    {
        lock (_sync)
        {
            if (command != null) _outstanding.Remove(command);
            if (applied) _applied++;
            _reservedCommands--;
            _reservedBytes -= bytes;
            PulseLocked();
        }
    }

    /// <summary>
    /// Applies one write to the primary while holding _writes, then hands its reservation over to a
    /// queued legacy command.
    /// </summary>
    private async Task<T> Mutate<TRequest, T>(
        string operation,
        string index,
        TRequest request,
        Func<TRequest, long> estimate,
        Func<TRequest, TRequest> clone,
        Func<ISearchEngine, TRequest, CancellationToken, Task<T>> apply,
        CancellationToken ct)
    {
        using var _ = Enter();
        await _writes.WaitAsync(ct);
        bool reserved = false;
        long bytes = 0;
        try
        {
            lock (_sync) ThrowIfFailedLocked();
            ISearchEngine primary = _primary.Value, legacy = _legacy.Value;
            if (ReferenceEquals(primary, legacy)) throw new ArgumentException("Primary and legacy engines must be different.");

            // Reserving before the primary write applies backpressure: writers are held until the
            // legacy queue has room, and others queue on _writes meanwhile.
            bytes = estimate(request);
            await Reserve(bytes, ct);
            reserved = true;
            // The legacy copy is queued and the primary gets a copy of that, so neither engine
            // sees the caller's object or the other's copy; both clones set Immediately.
            TRequest legacyRequest = clone(request);
            TRequest primaryRequest = clone(legacyRequest);
            // The sequence equals the value _accepted takes when this command is enqueued. The
            // replay gets no cancellation token, so a caller's cancellation cannot abort it.
            Command command = new(_accepted + 1, operation, index, legacyRequest, bytes, () => apply(legacy, legacyRequest, CancellationToken.None));
            // This is the last point where cancellation leaves both engines untouched.
            ct.ThrowIfCancellationRequested();
            T result;
            try
            {
                result = await apply(primary, primaryRequest, ct);
            }
            catch (Exception ex)
            {
                // A primary failure fails the whole engine, so every later write, admin call and
                // drain throws.
                Fail(new MigrationFailure(MigrationFailureStage.PrimaryWrite, operation, index, _accepted + 1, ex));
                throw;
            }

            lock (_sync)
            {
                // A legacy failure may have arrived during the primary write; this exception is
                // raised with true after the primary has already committed.
                if (_failure != null) throw new MigrationReplicationException(_failure, true);
                if (_queueCompleted) throw new InvalidOperationException("Migration queue unexpectedly closed after primary commit.");
                EnqueueLocked(command);
                _accepted++;
                // The reservation now belongs to the queued command, so the finally block must not
                // release it.
                reserved = false;
                PulseLocked();
            }
            return result;
        }
        finally
        {
            if (reserved) Release(bytes);
            _writes.Release();
        }
    }

    /// <summary>
    /// Replays queued commands one at a time in queue order. A command leaves the queue and the
    /// index before it runs, but stays in _outstanding until Release, so drains still wait for it.
    /// </summary>
    private async Task Consume()
    {
        try
        {
            while (true)
            {
                Command? command = null;
                Task? wait = null;
                lock (_sync)
                {
                    if (_queue.First is { } node) { command = node.Value; _queue.Remove(node); UnindexLocked(node); }
                    else if (_queueCompleted) break;
                    else wait = _changed.Task;
                }
                if (command == null) { await wait!; continue; }
                bool applied = false;
                try { await command.Apply(); applied = true; }
                catch (Exception ex)
                {
                    Fail(new MigrationFailure(MigrationFailureStage.LegacyWrite, command.Operation, command.IndexName, command.Sequence, ex));
                    // A legacy failure ends the loop; the lock only guards the read of _failure,
                    // which holds the first failure recorded.
                    lock (_sync) throw new MigrationReplicationException(_failure!);
                }
                finally { Release(command.Bytes, applied, command); }
            }
            // After a clean exit, a recorded failure such as a primary write error still faults
            // the worker.
            lock (_sync) ThrowIfFailedLocked();
        }
        finally
        {
            // However the loop ends, commands left in the queue give back their reservations and
            // all tracking is cleared. The pulse wakes writers and drains so they see the new
            // state.
            lock (_sync)
            {
                foreach (Command command in _queue) { _reservedCommands--; _reservedBytes -= command.Bytes; }
                _queue.Clear(); _pendingByDocument.Clear(); _outstanding.Clear(); PulseLocked();
            }
        }
    }

    /// <summary>
    /// Waits until each write accepted before the call has reached the legacy engine, or has been
    /// absorbed by a queued put that carries its origin. The cutoff is read under _writes so no
    /// write is half-done; writes continue afterwards. Example: with cutoff 5 and oldest
    /// outstanding origin 3 it waits, and it returns once that is 6 or the set is empty.
    /// </summary>
    internal async Task DrainAsync(CancellationToken ct)
    {
        using var scope = Enter();
        await _writes.WaitAsync(ct);
        long cutoff;
        try { lock (_sync) { ThrowIfFailedLocked(); cutoff = _accepted; } }
        finally { _writes.Release(); }
        while (true)
        {
            Task wait;
            lock (_sync)
            {
                ThrowIfFailedLocked();
                if (_outstanding.Count == 0 || _outstanding.Min!.EarliestSequence > cutoff) return;
                wait = _changed.Task;
            }
            await wait.WaitAsync(ct);
        }
    }

    /// <summary>
    /// Repeated calls return the same task. New calls are refused from here on, and _idle completes
    /// now if no call is active.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_dispose != null) return new ValueTask(_dispose);
            _closing = true;
            if (_active == 0) _idle.TrySetResult();
            _dispose = Task.Run(DisposeCore);
            return new ValueTask(_dispose);
        }
    }

    /// <summary>
    /// Continues only after the last lease ends, so no write can enqueue after the queue is
    /// completed. The worker then replays what is still queued, and each created engine instance is
    /// disposed once, compared by reference.
    /// </summary>
    private async Task DisposeCore()
    {
        await _idle.Task;
        lock (_sync) { _queueCompleted = true; PulseLocked(); }
        List<Exception> errors = [];
        try { await _worker; } catch (Exception ex) { errors.Add(ex); }
        if (!_options.LeaveOpen)
        {
            HashSet<ISearchEngine> engines = new(ReferenceEqualityComparer.Instance);
            if (_primary.IsValueCreated) engines.Add(_primary.Value);
            if (_legacy.IsValueCreated) engines.Add(_legacy.Value);
            foreach (ISearchEngine engine in engines)
                try { if (engine is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync(); else if (engine is IDisposable disposable) disposable.Dispose(); }
                catch (Exception ex) { errors.Add(ex); }
        }
        // A single error is rethrown with its original stack; several are aggregated.
        if (errors.Count == 1) ExceptionDispatchInfo.Capture(errors[0]).Throw();
        if (errors.Count > 1) throw new AggregateException(errors);
    }

    /// <summary>
    /// Reads go only to the primary, without _writes and without a failure check, so they run
    /// alongside writes.
    /// </summary>
    private async Task<T> Read<T>(Func<ISearchEngine, Task<T>> read)
    {
        using var _ = Enter();
        return await read(_primary.Value);
    }

    /// <summary>
    /// Index creation and dropping run only on the primary under _writes; nothing is queued for the
    /// legacy engine.
    /// </summary>
    private async Task<T> Admin<T>(Func<ISearchEngine, Task<T>> action, CancellationToken ct)
    {
        using var _ = Enter();
        await _writes.WaitAsync(ct);
        try
        {
            lock (_sync) ThrowIfFailedLocked();
            return await action(_primary.Value);
        }
        finally { _writes.Release(); }
    }

    public Task<CreateIndexResponse> CreateIndex(CreateIndexRequest r, CancellationToken ct = default) => Admin(e => e.CreateIndex(r, ct), ct);
    public Task<DropIndexResponse> DropIndex(DropIndexRequest r, CancellationToken ct = default) => Admin(e => e.DropIndex(r, ct), ct);
    public Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest r, CancellationToken ct = default) => Read(e => e.GetIndexState(r, ct));
    public Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest r, CancellationToken ct = default) => Read(e => e.SearchDocuments(r, ct));
    public Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest r, CancellationToken ct = default) => Read(e => e.LoadDocuments(r, ct));
    public Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest r, CancellationToken ct = default) => Read(e => e.CountDocuments(r, ct));
    public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest r, CancellationToken ct = default) => Read(e => e.RankedSearchDocuments(r, ct));
    public Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest r, CancellationToken ct = default) => Read(e => e.TokensByNames(r, ct));
    public Task<SearchTokensResponse> SearchTokens(SearchTokensRequest r, CancellationToken ct = default) => Read(e => e.SearchTokens(r, ct));
    public Task<WarmupWorkingSetResponse> WarmupWorkingSet(WarmupWorkingSetRequest r, CancellationToken ct = default) => Read(e => e.WarmupWorkingSet(r, ct));
    public Task<MaintainResponse> Maintain(MaintainRequest r, CancellationToken ct = default) => Read(e => e.Maintain(r, ct));

    public Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken ct = default)
        => Mutate("PutDocuments", request.IndexName, request, Estimate, Clone, (engine, r, token) => engine.PutDocuments(r, token), ct);

    public Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken ct = default)
        => Mutate("PatchDocuments", request.IndexName, request, Estimate, Clone, (engine, r, token) => engine.PatchDocuments(r, token), ct);

    public Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken ct = default)
        => Mutate("DeleteDocument", request.IndexName, request, r => 256 + TextBytes(r.IndexName), Clone, (engine, r, token) => engine.DeleteDocument(r, token), ct);

    /// <summary>
    /// Copies the request so that the estimate can write the ids it counted back as an array
    /// without changing the caller's object.
    /// </summary>
    public Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken ct = default)
    {
        var fixedRequest = new DeleteDocumentsRequest { IndexName = request.IndexName, DocumentIds = request.DocumentIds };
        return Mutate("DeleteDocuments", fixedRequest.IndexName, fixedRequest, r =>
        {
            List<Guid> ids = [];
            long bytes = 256 + TextBytes(r.IndexName);
            // The budget is checked per id, so an oversized request fails while counting. The size
            // is 256, plus the index text, plus 192 per id; with QueueBytes unset, the lifted
            // comparison is false.
            foreach (Guid id in r.DocumentIds)
            {
                bytes = checked(bytes + 192);
                if (bytes > _options.QueueBytes) throw new ArgumentException("Delete request exceeds QueueBytes; split the request.");
                ids.Add(id);
            }
            r.DocumentIds = ids.ToArray();
            return bytes;
        }, Clone, (engine, r, token) => engine.DeleteDocuments(r, token), ct);
    }

    /// <summary>
    /// Copies the document, token, holder and term arrays, so trimming or engine changes to one
    /// copy do not reach the other; Immediately is forced on.
    /// </summary>
    private static PutDocumentsRequest Clone(PutDocumentsRequest r) => new()
    {
        IndexName = r.IndexName,
        Immediately = true,
        Documents = r.Documents.Select(d => new Document
        {
            Id = d.Id, Holders = [.. d.Holders], SourceOrder = d.SourceOrder, SourceCreationTime = d.SourceCreationTime,
            Tokens =
            [.. d.Tokens.Select(t => new Token
            {
                TokenName = t.TokenName, ValueId = t.ValueId, Holders = [.. t.Holders], Terms = t.Terms?.ToArray(),
                GuidValue = t.GuidValue, NumberValue = t.NumberValue, DecimalValue = t.DecimalValue, DateTimeValue = t.DateTimeValue,
                StringValue = t.StringValue, TextValue = t.TextValue, SourceTokenId = t.SourceTokenId
            })]
        }).ToArray()
    };

    /// <summary>
    /// Null holder and token lists stay null; each token patch's Holders array is copied.
    /// </summary>
    private static PatchDocumentsRequest Clone(PatchDocumentsRequest r) => new()
    {
        IndexName = r.IndexName,
        Immediately = true,
        DocumentsPatches = r.DocumentsPatches.Select(d => new DocumentPatch
        {
            Id = d.Id,
            Holders = d.Holders?.ToArray(),
            AddedHolders = d.AddedHolders?.ToArray(),
            RemovedHolders = d.RemovedHolders?.ToArray(),
            Tokens = d.Tokens?.Select(t => new TokenPatch
            {
                Name = t.Name, ValueId = t.ValueId, Holders = [.. t.Holders], Terms = t.Terms?.ToArray(), Guid = t.Guid,
                Number = t.Number, Decimal = t.Decimal, DateTime = t.DateTime, String = t.String, Text = t.Text
            }).ToArray()
        }).ToArray()
    };

    private static DeleteDocumentRequest Clone(DeleteDocumentRequest r) => new() { IndexName = r.IndexName, DocumentId = r.DocumentId, Immediately = true };
    private static DeleteDocumentsRequest Clone(DeleteDocumentsRequest r) => new() { IndexName = r.IndexName, DocumentIds = r.DocumentIds.ToArray(), Immediately = true };

    /// <summary>
    /// Rough sizes: a string costs 32 bytes plus two per UTF-16 char ("books" gives 42); holders
    /// cost 32 plus 16 per Guid, and each term costs 64 plus its text.
    /// </summary>
    private static long TextBytes(string? text) => text == null ? 0 : 32 + text.Length * 2L;
    private static long HoldersBytes(Guid[]? holders) => holders == null ? 0 : 32 + holders.Length * 16L;
    private static long TermsBytes(Term[]? terms) => terms?.Sum(t => 64L + TextBytes(t.Value)) ?? 0;

    /// <summary>
    /// Adds 256 per request, document and token plus their variable parts, with checked sums so
    /// overflow throws. Example: index "books" with one document of two holders and one token
    /// "title" with an empty holder list and string "abc" gives 298, then 320, then 256+42+32+38:
    /// 986 in total.
    /// </summary>
    private static long Estimate(PutDocumentsRequest r)
    {
        long bytes = 256 + TextBytes(r.IndexName);
        foreach (Document d in r.Documents)
        {
            bytes = checked(bytes + 256 + HoldersBytes(d.Holders));
            foreach (Token t in d.Tokens) bytes = checked(bytes + 256 + TextBytes(t.TokenName) + HoldersBytes(t.Holders) + TextBytes(t.StringValue) + TextBytes(t.TextValue) + TermsBytes(t.Terms));
        }
        return bytes;
    }

    /// <summary>
    /// Same shape as the put estimate, also counting added and removed holders; a document patch
    /// may carry no token patches.
    /// </summary>
    private static long Estimate(PatchDocumentsRequest r)
    {
        long bytes = 256 + TextBytes(r.IndexName);
        foreach (DocumentPatch d in r.DocumentsPatches)
        {
            bytes = checked(bytes + 256 + HoldersBytes(d.Holders) + HoldersBytes(d.AddedHolders) + HoldersBytes(d.RemovedHolders));
            if (d.Tokens != null)
                foreach (TokenPatch t in d.Tokens) bytes = checked(bytes + 256 + TextBytes(t.Name) + HoldersBytes(t.Holders) + TextBytes(t.String) + TextBytes(t.Text) + TermsBytes(t.Terms));
        }
        return bytes;
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the source while it holds _sync.
    /// </summary>
    private static TaskCompletionSource Signal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The last lease to end after closing has begun completes _idle, which lets DisposeCore
    /// proceed.
    /// </summary>
    private readonly struct Lease(MigrationEngine owner) : IDisposable
    { public void Dispose() { lock (owner._sync) if (--owner._active == 0 && owner._closing) owner._idle.TrySetResult(); } }
}
