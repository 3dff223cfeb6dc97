/*
 * Holds a value that is either given up front or produced by an async delegate, with a one-slot
 * semaphore so only one delegate run happens at a time. Once a run succeeds, later callers get its
 * value. A volatile flag lets callers skip the semaphore once the value exists, and the flag is
 * checked again under the semaphore so a caller that waited does not run the delegate a second
 * time. Reset (only when a delegate exists), Dispose and DisposeAsync dispose a value that
 * implements IDisposable and clear the flag, so a delegate-backed instance runs the delegate again
 * on the next GetValue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.Internals;

internal class AsyncLazy<T> : IDisposable, IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<T>>? _getValueDelegate;
    private readonly SemaphoreSlim? _semaphore;

    private volatile bool _isValueCreated;
    private T? _value;

    /// <summary>
    /// No delegate and no semaphore are created, so GetValue always returns from the first flag
    /// check.
    /// </summary>
    public AsyncLazy(T value)
    {
        _isValueCreated = true;
        _value = value;
    }

    public AsyncLazy(Func<CancellationToken, Task<T>> getValueDelegate)
    {
        _getValueDelegate = async (CancellationToken cancellationToken) => { return await getValueDelegate(cancellationToken); };
        _semaphore = new SemaphoreSlim(1);
    }

    public AsyncLazy(Func<Task<T>> getValueDelegate)
    {
        _getValueDelegate = (CancellationToken cancellationToken) =>
        {
            // Without a token the delegate runs directly on the caller's context. With one it is
            // queued through Task.Run, which can cancel it only before it starts.
            if (cancellationToken == default)
                return getValueDelegate();

            return Task.Run(getValueDelegate, cancellationToken);
        };
        _semaphore = new SemaphoreSlim(1);
    }

    public bool IsValueCreated
    {
        get { return _isValueCreated; }
    }

    public async Task<T> GetValue(CancellationToken cancellationToken = default)
    {
        if (_isValueCreated)
            return _value!;

        await _semaphore!.WaitAsync(cancellationToken);
        try
        {
            // Another caller may have created the value while this one waited on the semaphore.
            if (_isValueCreated)
                return _value!;

            _value = await _getValueDelegate!(cancellationToken);
            // The flag is set only after _value is stored, so a caller that sees it true without
            // the semaphore finds the value in place. If the delegate throws, the flag stays false
            // and the next call tries again.
            _isValueCreated = true;

            return _value;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Reset()
    {
        if (_getValueDelegate is null)
            return;

        // ResetAsync is started without being awaited, so Reset can return before the value is
        // disposed. The disposal happens once the semaphore is acquired.
        ResetAsync();
    }

    private async Task ResetAsync()
    {
        await _semaphore!.WaitAsync();
        try
        {
            DisposeAndResetValue();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        // Runs without taking the semaphore, unlike ResetAsync and DisposeAsync.
        DisposeAndResetValue();
    }

    private void DisposeAndResetValue()
    {
        if (_value is IDisposable disposableValue)
            disposableValue.Dispose();

        _isValueCreated = false;
        _value = default;
    }

    /// <summary>
    /// A precomputed value has no semaphore to wait on and is disposed at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await (_semaphore?.WaitAsync() ?? Task.CompletedTask);
        try
        {
            DisposeAndResetValue();
        }
        finally
        {
            _semaphore?.Release();
        }
    }
}
