/*
 * Republishes discovery and routing events as the facade's own events, and turns each discovery
 * into a background "hydration" pass that fetches the device's channels and subscriptions before
 * raising DeviceAppeared. Per-name state records coalesce bursts of discovery events so one loop
 * per record processes only the newest snapshot. Renames and removals drop the record and stop
 * routing monitoring before raising their events. Dispose cancels a shared token, unsubscribes,
 * waits a bounded time for running loops, then clears state.
 */
using System.Collections.Concurrent;
using Dante.Core.Browsing;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Services;

public sealed class DanteFacade : IDanteFacade
{
    /// <summary>
    /// Per-name record of pending hydration work: LatestDevice is the newest snapshot, IsProcessing
    /// marks a running loop, and HasPendingUpdate asks that loop for another pass. Every read and
    /// write of these flags happens under SyncRoot.
    /// </summary>
    private sealed class DeviceHydrationState
    {
        public DanteDevice? LatestDevice { get; set; }
        public bool IsProcessing { get; set; }
        public bool HasPendingUpdate { get; set; }
        public object SyncRoot { get; } = new();
    }

    private readonly IDanteDiscoveryService _discoveryService;
    private readonly IDanteRoutingService _routingService;
    private readonly ILogger<DanteFacade> _logger;
    private readonly IDisposable _deviceDiscoveredSubscription;
    private readonly IDisposable _deviceRenamedSubscription;
    private readonly IDisposable _deviceRemovedSubscription;
    private static readonly TimeSpan BackgroundShutdownTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Keys ignore case, so "Mixer" and "MIXER" share one record, matching the OrdinalIgnoreCase
    /// name check in IsDeviceStillPresent.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceHydrationState> _hydrationStates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Running loops keyed by an incrementing id so Dispose can wait for them; a continuation
    /// removes each entry when its task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> _hydrationTasks = new();
    private int _hydrationTaskId;
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// 0 until Dispose runs, then 1; Dispose sets it with Interlocked.Exchange.
    /// </summary>
    private int _disposeState;

    private bool IsDisposed =>
        Volatile.Read(ref _disposeState) != 0 || _disposeCts.IsCancellationRequested;

    public event EventHandler<DeviceAppearedEventArgs>? DeviceAppeared;
    public event EventHandler<DeviceChannelsChangedEventArgs>? DeviceChannelsChanged;
    public event EventHandler<DeviceRenamedEventArgs>? DeviceRenamed;
    public event EventHandler<DanteDevice>? DeviceRemoved;
    public event EventHandler<DeviceSubscriptionChangedEventArgs>? SubscriptionChanged;

    public DanteFacade(
        IDanteDiscoveryService discoveryService,
        IDanteRoutingService routingService,
        ILogger<DanteFacade> logger)
    {
        _discoveryService = discoveryService;
        _routingService = routingService;
        _logger = logger;

        _deviceDiscoveredSubscription =
            _discoveryService.DeviceDiscovered.Subscribe(OnDeviceDiscovered);
        _deviceRenamedSubscription =
            _discoveryService.DeviceRenamed.Subscribe(OnDeviceRenamed);
        _deviceRemovedSubscription =
            _discoveryService.DeviceRemoved.Subscribe(OnDeviceRemoved);

        _routingService.DeviceChannelsChanged += OnDeviceChannelsChanged;
        _routingService.SubscriptionChanged += OnSubscriptionChanged;
    }

    private void OnDeviceDiscovered(DanteDevice device)
    {
        QueueDeviceHydration(device);
    }

    private void QueueDeviceHydration(DanteDevice device)
    {
        if (IsDisposed)
        {
            return;
        }

        // Routing is told about every discovery event, including ones that are coalesced below.
        _routingService.NotifyDeviceDiscovered(device.Name);

        var state = _hydrationStates.GetOrAdd(device.Name, _ => new DeviceHydrationState());
        var startProcessor = false;
        lock (state.SyncRoot)
        {
            // Checked again inside the lock because Dispose may have started after the first
            // check.
            if (IsDisposed)
            {
                return;
            }

            // The newest snapshot always overwrites the previous one: if A2 and A3 arrive while A1
            // is being hydrated, the loop runs once more, with A3, and A2 is never processed.
            state.LatestDevice = device;
            if (state.IsProcessing)
            {
                state.HasPendingUpdate = true;
                _logger.LogDebug("Coalesced duplicate discovery event for {DeviceName}", device.Name);
                return;
            }

            state.IsProcessing = true;
            startProcessor = true;
        }

        if (startProcessor)
        {
            // Only the caller that flipped IsProcessing from false to true starts a loop.
            TrackHydrationTask(device.Name, state);
        }
    }

