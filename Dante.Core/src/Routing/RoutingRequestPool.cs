namespace Dante.Core.Routing;

/// <summary>
/// Caps the routing requests in flight at once. A request holds a slot from before it is sent
/// until its reply arrives or its wait ends.
/// </summary>
public sealed class RoutingRequestPool
{
    private readonly SemaphoreSlim _slots;

    public RoutingRequestPool(int limit)
    {
        _slots = new SemaphoreSlim(limit, limit);
    }

    /// <summary>
    /// Waits for a free slot; disposing the returned lease frees it.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Lease(_slots);
    }

    private sealed class Lease(SemaphoreSlim slots) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                slots.Release();
            }
        }
    }
}
