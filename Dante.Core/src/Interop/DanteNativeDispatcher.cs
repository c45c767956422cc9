/*
 * Serializes calls into a native library onto one background thread that initializes it,
 * repeatedly pumps it with a step callback, and finally shuts it down. Start launches that thread
 * and blocks until initialize returns or throws. Afterwards Invoke and InvokeAsync run a delegate
 * inline when already on the owner thread, and otherwise queue a work item that the loop drains
 * before each step. The queue, the wake-up event and the closed flag are shared between callers
 * and the loop. _queueSync orders each enqueue against closure, so an accepted item is either
 * executed or failed. Stop and Dispose end the loop, and anything still queued then fails.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Interop;

/// <summary>
/// Runs native operations on a single dedicated thread that owns the native
/// library for its whole lifetime.
/// </summary>
public sealed class DanteNativeDispatcher : IDanteNativeDispatcher, IDisposable
{
    /// <summary>
    /// How long Stop waits for the loop thread before logging and giving up; the constructor uses 5
    /// seconds when given null.
    /// </summary>
    private readonly TimeSpan _stopJoinTimeout;
    private readonly ILogger<DanteNativeDispatcher> _logger;
    /// <summary>
    /// Set only when the constructor builds its own console logger, so Dispose disposes only a
    /// factory this instance created.
    /// </summary>
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ConcurrentQueue<IDispatcherWorkItem> _workItems = new();
    /// <summary>
    /// Auto-reset signal raised by each enqueue and by Stop, so the loop's 1 ms wait ends early.
    /// </summary>
    private readonly AutoResetEvent _workAvailable = new(false);
    private readonly object _lifecycleSync = new();
    /// <summary>
    /// Guards _queueClosed together with the enqueue that depends on it.
    /// </summary>
    private readonly object _queueSync = new();

    private Thread? _thread;
    /// <summary>
    /// Managed id of the loop thread while RunLoop runs, and -1 otherwise; CheckAccess compares
    /// against it.
    /// </summary>
    private int _ownerThreadId = -1;
    /// <summary>
    /// True only between a successful initialize and the loop's finally block.
    /// </summary>
    private volatile bool _isRunning;
    private volatile bool _stopRequested;
    /// <summary>
    /// Once true, TryEnqueue refuses work; Start resets it so a restarted dispatcher accepts work
    /// again.
    /// </summary>
    private bool _queueClosed;
    private bool _disposed;

    /// <summary>
    /// Initializes a dispatcher whose teardown waits up to the provided timeout
    /// for the dispatcher thread to finish.
    /// </summary>
    public DanteNativeDispatcher(
        TimeSpan? stopJoinTimeout = null,
        ILogger<DanteNativeDispatcher>? logger = null)
    {
        _stopJoinTimeout = stopJoinTimeout ?? TimeSpan.FromSeconds(5);
        _logger = logger ?? (_loggerFactory = LoggerFactory.Create(builder => builder.AddConsole()))
            .CreateLogger<DanteNativeDispatcher>();
    }

    /// <summary>
    /// Determines whether the current managed thread owns the native apartment.
    /// </summary>
    public bool CheckAccess => Environment.CurrentManagedThreadId == Volatile.Read(ref _ownerThreadId);

    /// <summary>
    /// Starts the native apartment thread and waits until the native library has
    /// initialized successfully.
    /// </summary>
    public void Start(Action initialize, Action step, Action shutdown)
    {
        ArgumentNullException.ThrowIfNull(initialize);
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(shutdown);

        lock (_lifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // _thread stays set if an earlier Stop abandoned its join, so Start keeps throwing in
            // that case.
            if (_thread is not null)
            {
                throw new InvalidOperationException(
                    "Dante native dispatcher has already been started.");
            }

            _stopRequested = false;
            lock (_queueSync)
            {
                _queueClosed = false;
            }

            TaskCompletionSource started = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _thread = new Thread(() => RunLoop(initialize, step, shutdown, started))
            {
                IsBackground = true,
                Name = "DanteNativeDispatcher"
            };

            _thread.Start();

            try
            {
                // Blocks while holding _lifecycleSync, so a concurrent Stop waits until
                // initialization has succeeded or failed.
                started.Task.GetAwaiter().GetResult();
            }
            catch
            {
                // When initialize throws, RunLoop's finally block still runs; joining waits for
                // it, and clearing _thread lets Start be retried.
                _thread.Join();
                _thread = null;
                throw;
            }
        }
    }

    /// <summary>
    /// Signals the native apartment thread to stop and waits for shutdown on
    /// all callers except the native apartment thread itself.
    /// </summary>
    public void Stop()
    {
        Thread? thread;
        lock (_lifecycleSync)
        {
            thread = _thread;
            if (thread is null)
            {
                return;
            }

            _stopRequested = true;
            // Wakes the loop so it sees _stopRequested on its next check instead of finishing a
            // full wait.
            _workAvailable.Set();
        }

        // On the loop thread itself, for example inside a work item, joining would deadlock. The
        // join is skipped and _thread is cleared; the loop exits after the current iteration.
        if (!CheckAccess && !thread.Join(_stopJoinTimeout))
        {
            _logger.LogWarning(
                "DanteNativeDispatcher thread did not stop within {Timeout}; abandoning join.",
                _stopJoinTimeout);
            return;
        }

        lock (_lifecycleSync)
        {
            // Clears only if no later Start has replaced the thread in the meantime.
            if (ReferenceEquals(_thread, thread))
            {
                _thread = null;
            }
        }
    }

    /// <summary>
    /// Synchronously invokes a native operation on the apartment-owning thread.
    /// </summary>
    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Adapts the action to Func<object?> so both overloads share the same queueing path.
        Invoke<object?>(() =>
        {
            action();
            return null;
        });
    }

    /// <summary>
    /// Synchronously invokes a native operation on the apartment-owning thread and
    /// returns its result to the caller.
    /// </summary>
    public T Invoke<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // On the owner thread the loop is busy running this caller, so a queued item would never
        // run; execute inline instead.
        if (CheckAccess)
        {
            return action();
        }

        // Fast rejection only; a stop racing past this check is caught by TryEnqueue or by the
        // loop failing leftover items.
        if (!_isRunning)
        {
            throw new InvalidOperationException("Dante native dispatcher is not running.");
        }

        DispatcherWorkItem<T> workItem = new(action);
        if (!TryEnqueue(workItem))
        {
            throw new InvalidOperationException(
                "Dante native dispatcher has stopped and no longer accepts work.");
        }

        // Blocks the caller until the loop executes or fails the item; GetResult rethrows the
        // action's own exception, not an AggregateException.
        return workItem.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Queues a native operation without blocking the caller. The returned task completes after the operation executes.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Runs synchronously and wraps the result or exception in a completed task, so errors
        // surface through the task as on the queued path.
        if (CheckAccess)
        {
            try
            {
                return Task.FromResult(action());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        if (!_isRunning)
        {
            return Task.FromException<T>(new InvalidOperationException("Dante native dispatcher is not running."));
        }

        DispatcherWorkItem<T> workItem = new(action);
        if (!TryEnqueue(workItem))
        {
            return Task.FromException<T>(new InvalidOperationException(
                "Dante native dispatcher has stopped and no longer accepts work."));
        }
        return workItem.Task;
    }

    /// <summary>
    /// Checking and enqueuing under the lock the loop takes to close the queue means an item is
    /// either drained or refused, never stranded.
    /// </summary>
    private bool TryEnqueue(IDispatcherWorkItem workItem)
    {
        lock (_queueSync)
        {
            if (_queueClosed)
            {
                return false;
            }

            _workItems.Enqueue(workItem);
            _workAvailable.Set();
            return true;
        }
    }

    /// <summary>
    /// Stops the dispatcher and releases its wake-up primitive.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Stop so a later Start throws ObjectDisposedException.
        _disposed = true;
        Stop();

        lock (_queueSync)
        {
            // Also covers a dispatcher that was never started, where Stop returned without any
            // loop closing the queue.
            _queueClosed = true;
        }

        _workAvailable.Dispose();
        _loggerFactory?.Dispose();
    }

    private void RunLoop(
        Action initialize,
        Action step,
        Action shutdown,
        TaskCompletionSource started)
    {
        bool initialized = false;
        // Published before initialize, so Invoke calls made from initialize run inline.
        Volatile.Write(ref _ownerThreadId, Environment.CurrentManagedThreadId);

        try
        {
            initialize();
            initialized = true;
            // Set before started completes, so Start's caller can Invoke as soon as Start returns.
            _isRunning = true;
            started.TrySetResult();

            while (!_stopRequested)
            {
                DrainWorkItems();
                step();

                if (_workItems.IsEmpty)
                {
                    // Waits only when no work is pending; the 1 ms timeout keeps step running
                    // about once per millisecond even without work.
                    _workAvailable.WaitOne(1);
                }
            }
            lock (_queueSync)
            {
                _queueClosed = true;
            }
            // Closing, then draining once more, executes items that were enqueued between the last
            // drain and the closure.
            DrainWorkItems();
        }
        catch (Exception ex)
        {
            // Reached when initialize or step throws, because Execute catches work-item
            // exceptions. Before initialization, this makes Start rethrow; afterwards
            // TrySetException has no effect.
            started.TrySetException(ex);
            FailRemainingWorkItems(ex);
        }
        finally
        {
            _isRunning = false;
            lock (_queueSync)
            {
                _queueClosed = true;
            }
            FailRemainingWorkItems(new InvalidOperationException("Dante native dispatcher stopped."));

            // shutdown pairs only with an initialize that completed.
            if (initialized)
            {
                try
                {
                    shutdown();
                }
                catch (Exception ex)
                {
                    FailRemainingWorkItems(ex);
                }
            }

            // Reset so CheckAccess is false for every thread once the loop has exited.
            Volatile.Write(ref _ownerThreadId, -1);
        }
    }

    private void DrainWorkItems()
    {
        while (_workItems.TryDequeue(out IDispatcherWorkItem? workItem))
        {
            workItem.Execute();
        }
    }

    private void FailRemainingWorkItems(Exception exception)
    {
        while (_workItems.TryDequeue(out IDispatcherWorkItem? workItem))
        {
            workItem.Fail(exception);
        }
    }

    /// <summary>
    /// Pairs a delegate with a completion source; because both paths use TrySet, the first of
    /// Execute or Fail decides the task's outcome.
    /// </summary>
    private sealed class DispatcherWorkItem<T> : IDispatcherWorkItem
    {
        private readonly Func<T> _action;
        /// <summary>
        /// Keeps awaiting continuations from running on the dispatcher thread inside Execute.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public DispatcherWorkItem(Func<T> action)
        {
            _action = action;
        }

        public Task<T> Task => _completion.Task;

        public void Execute()
        {
            try
            {
                _completion.TrySetResult(_action());
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
            }
        }

        public void Fail(Exception exception)
        {
            _completion.TrySetException(exception);
        }
    }

    private interface IDispatcherWorkItem
    {
        void Execute();
        void Fail(Exception exception);
    }
}
