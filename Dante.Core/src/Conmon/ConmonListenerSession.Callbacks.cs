/*
 * Turns callbacks from the native ConMon client into managed observable streams without running
 * subscriber code on the native thread. Each native callback builds an envelope and writes it to a
 * bounded channel. One background task reads that channel and pushes each envelope to the subject
 * for its kind. Each native request returns an id, and its response can arrive before or after the
 * sender records that id. TrackOrPublishResult and OnNativeResponse share _pendingRequests and
 * _earlyResponses under _syncRoot so that whichever runs second publishes the result.
 * RegisterCallbacks needs a client handle and keeps every delegate reachable through a GCHandle
 * while native code holds a pointer to it.
 */
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Dante.Core.Conmon.Models;
using Dante.Core.Interop;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Conmon;

public sealed partial class ConmonListenerSession
{
    /// <summary>
    /// Guards the started and remote-configuration flags, both request maps and the lazy start of
    /// the event task.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Held across native calls on the client outside the native callbacks, and by Stop while it
    /// tears the client down, so no call runs on a deleted client. Native callbacks run on the
    /// dispatcher thread that executes these calls, so they never take it.
    /// </summary>
    private readonly Lock _clientGate = new();
    /// <summary>
    /// Requests with a nonzero id whose response has not arrived yet. OnNativeResponse removes the
    /// entry and publishes its kind and target together with the native result.
    /// </summary>
    private readonly Dictionary<nint, PendingRequest> _pendingRequests = new();
    /// <summary>
    /// Results of responses that came before their request was tracked, until it is.
    /// </summary>
    private readonly Dictionary<nint, int> _earlyResponses = new();
    /// <summary>
    /// Sized by EventChannelCapacity (1024) and read only by ProcessEventsAsync. Writers only call
    /// TryWrite, so when the channel is full the call returns false instead of waiting. The event
    /// is then dropped and logged, and the native thread is never blocked.
    /// </summary>
    private readonly Channel<ConmonEventEnvelope> _channel =
        Channel.CreateBounded<ConmonEventEnvelope>(
            new BoundedChannelOptions(EventChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
            });
    /// <summary>
    /// ProcessEventsAsync calls OnNext from a single loop, so subscribers get events one at a time
    /// in channel order. CompleteDisposeAsync completes these subjects.
    /// </summary>
    private readonly Subject<ConmonConnectionEvent> _connectionChanged = new();
    private readonly Subject<ConmonMonitoringMessage> _messages = new();
    private readonly Subject<ConmonSubscriptionChange> _subscriptionChanges = new();
    private readonly Subject<ConmonDeviceIdentity> _deviceIdentities = new();
    private readonly Subject<ConmonOperationResult> _operationResults = new();
    private readonly Subject<ConmonInterfaceStatus> _interfaceStatuses = new();
    private readonly Subject<ConmonIfStats> _ifStats = new();
    /// <summary>
    /// Cancelled during disposal to end the read loop, then disposed in CompleteDisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _eventProcessingCts = new();

