using System;

namespace Dante.Core.Interop;
/// <summary>
/// Provides a strongly typed implementation of the browsing API by invoking the native DBrowse* methods defined in
/// <see cref="NativeDanteApi"/>.
/// </summary>
/// <remarks>This class serves as a managed wrapper around the native DBrowse API, enabling discovery and
/// interaction with Dante-enabled devices on the network. All methods delegate directly to their corresponding native
/// counterparts, preserving their original behavior and error handling conventions. This class is intended for use by
/// higher-level services that require browsing capabilities but should not expose native details to consumers. All
/// method calls should be marshalled onto the dispatcher owned thread.</remarks>
public sealed class NativeBrowsingApiImpl : INativeBrowsingApi
{
    /// <inheritdoc/>
    public int DbBrowseNew(uint browseTypes, out nint browse) =>
        NativeDanteApi.DbBrowseNew(browseTypes, out browse);

    /// <inheritdoc/>
    public int DbBrowseConfigInitDefaults(nint browse, ref DanteWrapperBrowseConfig config) =>
        NativeDanteApi.DbBrowseConfigInitDefaults(browse, ref config);

    /// <inheritdoc/>
    public int DbBrowseStartConfig(nint browse, ref DanteWrapperBrowseConfig config) =>
        NativeDanteApi.DbBrowseStartConfig(browse, ref config);

    /// <inheritdoc/>
    public void DbBrowseStop(nint browse) => NativeDanteApi.DbBrowseStop(browse);

    /// <inheritdoc/>
    public void DbBrowseDelete(nint browse) => NativeDanteApi.DbBrowseDelete(browse);

    /// <inheritdoc/>
    public int DbBrowseRediscover(nint browse) => NativeDanteApi.DbBrowseRediscover(browse);

    /// <inheritdoc/>
    public void DbBrowseSetNodeChangedCallback(nint browse, nint fnPtr) =>
        NativeDanteApi.DbBrowseSetNodeChangedCallback(browse, fnPtr);

    /// <inheritdoc/>
    public void DbBrowseSetNetworkChangedCallback(nint browse, nint fnPtr) =>
        NativeDanteApi.DbBrowseSetNetworkChangedCallback(browse, fnPtr);

    /// <inheritdoc/>
    public void DbBrowseSetSdpChangedCallback(nint browse, nint fnPtr) =>
        NativeDanteApi.DbBrowseSetSdpChangedCallback(browse, fnPtr);

    /// <inheritdoc/>
    public nint DbBrowseGetNetwork(nint browse) => NativeDanteApi.DbBrowseGetNetwork(browse);

    /// <inheritdoc/>
    public int DbBrowseNetworkGetNumDevices(nint network) =>
        NativeDanteApi.DbBrowseNetworkGetNumDevices(network);

    /// <inheritdoc/>
    public nint DbBrowseNetworkDeviceAtIndex(nint network, int index) =>
        NativeDanteApi.DbBrowseNetworkDeviceAtIndex(network, index);

    /// <inheritdoc/>
    public void DbBrowseDeviceGetInfo(nint device, out DanteDeviceInfoNative info) =>
        NativeDanteApi.DbBrowseDeviceGetInfo(device, out info);

    /// <inheritdoc/>
    public int DbBrowseDeviceReconfirm(nint browse, string name) =>
        NativeDanteApi.DbBrowseDeviceReconfirm(browse, name);

    /// <inheritdoc/>
    public int DbBrowseDeviceReconfirmByHandle(nint device) =>
        NativeDanteApi.DbBrowseDeviceReconfirmByHandle(device);

    /// <inheritdoc/>
    public int DbBrowseDeviceReresolve(nint browse, string name) =>
        NativeDanteApi.DbBrowseDeviceReresolve(browse, name);

    /// <inheritdoc/>
    public int DbBrowseDeviceRelookup(nint browse, string name) =>
        NativeDanteApi.DbBrowseDeviceRelookup(browse, name);

    /// <inheritdoc/>
    public int DbBrowseSetAllowDisappearSeconds(nint browse, uint seconds) =>
        NativeDanteApi.DbBrowseSetAllowDisappearSeconds(browse, seconds);
}
