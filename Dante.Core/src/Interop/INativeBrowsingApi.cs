/*
 * Native browse calls: the browse, network and device handles pass as nint, int results come back
 * as the native library returns them, and callbacks are registered as raw function pointers.
 */
namespace Dante.Core.Interop;

/// <summary>
/// The DNS-SD browse calls of the native library (implemented by <see cref="NativeBrowsingApiImpl"/>).
/// </summary>
public interface INativeBrowsingApi
{
    /// <summary>
    /// browseTypes takes DanteBrowseType bits, e.g. MediaDevice | ConmonDevice gives 0x05.
    /// </summary>
    int DbBrowseNew(uint browseTypes, out nint browse);
    int DbBrowseConfigInitDefaults(nint browse, ref DanteWrapperBrowseConfig config);
    int DbBrowseStartConfig(nint browse, ref DanteWrapperBrowseConfig config);
    void DbBrowseStop(nint browse);
    void DbBrowseDelete(nint browse);
    int DbBrowseRediscover(nint browse);
    /// <summary>
    /// Only the pointer crosses to native code, so the delegate behind fnPtr must stay referenced
    /// for as long as it is set.
    /// </summary>
    void DbBrowseSetNodeChangedCallback(nint browse, nint fnPtr);
    void DbBrowseSetNetworkChangedCallback(nint browse, nint fnPtr);
    void DbBrowseSetSdpChangedCallback(nint browse, nint fnPtr);
    nint DbBrowseGetNetwork(nint browse);
    int DbBrowseNetworkGetNumDevices(nint network);
    nint DbBrowseNetworkDeviceAtIndex(nint network, int index);
    void DbBrowseDeviceGetInfo(nint device, out DanteDeviceInfoNative info);
    int DbBrowseDeviceReconfirm(nint browse, string name);
    int DbBrowseDeviceReconfirmByHandle(nint device);
    int DbBrowseDeviceReresolve(nint browse, string name);
    int DbBrowseDeviceRelookup(nint browse, string name);
    int DbBrowseSetAllowDisappearSeconds(nint browse, uint seconds);
}
