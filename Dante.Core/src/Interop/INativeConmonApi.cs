/*
 * Native ConMon client calls: ConmonClientNew hands out the client handle that every other call
 * takes, and callbacks are set as raw function pointers. The four request calls start an operation
 * and return its request id, and the native side reports the outcome to resultFnPtr with that id.
 */
using Dante.Core.Conmon.Models;

namespace Dante.Core.Interop;

/// <summary>
/// The ConMon client calls of the native library (implemented by <see cref="NativeConmonApiImpl"/>).
/// </summary>
public interface INativeConmonApi
{
    int ConmonClientNew(string clientName, out nint client);
    int ConmonClientDelete(nint client);
    void ConmonClientSetContext(nint client, nint context);
    nint ConmonClientGetContext(nint client);
    int ConmonClientGetState(nint client);
    bool ConmonClientIsLocalReady(nint client);
    bool ConmonClientIsRemoteReady(nint client);
    nint ConmonClientGetDanteDeviceName(nint client);
    nint ConmonClientGetDnsDomainName(nint client);
    ConmonNetworksSnapshot? ConmonClientGetNetworks(nint client);
    int ConmonClientAutoConnect(nint client);
    int ConmonClientDisconnect(nint client);
    void ConmonClientSetConnectionStateChangedCallback(nint client, nint fnPtr);
    void ConmonClientSetEventCallback(nint client, nint fnPtr);
    void ConmonClientSetSubscriptionsChangedCallback(nint client, nint fnPtr);
    void ConmonClientSetDeviceIdentityCallback(nint client, nint fnPtr);
    void ConmonClientSetInterfaceStatusCallback(nint client, nint fnPtr);
    void ConmonClientSetIfStatsCallback(nint client, nint fnPtr);
    /// <summary>
    /// channelType and channelDirection are the ushort codes of ConmonChannelType and
    /// ConmonChannelDirection, e.g. Monitoring 8 and Rx 1; monitoringFnPtr receives each monitoring
    /// message.
    /// </summary>
    int ConmonClientRegisterMonitoringMessages(nint client, nint resultFnPtr, out nint requestId, ushort channelType, ushort channelDirection, nint monitoringFnPtr);
    int ConmonClientSubscribe(nint client, nint resultFnPtr, out nint requestId, ushort channelType, string deviceName);
    int ConmonClientSubscribeGlobal(nint client, nint resultFnPtr, out nint requestId, ushort channelType);
    /// <summary>
    /// messageType is a ConmonQueryMessageType code such as 0x20 for DeviceIdentity; the answer
    /// comes through the matching identity, interface-status or if-stats callback set above.
    /// </summary>
    int ConmonClientSendAudinateQuery(nint client, nint resultFnPtr, out nint requestId, string deviceName, ushort messageType);
}
