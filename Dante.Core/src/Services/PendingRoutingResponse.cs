/*
 * Waits for the routing device's response to one submitted request. The constructor subscribes to
 * ResponseReceived, BindRequest supplies the request id, and WaitAsync returns the matching result
 * code. A response can arrive before the id is known, so replies seen while no id is bound are
 * buffered by id and replayed at bind time.
 */
using Dante.Core.Routing;

namespace Dante.Core.Services;

internal sealed class PendingRoutingResponse : IDisposable
{
    private readonly DanteRoutingDevice _device;
    private nint _requestId;
    private readonly Dictionary<nint, int> _bufferedResponses = new();
    private int _isDisposed;
    /// <summary>
    /// Continuations run asynchronously, so an awaiting caller does not resume inside the event
    /// handler while the lock is held.
    /// </summary>
    private readonly TaskCompletionSource<int> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _sync = new();

    public PendingRoutingResponse(DanteRoutingDevice device)
    {
        _device = device;
        _device.ResponseReceived += OnResponseReceived;
    }

    public void BindRequest(nint requestId)
    {
        lock (_sync)
        {
            _requestId = requestId;
            // Early replies are kept per id, and only the one whose id matches counts.
            if (_bufferedResponses.TryGetValue(requestId, out var bufferedResult))
            {
                _tcs.TrySetResult(bufferedResult);
            }
        }
    }

    public async Task<int> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            return await _tcs.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribes whether the wait succeeds, times out or is cancelled, so each instance
            // serves a single wait.
            Dispose();
        }
    }

    private void OnResponseReceived(nint requestId, int result, string description)
    {
        lock (_sync)
        {
            // Correlate by request id captured when the request was submitted.
            if (_requestId != IntPtr.Zero && requestId == _requestId)
            {
                _tcs.TrySetResult(result);
                return;
            }

            // Response arrived before BindRequest executed.
            if (_requestId == IntPtr.Zero)
            {
                _bufferedResponses.TryAdd(requestId, result);
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        _device.ResponseReceived -= OnResponseReceived;
    }
}
