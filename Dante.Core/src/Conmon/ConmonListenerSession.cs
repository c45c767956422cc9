using System.Diagnostics;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Dante.Core.Conmon.Models;
using Dante.Core.Interop;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dante.Core.Conmon;

public sealed partial class ConmonListenerSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Disposal waits at most this long for the consumer task before completing the subjects.
    /// </summary>
    private static readonly TimeSpan EventProcessingDisposeTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Events arriving while this many are queued are dropped by TryEnqueueEvent.
    /// </summary>
    private const int EventChannelCapacity = 1024;
    private const uint MaxSubscriptionChangesPerCallback = 1024;

    private readonly INativeConmonApi _nativeApi;
    private readonly ILogger<ConmonListenerSession> _logger;

    /// <summary>
    /// Zero whenever no native client exists. ClientHandle reads it without a lock.
    /// </summary>
    private nint _clientHandle;
    private bool _started;
    private bool _remoteConfigured;
    private bool _remoteConfigurationInProgress;
    private ConmonListenerOptions? _options;
    private ConmonConnectionStateChangedCallback? _connectionStateChangedCallback;
    private ConmonEventCallback? _eventCallback;
    private ConmonResponseCallback? _responseCallback;
    private ConmonMonitoringMessageCallback? _monitoringMessageCallback;
    private ConmonSubscriptionsChangedCallback? _subscriptionsChangedCallback;
    private ConmonDeviceIdentityCallback? _deviceIdentityCallback;
    private NativeDanteApi.ConmonInterfaceStatusCallback? _interfaceStatusCallback;
    private NativeDanteApi.ConmonIfStatsCallback? _ifStatsCallback;
    private GCHandle _connectionStateChangedHandle;
    private GCHandle _eventCallbackHandle;
    private GCHandle _responseCallbackHandle;
    private GCHandle _monitoringMessageCallbackHandle;
    private GCHandle _subscriptionsChangedCallbackHandle;
    private GCHandle _deviceIdentityCallbackHandle;
    private GCHandle _interfaceStatusCallbackHandle;
    private GCHandle _ifStatsCallbackHandle;
    private bool _callbacksRegistered;
    private Task? _eventProcessingTask;
    private Task? _disposeTask;
    /// <summary>
    /// 0 until disposal begins, then 1, set once through Interlocked.CompareExchange.
    /// </summary>
    private int _disposeState;

    public ConmonListenerSession(INativeConmonApi nativeApi, ILogger<ConmonListenerSession>? logger = null)
    {
        _nativeApi = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
        _logger = logger ?? NullLogger<ConmonListenerSession>.Instance;
    }

    /// <summary>
    /// Gets the connection state and device name changes reported by ConMon.
    /// </summary>
    public IObservable<ConmonConnectionEvent> ConnectionChanged => _connectionChanged.AsObservable();

    /// <summary>
    /// Gets the ConMon monitoring messages received from subscribed or globally monitored devices.
    /// </summary>
    public IObservable<ConmonMonitoringMessage> Messages => _messages.AsObservable();

    /// <summary>
    /// Gets the ConMon subscription or global-monitoring state changes reported by the native library.
    /// </summary>
    public IObservable<ConmonSubscriptionChange> SubscriptionChanges => _subscriptionChanges.AsObservable();

    /// <summary>
    /// Gets the Dante device identities received from ConMon.
    /// </summary>
    public IObservable<ConmonDeviceIdentity> DeviceIdentityReceived => _deviceIdentities.AsObservable();

    /// <summary>
    /// Gets the results of ConMon requests dispatched by the session.
    /// </summary>
    public IObservable<ConmonOperationResult> OperationResults => _operationResults.AsObservable();

    /// <summary>
    /// Gets the local network-interface status changes reported by the native library.
    /// </summary>
    public IObservable<ConmonInterfaceStatus> InterfaceStatuses => _interfaceStatuses.AsObservable();

    /// <summary>
    /// Gets the per-interface monitoring statistics reported by the native library.
    /// </summary>
    public IObservable<ConmonIfStats> IfStats => _ifStats.AsObservable();

    /// <summary>
    /// Gets the native handle for the Dante <c>ConMonClient</c>, or
    /// <see cref="nint.Zero"/> when the session has not been started.
    /// </summary>
    public nint ClientHandle => _clientHandle;

    /// <summary>
    /// Gets the local Dante adapters and per-adapter routing state as seen by the native
    /// client, or <c>null</c> when the session is not started (or when the
    /// native snapshot could not be retrieved).
    /// </summary>
    public ConmonNetworksSnapshot? TryGetLocalNetworks()
    {
        // Stop clears _started before it deletes the client under _clientGate, so the handle read
        // here stays valid through the native call.
        using var clientScope = _clientGate.EnterScope();
        nint handle;
        lock (_syncRoot)
        {
            handle = _started ? _clientHandle : nint.Zero;
        }

        if (handle == nint.Zero)
        {
            return null;
        }

        return _nativeApi.ConmonClientGetNetworks(handle);
    }

    public async Task StartAsync(ConmonListenerOptions options, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        ArgumentNullException.ThrowIfNull(options);
        ct.ThrowIfCancellationRequested();
        // The reader starts before the client exists, so events from the first callbacks already
        // have a consumer.
        EnsureEventProcessingStarted();

        lock (_syncRoot)
        {
            // A repeated start keeps the first options and client.
            if (_started)
            {
                return;
            }

            // `with` stores a copy carrying normalized targets and leaves the caller's options
            // unchanged.
            _options = options with { TargetDeviceNames = options.GetNormalizedTargets() };
            var createResult = _nativeApi.ConmonClientNew(_options.ClientName, out _clientHandle);
            if (createResult != 0)
            {
                throw new DanteInitializationException($"ConmonClientNew() failed with error {createResult}", createResult);
            }

            RegisterCallbacks();
            var connectResult = _nativeApi.ConmonClientAutoConnect(_clientHandle);
            if (connectResult != 0)
            {
                // Callbacks are cleared and the handle reset to zero before throwing, so a later
                // StartAsync can try again.
                UnregisterCallbacksUnsafe();
                _nativeApi.ConmonClientDelete(_clientHandle);
                _clientHandle = nint.Zero;
                throw new DanteInitializationException($"ConmonClientAutoConnect() failed with error {connectResult}", connectResult);
            }

            _started = true;
        }

        _logger.LogInformation(
            "ConMon listener started. SubscribeAll={SubscribeAll} Targets={TargetCount}",
            _options?.SubscribeAll ?? false,
            _options?.TargetDeviceNames.Count ?? 0);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Flags are reset under the lock, but unregister, disconnect and delete run under _clientGate
    /// instead. Native callbacks that lock _syncRoot during teardown can therefore still finish.
    /// Calling Stop when not started does nothing.
    /// </summary>
    public void Stop()
    {
        nint client;
        lock (_syncRoot)
        {
            if (!_started || _clientHandle == nint.Zero)
            {
                return;
            }

            client = _clientHandle;
            _started = false;
            _remoteConfigured = false;
            _remoteConfigurationInProgress = false;
        }

        using (_clientGate.EnterScope())
        {
            UnregisterCallbacks();
            _nativeApi.ConmonClientDisconnect(client);
            _nativeApi.ConmonClientDelete(client);
        }

        lock (_syncRoot)
        {
            // The field is zeroed only if it still holds the client deleted above.
            if (_clientHandle == client)
            {
                _clientHandle = nint.Zero;
            }

            // These requests belonged to the deleted client.
            _pendingRequests.Clear();
            _earlyResponses.Clear();
        }
    }

    /// <summary>
    /// Does nothing once disposal has begun, because disposal performs the same teardown.
    /// </summary>
    public void PrepareForShutdown()
    {
        if (Volatile.Read(ref _disposeState) != 0)
        {
            return;
        }

        Stop();
        UnregisterCallbacks();
    }

    public void Dispose()
    {
        EnsureDisposeStarted();
    }

    public ValueTask DisposeAsync()
    {
        var disposeTask = EnsureDisposeStarted();
        if (!disposeTask.IsCompletedSuccessfully)
        {
            return new ValueTask(disposeTask);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Repeated callers receive the task published by the first one.
    /// </summary>
    private Task EnsureDisposeStarted()
    {
        var existing = Volatile.Read(ref _disposeTask);
        if (existing is not null)
        {
            return existing;
        }

        if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
        {
            return Volatile.Read(ref _disposeTask) ?? Task.CompletedTask;
        }

        var stopwatch = Stopwatch.StartNew();
        _logger.LogInformation("ConMon listener disposing.");

        // An InvalidOperationException from native teardown is logged and disposal continues, so
        // the GCHandles below are still freed.
        try
        {
            Stop();
            UnregisterCallbacks();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "ConMon native teardown skipped because the Dante dispatcher has already stopped.");
        }

        // The handles are freed only after the callbacks have been cleared from the native client.
        if (_connectionStateChangedHandle.IsAllocated)
        {
            _connectionStateChangedHandle.Free();
        }

        if (_eventCallbackHandle.IsAllocated)
        {
            _eventCallbackHandle.Free();
        }

        if (_responseCallbackHandle.IsAllocated)
        {
            _responseCallbackHandle.Free();
        }

        if (_monitoringMessageCallbackHandle.IsAllocated)
        {
            _monitoringMessageCallbackHandle.Free();
        }

        if (_subscriptionsChangedCallbackHandle.IsAllocated)
        {
            _subscriptionsChangedCallbackHandle.Free();
        }

        if (_deviceIdentityCallbackHandle.IsAllocated)
        {
            _deviceIdentityCallbackHandle.Free();
        }

        if (_interfaceStatusCallbackHandle.IsAllocated)
        {
            _interfaceStatusCallbackHandle.Free();
        }

        if (_ifStatsCallbackHandle.IsAllocated)
        {
            _ifStatsCallbackHandle.Free();
        }

        // Completing the writer makes later TryWrite calls fail. Cancelling ends the reader's
        // wait.
        _channel.Writer.TryComplete();
        _eventProcessingCts.Cancel();

        var disposeTask = CompleteDisposeAsync(stopwatch);
        // If another caller already published a task, that task is returned instead.
        return Interlocked.CompareExchange(ref _disposeTask, disposeTask, null) ?? disposeTask;
    }

    /// <summary>
    /// The finally block completes the subjects even after a timeout or error, so subscribers
    /// always receive OnCompleted.
    /// </summary>
    private async Task CompleteDisposeAsync(Stopwatch stopwatch)
    {
        try
        {
            await ObserveEventProcessingCompletionAsync().ConfigureAwait(false);
        }
        finally
        {
            _connectionChanged.OnCompleted();
            _messages.OnCompleted();
            _subscriptionChanges.OnCompleted();
            _deviceIdentities.OnCompleted();
            _operationResults.OnCompleted();
            _interfaceStatuses.OnCompleted();
            _ifStats.OnCompleted();
            _eventProcessingCts.Dispose();
            _logger.LogInformation("ConMon listener disposed in {ElapsedMs} ms.", stopwatch.ElapsedMilliseconds);
        }
    }

    private async Task ObserveEventProcessingCompletionAsync()
    {
        var task = _eventProcessingTask;
        if (task is null)
        {
            return;
        }

        // After 3 seconds the wait is abandoned, and the task keeps running unobserved.
        var completed = await Task.WhenAny(task, Task.Delay(EventProcessingDisposeTimeout)).ConfigureAwait(false);
        if (completed != task)
        {
            _logger.LogWarning(
                "ConMon event processing task did not complete within {TimeoutMs} ms during disposal; abandoning wait.",
                EventProcessingDisposeTimeout.TotalMilliseconds);
            return;
        }

        try
        {
            // Cancellation is the expected way to stop here. Other faults were already logged by
            // the consumer and are logged again as warnings.
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ConMon event processing ended with an error during disposal.");
        }
    }
}
