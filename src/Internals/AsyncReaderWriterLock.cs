/*
 * Lets many readers or one writer hold a lock across awaits. Both kinds pass through one
 * semaphore: a reader holds it only while it updates the reader count, and a writer keeps it until
 * ReleaseWriteLock, so no new reader gets in while a writer holds it. The first reader opens a
 * task that the last reader completes, and a writer awaits that task before it proceeds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.Internals;

internal class AsyncReaderWriterLock
{
    private readonly SemaphoreSlim _writeSemaphore = new(1);
    private readonly object _readersLock = new();

    private Task _readsTask = Task.CompletedTask;
    private TaskCompletionSource? _readsCompletionSource;
    private int _readersCount;

    public async Task EnterReadLock(CancellationToken cancellation = default)
    {
        await _writeSemaphore.WaitAsync(cancellation);

        lock (_readersLock)
        {
            _readersCount++;

            if (_readersCount == 1)
            {
                // RunContinuationsAsynchronously keeps a waiting writer from resuming inline
                // inside the last reader's ReleaseReadLock call.
                _readsCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _readsTask = _readsCompletionSource.Task;
            }
        }

        _writeSemaphore.Release();
    }

    public async Task EnterWriteLock(CancellationToken cancellation = default)
    {
        await _writeSemaphore.WaitAsync(cancellation);
        try
        {
            // With no readers this task is already complete. On cancellation the semaphore is
            // handed back so other readers and writers are not blocked.
            await _readsTask.WaitAsync(cancellation);
        }
        catch
        {
            _writeSemaphore.Release();
            throw;
        }
    }

    public void ReleaseReadLock()
    {
        TaskCompletionSource? completionSource;

        lock (_readersLock)
        {
            _readersCount--;

            if (_readersCount > 0)
                return;

            // A release without a matching enter resets the count to zero and ends in
            // InvalidOperationException.
            if (_readersCount < 0)
            {
                _readersCount = 0;
                completionSource = null;
            }
            else
            {
                completionSource = _readsCompletionSource;
            }

            _readsCompletionSource = null;
        }

        if (completionSource is null)
            throw new InvalidOperationException("Количество вызовов ReleaseReadLock() превысило количество EnterReadLock()");

        completionSource.SetResult();
    }

    public void ReleaseWriteLock()
    {
        _writeSemaphore.Release();
    }
}
