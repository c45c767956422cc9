/*
 * Wraps a native Dante browse handle and republishes its device and SDP notifications as Rx
 * observables. StartAsync lazily starts one background processor, creates the handle once,
 * registers delegates as native callbacks and starts browsing. Native callbacks enqueue
 * BrowseEvent values into a bounded channel, and ProcessEventsAsync drains them into the subjects.
 * The handle, browsing flag, callback registration and processor task are shared under _syncRoot.
 * Dispose stops browsing, clears callbacks, deletes the handle, frees the delegate handles and
 * ends the channel and processor, then completes every subject.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Channels;
using Dante.Core.Interop;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Browsing;

public sealed partial class DanteBrowseSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Carries one native struct by value, with the other left at default; Kind says which field is
    /// meaningful.
    /// </summary>
    private readonly struct BrowseEvent
    {
        private BrowseEvent(BrowseEventKind kind, DanteDeviceInfoNative deviceInfo, DanteSdpInfoNative sdpInfo)
        {
            Kind = kind;
            DeviceInfo = deviceInfo;
            SdpInfo = sdpInfo;
        }

        public BrowseEventKind Kind { get; }
        public DanteDeviceInfoNative DeviceInfo { get; }
        public DanteSdpInfoNative SdpInfo { get; }

        public static BrowseEvent FromDevice(in DanteDeviceInfoNative info)
            => new(BrowseEventKind.Device, info, default);

        public static BrowseEvent FromSdp(in DanteSdpInfoNative info)
            => new(BrowseEventKind.Sdp, default, info);
    }

    private enum BrowseEventKind
    {
        Device,
        Sdp
    }

    private const int EventChannelCapacity = 1024;

    private readonly INativeBrowsingApi _nativeApi;
    private readonly ILogger<DanteBrowseSession> _logger;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Writers use TryWrite, which returns false instead of waiting when the 1024 slots are full,
    /// so the Wait mode never blocks a callback thread. SingleReader matches the one processor
    /// task.
    /// </summary>
    private readonly Channel<BrowseEvent> _channel = Channel.CreateBounded<BrowseEvent>(new BoundedChannelOptions(EventChannelCapacity)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly Subject<DanteDevice> _deviceAdded = new();
    private readonly Subject<DanteDevice> _deviceChanged = new();
    private readonly Subject<DanteDevice> _deviceRemoved = new();
    private readonly Subject<DanteSdpDescriptor> _sdpSubject = new();
    private readonly CancellationTokenSource _eventProcessingCts = new();

    /// <summary>
    /// Created once by StartAsync and kept across stop/start cycles; only dispose deletes it and
    /// resets it to zero.
    /// </summary>
    private nint _browseHandle;
    private bool _browsing;
    private DeviceChangedCallback? _nodeCallback;
    private SdpChangedCallback? _sdpCallback;
    /// <summary>
    /// These GCHandles keep the callback delegates reachable while native code holds only their
    /// function pointers.
    /// </summary>
    private GCHandle _nodeCallbackHandle;
    private GCHandle _sdpCallbackHandle;
    private bool _callbacksRegistered;
    private Task? _eventProcessingTask;
    private Task? _disposeTask;
    /// <summary>
    /// 0 until dispose begins, then set to 1 exactly once by a compare-exchange; public entry
    /// points check it.
    /// </summary>
    private int _disposeState;

    public DanteBrowseSession(INativeBrowsingApi nativeApi, ILogger<DanteBrowseSession>? logger = null)
    {
        _nativeApi = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DanteBrowseSession>.Instance;
    }

    public IObservable<DanteDevice> DeviceAdded => _deviceAdded.AsObservable();
    public IObservable<DanteDevice> DeviceChanged => _deviceChanged.AsObservable();
    public IObservable<DanteDevice> DeviceRemoved => _deviceRemoved.AsObservable();
    public IObservable<DanteSdpDescriptor> SdpDescriptorAdded => _sdpSubject.AsObservable();
    public nint BrowseHandle => _browseHandle;

    /// <summary>
    /// Starts browsing with the provided configuration.
    /// </summary>
    public async Task StartAsync(uint browseTypes, DanteWrapperBrowseConfig config, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, nameof(DanteBrowseSession));
        ct.ThrowIfCancellationRequested();

        _logger.LogInformation("DanteBrowseSession starting. BrowseTypes=0x{BrowseTypes:X}", browseTypes);
        // Runs before the lock and even when already browsing, so a processor that has faulted
        // makes every later start throw.
        EnsureEventProcessingStarted();

        lock (_syncRoot)
        {
            if (_browsing)
            {
                _logger.LogDebug("StartAsync ignored because the browse session is already running.");
                return;
            }

            // A handle left from an earlier start is reused, so a stop followed by a start does
            // not create a second native object.
            if (_browseHandle == IntPtr.Zero)
            {
                int result = _nativeApi.DbBrowseNew(browseTypes, out _browseHandle);
                if (result != 0)
                {
                    throw new DanteInitializationException($"DbBrowseNew() failed with error {result}", result);
                }
            }

            // Callbacks are set before DbBrowseStartConfig, so the native side has a target from
            // the moment browsing begins; this call runs under _syncRoot, which RegisterCallbacks
            // relies on.
            RegisterCallbacks();

            int startResult = _nativeApi.DbBrowseStartConfig(_browseHandle, ref config);
            if (startResult != 0)
            {
                // On failure _browsing stays false while the handle and callbacks remain, so a
                // retried StartAsync reuses both and RegisterCallbacks skips re-registration.
                throw new DanteInitializationException($"DbBrowseStartConfig() failed with error {startResult}", startResult);
            }

            _browsing = true;
        }

        _logger.LogInformation("DanteBrowseSession started successfully.");
        // All work above is synchronous, so the returned task is already complete.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Stops the active browse operation.
    /// </summary>
    public void StopBrowsing()
    {
        // The stop runs under the lock that dispose takes before it deletes the handle.
        lock (_syncRoot)
        {
            // TryTransitionToStopped takes the same lock again; Monitor locks are reentrant, so
            // this nesting is allowed. It returns false when not browsing, which makes repeated
            // stops no-ops.
            if (!TryTransitionToStopped(out var handle))
            {
                return;
            }

            _nativeApi.DbBrowseStop(handle);
        }

        _logger.LogInformation("DanteBrowseSession stopped.");
    }

    public void PrepareForShutdown()
    {
        // After this, callbacks are cleared but the handle is kept, so a later StartAsync
        // registers the existing delegates again.
        if (Volatile.Read(ref _disposeState) != 0)
        {
            return;
        }

        StopBrowsing();
        UnregisterCallbacks();
    }

    private void TryEnqueueEvent(BrowseEvent browseEvent, string eventName)
    {
        // Fails when the channel holds 1024 unread events or has been completed by dispose or a
        // processor fault; the event is then lost, with only a warning.
        if (_channel.Writer.TryWrite(browseEvent))
        {
            return;
        }

        _logger.LogWarning("Channel write failed for {EventName}; event dropped.", eventName);
    }

    private async Task ProcessEventsAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends when the writer is completed and the queue drained, or throws on
            // cancellation. Dispose cancels right after completing the writer, so queued events
            // may never be published.
            await foreach (var browseEvent in _channel.Reader.ReadAllAsync(ct))
            {
                switch (browseEvent.Kind)
                {
                    case BrowseEventKind.Device:
                        {
                            var info = browseEvent.DeviceInfo;
                            var device = DanteDevice.FromNative(info);
                            _logger.LogDebug(
                                "DeviceDiscoveredAt {Timestamp} Device {DeviceName}",
                                DateTimeOffset.UtcNow.ToString("O"),
                                device.Name);

                            // Change kinds other than these three publish nothing. An exception
                            // from a subscriber's OnNext ends the loop through the general catch
                            // below.
                            switch (DanteDevice.GetChangeEvent(info))
                            {
                                case DeviceChangeEvent.Added:
                                    _deviceAdded.OnNext(device);
                                    break;
                                case DeviceChangeEvent.Removed:
                                    _deviceRemoved.OnNext(device);
                                    break;
                                case DeviceChangeEvent.Changed:
                                    _deviceChanged.OnNext(device);
                                    break;
                            }

                            break;
                        }

                    case BrowseEventKind.Sdp:
                        _sdpSubject.OnNext(DanteSdpDescriptor.FromNative(browseEvent.SdpInfo));
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogDebug("Browse event processing cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Browse event processing failed.");
            // Completing the writer with the error makes later TryWrite calls fail, and rethrowing
            // faults the task that EnsureEventProcessingStarted checks.
            _channel.Writer.TryComplete(ex);
            throw;
        }
    }

    /// <summary>
    /// Synchronous dispose wrapper; prefer DisposeAsync from async code paths.
    /// </summary>
    public void Dispose()
    {
        // Starts disposal but does not wait for the processor or for subjects to complete.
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

    private Task EnsureDisposeStarted()
    {
        // Fast path for repeat calls once a dispose task has been published.
        var existingDisposeTask = Volatile.Read(ref _disposeTask);
        if (existingDisposeTask != null)
        {
            return existingDisposeTask;
        }

        if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
        {
            // A loser of the exchange gets the published task, or a completed task if the winner
            // has not published it yet.
            return Volatile.Read(ref _disposeTask) ?? Task.CompletedTask;
        }

        var disposeStopwatch = Stopwatch.StartNew();
        _logger.LogInformation("DanteBrowseSession disposing.");
        StopBrowsing();
        // Clearing callbacks before deleting the handle means native code holds no pointer to a
        // delegate that is about to be freed.
        UnregisterCallbacks();

        nint handle;
        lock (_syncRoot)
        {
            // Swapped to zero under the lock so StartAsync or StopBrowsing never see a deleted
            // handle.
            handle = _browseHandle;
            _browseHandle = IntPtr.Zero;
        }

        if (handle != IntPtr.Zero)
        {
            _nativeApi.DbBrowseDelete(handle);
        }

        // Freed only after the native callbacks are cleared and the handle deleted, so no function
        // pointer outlives its delegate.
        if (_nodeCallbackHandle.IsAllocated)
        {
            _nodeCallbackHandle.Free();
        }

        if (_sdpCallbackHandle.IsAllocated)
        {
            _sdpCallbackHandle.Free();
        }

        // Completing the writer makes any late callback writes fail rather than queue; cancelling
        // then stops the reader.
        _channel.Writer.TryComplete();
        _eventProcessingCts.Cancel();

        var task = CompleteDisposeAsync(disposeStopwatch);
        return Interlocked.CompareExchange(ref _disposeTask, task, null) ?? task;
    }

    /// <summary>
    /// Completes the subjects only after the processor has ended, so no OnNext can follow an
    /// OnCompleted.
    /// </summary>
    private async Task CompleteDisposeAsync(Stopwatch disposeStopwatch)
    {
        try
        {
            await ObserveEventProcessingCompletionAsync().ConfigureAwait(false);
        }
        finally
        {
            _deviceAdded.OnCompleted();
            _deviceChanged.OnCompleted();
            _deviceRemoved.OnCompleted();
            _sdpSubject.OnCompleted();
            _eventProcessingCts.Dispose();
            _logger.LogInformation("DanteBrowseSession disposed in {ElapsedMs} ms.", disposeStopwatch.ElapsedMilliseconds);
        }
    }

    private void RegisterCallbacks()
    {
        if (_callbacksRegistered || _browseHandle == IntPtr.Zero)
        {
            return;
        }

        // The delegate is cached in a field so the pointer passed to native code stays tied to one
        // live object across re-registrations.
        _nodeCallback ??= OnNativeDeviceChanged;
        if (!_nodeCallbackHandle.IsAllocated)
        {
            _nodeCallbackHandle = GCHandle.Alloc(_nodeCallback);
        }

        nint nodeCallbackPtr = Marshal.GetFunctionPointerForDelegate(_nodeCallback);
        _nativeApi.DbBrowseSetNodeChangedCallback(_browseHandle, nodeCallbackPtr);

        _sdpCallback ??= OnNativeSdpChanged;
        if (!_sdpCallbackHandle.IsAllocated)
        {
            _sdpCallbackHandle = GCHandle.Alloc(_sdpCallback);
        }

        nint sdpCallbackPtr = Marshal.GetFunctionPointerForDelegate(_sdpCallback);
        _nativeApi.DbBrowseSetSdpChangedCallback(_browseHandle, sdpCallbackPtr);

        _callbacksRegistered = true;
    }

    private void UnregisterCallbacks()
    {
        lock (_syncRoot)
        {
            // Nothing to clear if registration never happened or the handle is already gone.
            if (!_callbacksRegistered || _browseHandle == IntPtr.Zero)
            {
                return;
            }

            // Unsubscribe callbacks before deleting the native object.
            _nativeApi.DbBrowseSetNodeChangedCallback(_browseHandle, IntPtr.Zero);
            _nativeApi.DbBrowseSetSdpChangedCallback(_browseHandle, IntPtr.Zero);
            _callbacksRegistered = false;
        }
    }

    private void EnsureEventProcessingStarted()
    {
        Task? eventProcessingTask;

        lock (_syncRoot)
        {
            // The lock and ??= ensure at most one processor is ever created, matching
            // SingleReader. CancellationToken.None keeps Task.Run from skipping the start;
            // cancellation comes only from _eventProcessingCts.
            eventProcessingTask = _eventProcessingTask ??= Task.Run(() => ProcessEventsAsync(_eventProcessingCts.Token), CancellationToken.None);
        }

        // A faulted processor is never restarted; the caller gets its base exception instead.
        if (eventProcessingTask is { IsFaulted: true })
        {
            throw new InvalidOperationException(
                "Browse event processing is no longer running.",
                eventProcessingTask.Exception?.GetBaseException());
        }
    }

    private async Task ObserveEventProcessingCompletionAsync()
    {
        // Null when StartAsync was never called, so disposal has nothing to wait for.
        var eventProcessingTask = _eventProcessingTask;
        if (eventProcessingTask == null)
        {
            return;
        }

        try
        {
            // Errors are logged, not rethrown, so disposal still completes the subjects and
            // disposes the token source.
            await eventProcessingTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when disposal cancels the processor.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Browse event processing ended with an error during disposal.");
        }
    }

    private bool TryTransitionToStopped(out nint browseHandle)
    {
        lock (_syncRoot)
        {
            if (!_browsing || _browseHandle == IntPtr.Zero)
            {
                browseHandle = IntPtr.Zero;
                return false;
            }

            // The flag is cleared under the lock, so only one caller gets the handle.
            _browsing = false;
            browseHandle = _browseHandle;
            return true;
        }
    }
}
