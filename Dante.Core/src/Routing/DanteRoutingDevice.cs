using System.Runtime.InteropServices;
using Dante.Core.Interop;
using Dante.Core.Services;

namespace Dante.Core.Routing;

/// <summary>
/// One device opened by name through the native dr_device API. Replies to its requests and its
/// change notices arrive on the dispatcher thread and are passed on as events.
/// </summary>
internal sealed class DanteRoutingDevice : IDisposable
{
    /// <summary>
    /// dr_device state of a device that is resolved and takes requests.
    /// </summary>
    public const int ActiveState = 2;

    private readonly INativeRoutingApi _nativeApi;
    private readonly IDanteNativeDispatcher _dispatcher;
    private readonly RoutingRequestPool _requestPool;
    /// <summary>
    /// Kept in fields for the life of the device, so native code never calls a collected delegate.
    /// </summary>
    private readonly NativeDanteApi.RoutingResponseCallback _responseCallback;
    private readonly NativeDanteApi.RoutingMediaChangedCallback _changedCallback;
    private int _disposed;

    /// <summary>
    /// Starts one native request: device handle and response function in, request id out.
    /// </summary>
    public delegate int RequestStarter(nint device, nint responseFn, out nint requestId);

    public DanteRoutingDevice(
        INativeRoutingApi nativeApi,
        IDanteNativeDispatcher dispatcher,
        RoutingRequestPool requestPool,
        nint devices,
        string name)
    {
        _nativeApi = nativeApi;
        _dispatcher = dispatcher;
        _requestPool = requestPool;
        Name = name;
        _responseCallback = (_, requestId, result) =>
            ResponseReceived?.Invoke(requestId, result, result == 0 ? "accepted" : $"error {result}");
        _changedCallback = (_, _, _) => Changed?.Invoke();

        Handle = _dispatcher.Invoke(() =>
        {
            var result = _nativeApi.DrDeviceOpenRemote(devices, name, out var handle);
            if (result != 0)
            {
                throw new InvalidOperationException($"Opening routing device {name} failed with error {result}.");
            }

            _nativeApi.DrDeviceSetChangedCallback(handle, Marshal.GetFunctionPointerForDelegate(_changedCallback));
            return handle;
        });
    }

    public string Name { get; }

    public nint Handle { get; }

    /// <summary>
    /// Raised for every reply: request id, result (0 = accepted) and a description of the result.
    /// </summary>
    public event Action<nint, int, string>? ResponseReceived;

    /// <summary>
    /// Raised when the device reports that its state, channels or subscriptions may have changed.
    /// </summary>
    public event Action? Changed;

    public bool IsActive =>
        Volatile.Read(ref _disposed) == 0 && _nativeApi.DrDeviceGetState(Handle) == ActiveState;

    public async Task<bool> WaitUntilActiveAsync(TimeSpan timeout, TimeSpan pollInterval, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!IsActive)
        {
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Sends one request and returns the device's result: the start call's own error when it
    /// fails, else the reply's. Throws TimeoutException when no reply comes in time.
    /// </summary>
    public async Task<int> RequestAsync(RequestStarter start, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var slot = await _requestPool.AcquireAsync(cancellationToken).ConfigureAwait(false);
        // Listening starts before the request is sent, so an early reply is buffered, not lost.
        using var pending = new PendingRoutingResponse(this);
        nint requestId = 0;
        var responseFn = Marshal.GetFunctionPointerForDelegate(_responseCallback);
        var result = _dispatcher.Invoke(() => start(Handle, responseFn, out requestId));
        if (result != 0)
        {
            return result;
        }

        pending.BindRequest(requestId);
        return await pending.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _dispatcher.Invoke(() =>
        {
            _nativeApi.DrDeviceSetChangedCallback(Handle, nint.Zero);
            _nativeApi.DrDeviceClose(Handle);
        });
    }
}