    /// <summary>
    /// Creates each managed callback delegate once, holds it with a GCHandle so garbage collection
    /// cannot reclaim it while native code keeps its function pointer, and then gives the pointers
    /// to the client. Does nothing if callbacks are already registered or no client exists.
    /// </summary>
    private unsafe void RegisterCallbacks()
    {
        if (_callbacksRegistered || _clientHandle == nint.Zero)
        {
            return;
        }

        // ??= keeps the same delegate instance across Start and Stop cycles. The existing GCHandle
        // therefore still refers to it, and the IsAllocated checks below skip a second allocation.
        _connectionStateChangedCallback ??= OnNativeConnectionStateChanged;
        _eventCallback ??= OnNativeEvent;
        _responseCallback ??= OnNativeResponse;
        _monitoringMessageCallback ??= OnNativeMonitoringMessage;
        _subscriptionsChangedCallback ??= OnNativeSubscriptionsChanged;
        _deviceIdentityCallback ??= OnNativeDeviceIdentity;
        _interfaceStatusCallback ??= OnNativeInterfaceStatus;
        _ifStatsCallback ??= OnNativeIfStats;

        if (!_connectionStateChangedHandle.IsAllocated)
        {
            _connectionStateChangedHandle = GCHandle.Alloc(_connectionStateChangedCallback);
        }

        if (!_eventCallbackHandle.IsAllocated)
        {
            _eventCallbackHandle = GCHandle.Alloc(_eventCallback);
        }

        if (!_responseCallbackHandle.IsAllocated)
        {
            _responseCallbackHandle = GCHandle.Alloc(_responseCallback);
        }

        if (!_monitoringMessageCallbackHandle.IsAllocated)
        {
            _monitoringMessageCallbackHandle = GCHandle.Alloc(_monitoringMessageCallback);
        }

        if (!_subscriptionsChangedCallbackHandle.IsAllocated)
        {
            _subscriptionsChangedCallbackHandle = GCHandle.Alloc(_subscriptionsChangedCallback);
        }

        if (!_deviceIdentityCallbackHandle.IsAllocated)
        {
            _deviceIdentityCallbackHandle = GCHandle.Alloc(_deviceIdentityCallback);
        }

        if (!_interfaceStatusCallbackHandle.IsAllocated)
        {
            _interfaceStatusCallbackHandle = GCHandle.Alloc(_interfaceStatusCallback);
        }

        if (!_ifStatsCallbackHandle.IsAllocated)
        {
            _ifStatsCallbackHandle = GCHandle.Alloc(_ifStatsCallback);
        }

        // Six callbacks are set on the client here. The response and monitoring-message pointers
        // are passed with individual requests in ConfigureRemoteMonitoring and SendAudinateQuery.
        _nativeApi.ConmonClientSetConnectionStateChangedCallback(
            _clientHandle,
            Marshal.GetFunctionPointerForDelegate(_connectionStateChangedCallback));
        _nativeApi.ConmonClientSetEventCallback(
            _clientHandle,
            Marshal.GetFunctionPointerForDelegate(_eventCallback));
        _nativeApi.ConmonClientSetSubscriptionsChangedCallback(
            _clientHandle,
            Marshal.GetFunctionPointerForDelegate(_subscriptionsChangedCallback));
        _nativeApi.ConmonClientSetDeviceIdentityCallback(
            _clientHandle,
            Marshal.GetFunctionPointerForDelegate(_deviceIdentityCallback));
        _nativeApi.ConmonClientSetInterfaceStatusCallback(
            _clientHandle,
            Marshal.GetFunctionPointerForDelegate(_interfaceStatusCallback));
        _nativeApi.ConmonClientSetIfStatsCallback(
            _clientHandle,
            Marshal.GetFunctionPointerForDelegate(_ifStatsCallback));

        _callbacksRegistered = true;
    }

    /// <summary>
    /// Lock lets the same thread enter it again, so Stop can call this while it already holds
    /// _clientGate.
    /// </summary>
    private void UnregisterCallbacks()
    {
        using (_clientGate.EnterScope())
        {
            UnregisterCallbacksUnsafe();
        }
    }

    /// <summary>
    /// The caller must hold _syncRoot while starting, else _clientGate.
    /// </summary>
    private void UnregisterCallbacksUnsafe()
    {
        if (!_callbacksRegistered || _clientHandle == nint.Zero)
        {
            return;
        }

        // Passes zero for every callback pointer that RegisterCallbacks set, in the same order.
        _nativeApi.ConmonClientSetConnectionStateChangedCallback(_clientHandle, nint.Zero);
        _nativeApi.ConmonClientSetEventCallback(_clientHandle, nint.Zero);
        _nativeApi.ConmonClientSetSubscriptionsChangedCallback(_clientHandle, nint.Zero);
        _nativeApi.ConmonClientSetDeviceIdentityCallback(_clientHandle, nint.Zero);
        _nativeApi.ConmonClientSetInterfaceStatusCallback(_clientHandle, nint.Zero);
        _nativeApi.ConmonClientSetIfStatsCallback(_clientHandle, nint.Zero);
        // Sends the monitoring registration again with zero callback pointers. It uses the same
        // channel type as ConfigureRemoteMonitoring, or Status when no options are stored, and
        // discards the request id so no result is tracked.
        _nativeApi.ConmonClientRegisterMonitoringMessages(
            _clientHandle,
            nint.Zero,
            out _,
            (ushort)(_options?.ChannelType ?? ConmonChannelType.Status),
            (ushort)ConmonChannelDirection.Rx,
            nint.Zero);
        _callbacksRegistered = false;
    }

