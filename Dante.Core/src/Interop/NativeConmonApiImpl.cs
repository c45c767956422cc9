using System;
using Dante.Core.Conmon.Models;

namespace Dante.Core.Interop;
/// <summary>
/// Provides interop methods for direct native access to the Dante Conmon client API.
/// </summary>
/// <remarks>This class exposes methods that delegate calls to corresponding native Conmon functions,
/// enabling low-level communication with the Conmon native library. All methods are provided via a direct interop
/// binding to the native API, and should only be used by higher level classes or when implementing advanced
/// functionality that requires direct native access. Exceptions thrown by this class originate from the native library
/// and may not be safe to propagate across the ABI boundary. Be cautious, and check each method for proper return
/// values. All method calls should be marshalled onto the dispatcher owned thread.</remarks>
public sealed class NativeConmonApiImpl : INativeConmonApi
{
    /// <inheritdoc/>
    public int ConmonClientNew(string clientName, out nint client) =>
        NativeDanteApi.ConmonClientNew(clientName, out client);

    /// <inheritdoc/>
    public int ConmonClientDelete(nint client) =>
        NativeDanteApi.ConmonClientDelete(client);

    /// <inheritdoc/>
    public void ConmonClientSetContext(nint client, nint context) =>
        NativeDanteApi.ConmonClientSetContext(client, context);

    /// <inheritdoc/>
    public nint ConmonClientGetContext(nint client) =>
        NativeDanteApi.ConmonClientGetContext(client);

    /// <inheritdoc/>
    public int ConmonClientGetState(nint client) =>
        NativeDanteApi.ConmonClientGetState(client);

    /// <inheritdoc/>
    public bool ConmonClientIsLocalReady(nint client) =>
        NativeDanteApi.ConmonClientIsLocalReady(client) != 0;

    /// <inheritdoc/>
    public bool ConmonClientIsRemoteReady(nint client) =>
        NativeDanteApi.ConmonClientIsRemoteReady(client) != 0;

    /// <inheritdoc/>
    public nint ConmonClientGetDanteDeviceName(nint client) =>
        NativeDanteApi.ConmonClientGetDanteDeviceName(client);

    /// <inheritdoc/>
    public nint ConmonClientGetDnsDomainName(nint client) =>
        NativeDanteApi.ConmonClientGetDnsDomainName(client);

    /// <inheritdoc/>
    public ConmonNetworksSnapshot? ConmonClientGetNetworks(nint client)
    {
        // A nonzero native status yields null rather than an exception, so callers must treat null
        // as a failed query. The out struct is not read at all on that path.
        if (NativeDanteApi.ConmonClientGetNetworks(client, out var native) != 0)
        {
            return null;
        }
        // NumNetworks arrives as an unsigned count and is cast to int. Both slots are always
        // converted whatever the count says, so a count of 1 still carries a Network1 entry.
        // Callers should use the count to decide which slots are meaningful.
        return new ConmonNetworksSnapshot(
            (int)native.NumNetworks,
            ToInfo(native.Network0),
            ToInfo(native.Network1));

        // Any nonzero IsUp means up. LinkSpeed and IpAddress pass through unchanged, with no unit
        // or byte-order conversion applied here. This local function only copies values and
        // allocates no native memory, so nothing in the snapshot needs releasing. It runs on
        // whatever thread calls ConmonClientGetNetworks, which is expected to be the dispatcher
        // thread.
        ConmonNetworkInfo ToInfo(NativeDanteApi.DanteWrapperConmonNetworkNative n)
            => new(n.IsUp != 0u, n.LinkSpeed, n.IpAddress);
    }

    /// <inheritdoc/>
    public int ConmonClientAutoConnect(nint client) =>
        NativeDanteApi.ConmonClientAutoConnect(client);

    /// <inheritdoc/>
    public int ConmonClientDisconnect(nint client) =>
        NativeDanteApi.ConmonClientDisconnect(client);

    /// <inheritdoc/>
    public void ConmonClientSetConnectionStateChangedCallback(nint client, nint fnPtr) =>
        NativeDanteApi.ConmonClientSetConnectionStateChangedCallback(client, fnPtr);

    /// <inheritdoc/>
    public void ConmonClientSetEventCallback(nint client, nint fnPtr) =>
        NativeDanteApi.ConmonClientSetEventCallback(client, fnPtr);

    /// <inheritdoc/>
    public void ConmonClientSetSubscriptionsChangedCallback(nint client, nint fnPtr) =>
        NativeDanteApi.ConmonClientSetSubscriptionsChangedCallback(client, fnPtr);

    /// <inheritdoc/>
    public void ConmonClientSetDeviceIdentityCallback(nint client, nint fnPtr) =>
        NativeDanteApi.ConmonClientSetDeviceIdentityCallback(client, fnPtr);

    /// <inheritdoc/>
    public void ConmonClientSetInterfaceStatusCallback(nint client, nint fnPtr) =>
        NativeDanteApi.ConmonClientSetInterfaceStatusCallback(client, fnPtr);

    /// <inheritdoc/>
    public void ConmonClientSetIfStatsCallback(nint client, nint fnPtr) =>
        NativeDanteApi.ConmonClientSetIfStatsCallback(client, fnPtr);

    /// <inheritdoc/>
    public int ConmonClientRegisterMonitoringMessages(
        nint client,
        nint resultFnPtr,
        out nint requestId,
        ushort channelType,
        ushort channelDirection,
        nint monitoringFnPtr) =>
        NativeDanteApi.ConmonClientRegisterMonitoringMessages(
            client,
            resultFnPtr,
            out requestId,
            channelType,
            channelDirection,
            monitoringFnPtr);

    /// <inheritdoc/>
    public int ConmonClientSubscribe(
        nint client,
        nint resultFnPtr,
        out nint requestId,
        ushort channelType,
        string deviceName) =>
        NativeDanteApi.ConmonClientSubscribe(
            client,
            resultFnPtr,
            out requestId,
            channelType,
            deviceName);

    /// <inheritdoc/>
    public int ConmonClientSubscribeGlobal(
        nint client,
        nint resultFnPtr,
        out nint requestId,
        ushort channelType) =>
        NativeDanteApi.ConmonClientSubscribeGlobal(
            client,
            resultFnPtr,
            out requestId,
            channelType);

    /// <inheritdoc/>
    public int ConmonClientSendAudinateQuery(
        nint client,
        nint resultFnPtr,
        out nint requestId,
        string deviceName,
        ushort messageType) =>
        NativeDanteApi.ConmonClientSendAudinateQuery(
            client,
            resultFnPtr,
            out requestId,
            deviceName,
            messageType);
}
