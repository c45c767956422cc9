/*
 * Owns one native device-collection handle from the routing API. Create allocates it and applies
 * the handle count, request limit and media awareness, Handle exposes it, and Dispose deletes it.
 */
using Dante.Core.Interop;

namespace Dante.Core.Routing;

/// <summary>
/// Wrapper for dante_devices (device collection).
/// </summary>
public sealed class DanteDeviceFactory : IDisposable
{
    private readonly INativeRoutingApi _nativeApi;
    private nint _devicesHandle;
    private bool _disposed;

    public DanteDeviceFactory(INativeRoutingApi nativeApi)
    {
        _nativeApi = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
    }

    public nint Handle => _devicesHandle;

    /// <summary>
    /// This can be called once per instance. A second call throws because the handle is already
    /// nonzero, and a nonzero native return code throws before any setting is applied.
    /// </summary>
    public void Create(int maxHandles, int requestLimit)
    {
        if (_devicesHandle != IntPtr.Zero)
        {
            throw new InvalidOperationException("Device factory already created.");
        }

        var ret = _nativeApi.DrDevicesNewDapi(out _devicesHandle);
        if (ret != 0)
        {
            throw new InvalidOperationException($"Failed to create devices: error {ret}");
        }

        _nativeApi.DrDevicesSetNumHandles(_devicesHandle, (uint)maxHandles);
        _nativeApi.DrDevicesSetRequestLimit(_devicesHandle, (uint)requestLimit);
        _nativeApi.DrDevicesSetMediaAware(_devicesHandle);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Deletion is skipped when Create never ran, and clearing the field leaves Handle reading
        // zero afterwards.
        if (_devicesHandle != IntPtr.Zero)
        {
            _nativeApi.DrDevicesDelete(_devicesHandle);
            _devicesHandle = IntPtr.Zero;
        }
    }
}