    private void OnDeviceRenamed(DeviceRenamedEventArgs args)
    {
        if (IsDisposed)
        {
            return;
        }

        // The old name's record is dropped; a loop still running keeps its own reference, and the
        // new name gets a fresh record when it is queued below.
        _hydrationStates.TryRemove(args.PreviousDevice.Name, out _);
        _routingService.RemoveMonitoredDevice(args.PreviousDevice.Name);
        // Raised synchronously before the new name is queued, so any DeviceAppeared for the new
        // name comes after it.
        DeviceRenamed?.Invoke(this, args);
        QueueDeviceHydration(args.CurrentDevice);
    }

    private void TrackHydrationTask(string deviceName, DeviceHydrationState state)
    {
        if (IsDisposed)
        {
            return;
        }

        CancellationToken cancellationToken;
        // Reading Token from a disposed source throws ObjectDisposedException, which is treated as
        // shutdown.
        try
        {
            cancellationToken = _disposeCts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var taskId = Interlocked.Increment(ref _hydrationTaskId);
        // Task.Run gets CancellationToken.None so the delegate always starts and its finally can
        // reset the flags; cancellation is observed only inside the loop.
        var task = Task.Run(
            () => ProcessDiscoveredDeviceQueueAsync(deviceName, state, cancellationToken),
            CancellationToken.None);
        // The entry is added before the continuation is attached, so removal can never run before
        // insertion.
        _hydrationTasks[taskId] = task;
        task.ContinueWith(
            _ => _hydrationTasks.TryRemove(taskId, out _),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task ProcessDiscoveredDeviceQueueAsync(
        string deviceName,
        DeviceHydrationState state,
        CancellationToken cancellationToken)
    {
        var drained = false;
        try
        {
            // Each pass takes the snapshot, hydrates it, then checks for newer events. Clearing
            // IsProcessing in the same lock as that check means a racing QueueDeviceHydration
            // either sets HasPendingUpdate first or sees IsProcessing false and starts a new loop.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                DanteDevice device;
                lock (state.SyncRoot)
                {
                    // QueueDeviceHydration sets LatestDevice before IsProcessing, so null here
                    // breaks that order; the exception faults the task and the finally resets the
                    // flags.
                    device = state.LatestDevice ?? throw new InvalidOperationException(
                        "Device hydration started without a device snapshot.");
                    // Cleared before the await, so only events that arrive during this pass cause
                    // another one.
                    state.HasPendingUpdate = false;
                }

                await ProcessDiscoveredDeviceAsync(device, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                lock (state.SyncRoot)
                {
                    if (!state.HasPendingUpdate)
                    {
                        state.IsProcessing = false;
                        drained = true;
                        break;
                    }

                    // The discovery feed emitted another event while we were awaiting
                    // hydration work. Only ever re-run with the final queued snapshot.
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation from the dispose token is logged and swallowed, so the task ends
            // without a fault and drained stays false.
            _logger.LogDebug(
                "Facade device hydration cancelled for {DeviceName}",
                deviceName);
        }
        finally
        {
            // Resets the flags on cancellation and on unexpected exceptions. Without this,
            // IsProcessing would stay true and every later discovery for the device would only be
            // marked pending. After a normal exit they may already belong to a newer loop.
            if (!drained)
            {
                // Only reached after cancellation or an exception; on a normal exit the flags were
                // already cleared together in the loop.
                lock (state.SyncRoot)
                {
                    state.IsProcessing = false;
                    state.HasPendingUpdate = false;
                }
            }
        }
    }

    private async Task ProcessDiscoveredDeviceAsync(DanteDevice device, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogInformation("Facade processing newly discovered device: {DeviceName}", device.Name);

            // Either list may be null; both are replaced by empty lists when the event args are
            // built.
            var (rxChannels, txChannels) = await _routingService
                .GetDeviceChannelsAsync(device.Name, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // Prefer cached subscriptions when they exist.
            List<RxChannelSubscriptionState>? subscriptions;
            // GetDeviceSubscriptions takes no token, so the check just before it is the last
            // chance to stop this pass.
            if (_routingService.TryGetCachedDeviceSubscriptions(device.Name, out var cached))
            {
                subscriptions = cached;
            }
            else
            {
                cancellationToken.ThrowIfCancellationRequested();
                subscriptions = _routingService.GetDeviceSubscriptions(device.Name);
            }

            // Subscribers always receive non-null lists.
            var eventArgs = new DeviceAppearedEventArgs
            {
                Device = device,
                RxChannels = rxChannels ?? new List<PeerChannelInfo>(),
                TxChannels = txChannels ?? new List<PeerChannelInfo>(),
                InitialSubscriptions = subscriptions ?? new List<RxChannelSubscriptionState>()
            };

            // Hydration awaited network work, so the device may have been removed or replaced
            // meanwhile; stale snapshots are dropped instead of announced.
            if (!IsDeviceStillPresent(device))
            {
                _logger.LogDebug(
                    "Dropping stale DeviceAppeared for {DeviceName}: no longer in the current discovery set.",
                    device.Name);
                return;
            }

            DeviceAppeared?.Invoke(this, eventArgs);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(
                "Facade device hydration cancelled for {DeviceName}",
                device.Name);
            // Rethrown so the queue loop stops without checking for pending updates.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed: no DeviceAppeared is raised for this
            // snapshot, but the loop still runs again if a newer event arrived.
            _logger.LogError(ex, "Failed to process discovered device {DeviceName}", device.Name);
        }
    }

    private bool IsDeviceStillPresent(DanteDevice device)
    {
        // Names match ignoring case; identities are compared only when both devices yield one.
        // Example: same name with a different identity means a replaced device and returns false,
        // while a failed TryCreate on either side lets the name match alone count.
        return _discoveryService.Devices.Any(current =>
            string.Equals(current.Name, device.Name, StringComparison.OrdinalIgnoreCase) &&
            (!DanteDeviceIdentity.TryCreate(current, out var currentIdentity) ||
             !DanteDeviceIdentity.TryCreate(device, out var routedIdentity) ||
             currentIdentity == routedIdentity));
    }

    private void OnDeviceRemoved(DanteDevice device)
    {
        if (IsDisposed)
        {
            return;
        }

        // Dropping the record makes the next discovery start a fresh loop; an older loop still
        // checks presence before raising DeviceAppeared.
        _hydrationStates.TryRemove(device.Name, out _);
        _routingService.RemoveMonitoredDevice(device.Name);
        DeviceRemoved?.Invoke(this, device);
    }

    private void OnDeviceChannelsChanged(object? sender, DeviceChannelsChangedEventArgs e)
    {
        // Forwarded unchanged, with the facade as sender.
        DeviceChannelsChanged?.Invoke(this, e);
    }

    private void OnSubscriptionChanged(object? sender, DeviceSubscriptionChangedEventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        SubscriptionChanged?.Invoke(this, e);
    }

    public void Dispose()
    {
        // Only the first caller gets past this check; later calls return immediately.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        // Cancelled first so running loops stop at their next token check before the wait below.
        _disposeCts.Cancel();
        _deviceDiscoveredSubscription.Dispose();
        _deviceRenamedSubscription.Dispose();
        _deviceRemovedSubscription.Dispose();
        _routingService.DeviceChannelsChanged -= OnDeviceChannelsChanged;
        _routingService.SubscriptionChanged -= OnSubscriptionChanged;
        // Waiting happens before the records are cleared and the token source is disposed.
        WaitForHydrationTasksToStop();
        _hydrationStates.Clear();
        _disposeCts.Dispose();
    }

    private void WaitForHydrationTasksToStop()
    {
        var deadline = DateTime.UtcNow + BackgroundShutdownTimeout;
        while (true)
        {
            // Taken again on each pass because tasks can finish or be added while waiting;
            // completed tasks and the one matching Task.CurrentId are skipped.
            Task[] pendingTasks = _hydrationTasks.Values
                .Where(task => !task.IsCompleted && task.Id != Task.CurrentId)
                .ToArray();
            if (pendingTasks.Length == 0)
            {
                return;
            }

            // One deadline covers all passes, so the total wait stays within
            // BackgroundShutdownTimeout.
            TimeSpan remainingTimeout = deadline - DateTime.UtcNow;
            if (remainingTimeout <= TimeSpan.Zero)
            {
                _logger.LogWarning(
                    "Timed out waiting for {TaskCount} facade hydration task(s) to stop during shutdown.",
                    pendingTasks.Length);
                return;
            }

            try
            {
                // Returns false on timeout and the loop re-checks; faults made up only of
                // cancellations are ignored.
                Task.WaitAll(pendingTasks, remainingTimeout);
            }
            catch (AggregateException ex)
                when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