    /// <summary>
    /// Starts the single reader once per session. Because ??= runs under _syncRoot, concurrent
    /// StartAsync calls share one task, and a restart after Stop reuses it. Only the loop token
    /// ends the task.
    /// </summary>
    private void EnsureEventProcessingStarted()
    {
        lock (_syncRoot)
        {
            _eventProcessingTask ??= Task.Run(
                () => ProcessEventsAsync(_eventProcessingCts.Token),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs on the native dispatcher thread. It reads the state, device name and DNS domain from
    /// the client and queues them as a connection event instead of publishing directly.
    /// </summary>
    private void OnNativeConnectionStateChanged(nint client)
    {
        if (client == nint.Zero)
        {
            return;
        }

        var state = (ConmonClientState)_nativeApi.ConmonClientGetState(client);
        // Decoding is bounded by the wrapper's fixed buffer lengths for each name.
        var deviceName = NativeStringDecoder.DecodeAnsi(_nativeApi.ConmonClientGetDanteDeviceName(client), NativeDanteApi.DanteWrapperConmonDeviceNameLength);
        var dnsDomainName = NativeStringDecoder.DecodeAnsi(_nativeApi.ConmonClientGetDnsDomainName(client), NativeDanteApi.DanteWrapperConmonDnsDomainNameLength);
        TryEnqueueEvent(
            ConmonEventEnvelope.FromConnection(new ConmonConnectionEvent(state, deviceName, dnsDomainName)),
            "connection state change");
    }

    private void OnNativeEvent(nint client, uint flags)
    {
        if (client == nint.Zero)
        {
            return;
        }

        // Configuration starts only on a RemoteReadyChanged event while the remote reports ready.
        // All other flags are ignored.
        var eventFlags = (ConmonClientEventFlags)flags;
        if (!eventFlags.HasFlag(ConmonClientEventFlags.RemoteReadyChanged)
            || !_nativeApi.ConmonClientIsRemoteReady(client))
        {
            return;
        }

        bool shouldConfigure;
        // Claims configuration under the lock so that two overlapping ready events configure only
        // once. The native calls then run outside the lock.
        lock (_syncRoot)
        {
            shouldConfigure = !_remoteConfigured && !_remoteConfigurationInProgress;
            if (shouldConfigure)
            {
                _remoteConfigurationInProgress = true;
            }
        }

        if (!shouldConfigure)
        {
            return;
        }

        try
        {
            ConfigureRemoteMonitoring(client);
            // Stays true until Stop resets it, so later ready events on the same client do
            // nothing.
            lock (_syncRoot)
            {
                _remoteConfigured = true;
                _remoteConfigurationInProgress = false;
            }
        }
        catch (Exception ex)
        {
            // Clearing only the in-progress flag after a failure lets the next ready event try
            // again.
            lock (_syncRoot)
            {
                _remoteConfigurationInProgress = false;
            }

            _logger.LogError(ex, "Failed to configure ConMon remote monitoring.");
        }
    }

    /// <summary>
    /// A response whose id is not pending yet is kept until its sender tracks the request.
    /// </summary>
    private void OnNativeResponse(nint client, nint requestId, int result)
    {
        // Example: a send returns id 7 and its response arrives first. This method stores
        // _earlyResponses[7], and TrackOrPublishResult later removes that entry and publishes it.
        // In the other order, this method finds 7 in _pendingRequests and publishes it here.
        PendingRequest? pending;
        lock (_syncRoot)
        {
            if (!_pendingRequests.TryGetValue(requestId, out pending))
            {
                _earlyResponses[requestId] = result;
                return;
            }

            _pendingRequests.Remove(requestId);
        }

        TryEnqueueEvent(
            ConmonEventEnvelope.FromOperationResult(new ConmonOperationResult(pending.Kind, pending.Target, result)),
            "operation result");
    }

    /// <summary>
    /// Reuses the delegates that RegisterCallbacks keeps alive, and the null-forgiving operators
    /// assume it already ran. Subscriptions are sent only when the monitoring registration returned
    /// zero. Every native result goes through TrackOrPublishResult with its kind and target.
    /// </summary>
    private void ConfigureRemoteMonitoring(nint client)
    {
        var monitorCallback = Marshal.GetFunctionPointerForDelegate(_monitoringMessageCallback!);
        var responseCallback = Marshal.GetFunctionPointerForDelegate(_responseCallback!);
        // Uses default options when StartAsync has not stored any.
        var options = _options ?? new ConmonListenerOptions();
        var channelType = (ushort)options.ChannelType;

        var monitorResult = _nativeApi.ConmonClientRegisterMonitoringMessages(
            client,
            responseCallback,
            out var monitorRequestId,
            channelType,
            (ushort)ConmonChannelDirection.Rx,
            monitorCallback);
        TrackOrPublishResult(monitorRequestId, ConmonOperationKind.RegisterMonitoring, null, monitorResult);
        if (monitorResult != 0)
        {
            return;
        }

        if (options.SubscribeAll)
        {
            var subscribeAllResult = _nativeApi.ConmonClientSubscribeGlobal(
                client,
                responseCallback,
                out var subscribeAllRequestId,
                channelType);
            TrackOrPublishResult(
                subscribeAllRequestId,
                ConmonOperationKind.SubscribeGlobal,
                null,
                subscribeAllResult);
        }

        // These names were normalized in StartAsync. Each name gets its own request and its own
        // result, with the name as the target.
        foreach (var targetDeviceName in options.TargetDeviceNames)
        {
            var subscribeResult = _nativeApi.ConmonClientSubscribe(
                client,
                responseCallback,
                out var subscribeRequestId,
                channelType,
                targetDeviceName);
            TrackOrPublishResult(subscribeRequestId, ConmonOperationKind.Subscribe, targetDeviceName, subscribeResult);
        }
    }

    /// <summary>
    /// Sends an Audinate vendor query to one device.
    /// The outcome is published through <see cref="OperationResults"/>; this call does not block waiting for it.
    /// </summary>
    /// <param name="targetDeviceName">Name of the target device.</param>
    /// <param name="messageType">Audinate vendor message ID.</param>
    /// <returns>Zero when the send was accepted; otherwise a native error code.</returns>
    public int SendAudinateQuery(string targetDeviceName, ushort messageType)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        if (string.IsNullOrWhiteSpace(targetDeviceName))
        {
            throw new ArgumentException("Target device name is required.", nameof(targetDeviceName));
        }

        // Held until the send returns, so Stop cannot delete the client under it.
        using var clientScope = _clientGate.EnterScope();
        nint client;
        lock (_syncRoot)
        {
            // Rejects the send after Stop, which clears _started before it deletes the client.
            if (!_started || _clientHandle == nint.Zero)
            {
                throw new InvalidOperationException("ConMon listener is not started.");
            }

            client = _clientHandle;
        }

        var responseCallback = Marshal.GetFunctionPointerForDelegate(_responseCallback!);
        // The same trimmed name is sent and used as the target of the result.
        var trimmed = targetDeviceName.Trim();
        var result = _nativeApi.ConmonClientSendAudinateQuery(
            client,
            responseCallback,
            out var requestId,
            trimmed,
            messageType);
        TrackOrPublishResult(requestId, ConmonOperationKind.SendAudinateQuery, trimmed, result);
        return result;
    }

    /// <summary>
    /// A zero id is published at once with the call's own return code. Any other id waits for the
    /// response callback, and the response result is what gets published.
    /// </summary>
    private void TrackOrPublishResult(nint requestId, ConmonOperationKind kind, string? target, int result)
    {
        if (requestId == nint.Zero)
        {
            TryEnqueueEvent(
                ConmonEventEnvelope.FromOperationResult(new ConmonOperationResult(kind, target, result)),
                "operation result");
            return;
        }

        lock (_syncRoot)
        {
            // The response may have come on the dispatcher thread before this call.
            if (!_earlyResponses.Remove(requestId, out var earlyResult))
            {
                _pendingRequests[requestId] = new PendingRequest(kind, target);
                return;
            }

            // The response result replaces the code the send returned.
            result = earlyResult;
        }

        TryEnqueueEvent(
            ConmonEventEnvelope.FromOperationResult(new ConmonOperationResult(kind, target, result)),
            "operation result");
    }

    /// <summary>
    /// Called from native callbacks, so it never waits: when the channel is full, the event is
    /// dropped with a warning.
    /// </summary>
    private void TryEnqueueEvent(ConmonEventEnvelope envelope, string eventName)
    {
        if (_channel.Writer.TryWrite(envelope))
        {
            return;
        }

        _logger.LogWarning("Dropping ConMon {EventName} because the event channel is full.", eventName);
    }

    /// <summary>
    /// Sends each envelope to the subject for its Kind. The null-forgiving operators rely on each
    /// factory setting the field that matches its kind. The loop ends when disposal completes the
    /// writer or cancels the token.
    /// </summary>
    private async Task ProcessEventsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var envelope in _channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                switch (envelope.Kind)
                {
                    case ConmonEventKind.Connection:
                        _connectionChanged.OnNext(envelope.Connection!);
                        break;
                    case ConmonEventKind.Message:
                        _messages.OnNext(envelope.Message!);
                        break;
                    case ConmonEventKind.SubscriptionChange:
                        _subscriptionChanges.OnNext(envelope.SubscriptionChange!);
                        break;
                    case ConmonEventKind.DeviceIdentity:
                        _deviceIdentities.OnNext(envelope.DeviceIdentity!);
                        break;
                    case ConmonEventKind.OperationResult:
                        _operationResults.OnNext(envelope.OperationResult!);
                        break;
                    case ConmonEventKind.InterfaceStatus:
                        _interfaceStatuses.OnNext(envelope.InterfaceStatus!);
                        break;
                    case ConmonEventKind.IfStats:
                        _ifStats.OnNext(envelope.IfStats!);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug("ConMon event processing cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ConMon event processing failed.");
            _channel.Writer.TryComplete(ex);
            throw;
        }
    }

    /// <summary>
    /// Holds what to report when the response for a tracked id arrives.
    /// </summary>
    private sealed record PendingRequest(ConmonOperationKind Kind, string? Target);

    /// <summary>
    /// Exactly one payload field is set, and it matches Kind. IfStats has a default value so the
    /// six-argument factories compile; only FromIfStats passes it.
    /// </summary>
    private sealed record ConmonEventEnvelope(
        ConmonEventKind Kind,
        ConmonConnectionEvent? Connection,
        ConmonMonitoringMessage? Message,
        ConmonSubscriptionChange? SubscriptionChange,
        ConmonDeviceIdentity? DeviceIdentity,
        ConmonOperationResult? OperationResult,
        ConmonInterfaceStatus? InterfaceStatus,
        ConmonIfStats? IfStats = null)
    {
        public static ConmonEventEnvelope FromConnection(ConmonConnectionEvent value) =>
            new(ConmonEventKind.Connection, value, null, null, null, null, null);

        public static ConmonEventEnvelope FromMessage(ConmonMonitoringMessage value) =>
            new(ConmonEventKind.Message, null, value, null, null, null, null);

        public static ConmonEventEnvelope FromSubscriptionChange(ConmonSubscriptionChange value) =>
            new(ConmonEventKind.SubscriptionChange, null, null, value, null, null, null);

        public static ConmonEventEnvelope FromDeviceIdentity(ConmonDeviceIdentity value) =>
            new(ConmonEventKind.DeviceIdentity, null, null, null, value, null, null);

        public static ConmonEventEnvelope FromOperationResult(ConmonOperationResult value) =>
            new(ConmonEventKind.OperationResult, null, null, null, null, value, null);

        public static ConmonEventEnvelope FromInterfaceStatus(ConmonInterfaceStatus value) =>
            new(ConmonEventKind.InterfaceStatus, null, null, null, null, null, value);

        public static ConmonEventEnvelope FromIfStats(ConmonIfStats value) =>
            new(ConmonEventKind.IfStats, null, null, null, null, null, null, value);
    }

    /// <summary>
    /// Selects which envelope field is read and which subject receives it.
    /// </summary>
    private enum ConmonEventKind
    {
        Connection,
        Message,
        SubscriptionChange,
        DeviceIdentity,
        OperationResult,
        InterfaceStatus,
        IfStats,
    }
}
