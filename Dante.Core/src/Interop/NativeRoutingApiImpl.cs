/*
 * Forwards each member of INativeRoutingApi to the static NativeDanteApi method of the same name,
 * passing every argument through and handing back the native result unchanged. Nothing is checked,
 * converted or cached, and the class has no fields, so all state lives behind the native handles
 * (devices, device, config, flow, channel, media device) that callers pass in. Most actions follow
 * one pattern: a response function pointer goes in, an int status comes back, and an out request
 * id is produced that can later go to DrDeviceCancelRequest or DrDeviceClearRequestContext. Code
 * written against INativeRoutingApi can use another implementation without any change here.
 */
using System;

namespace Dante.Core.Interop;

/// <summary>
/// Implements <see cref="INativeRoutingApi"/> by delegating to <see cref="NativeDanteApi"/> static P/Invoke declarations.
/// </summary>
public sealed class NativeRoutingApiImpl : INativeRoutingApi
{
    // MARK: - Devices

    public int DrDevicesNewDapi(out IntPtr devices)
    {
        // Both the out handle and the int status come straight from the native call. No status
        // check happens here, so on a failing status the caller still receives whatever handle
        // value the native side wrote.
        return NativeDanteApi.DrDevicesNewDapi(out devices);
    }

    public int DrDevicesDelete(IntPtr devices)
    {
        // The handle is forwarded without a zero test or any record of earlier deletes, so a zero
        // or already-deleted handle reaches the native function as is.
        return NativeDanteApi.DrDevicesDelete(devices);
    }

    public int DrDevicesSetNumHandles(IntPtr devices, uint num)
    {
        return NativeDanteApi.DrDevicesSetNumHandles(devices, num);
    }

    public uint DrDevicesSetRequestLimit(IntPtr devices, uint limit)
    {
        // Returns a uint rather than the int status used by most other calls, and passes on
        // whatever the native function returns.
        return NativeDanteApi.DrDevicesSetRequestLimit(devices, limit);
    }

    public void DrDevicesSetMediaAware(IntPtr devices)
    {
        // Void, so the native outcome of this call is not visible to the caller through this
        // wrapper.
        NativeDanteApi.DrDevicesSetMediaAware(devices);
    }

    public void DrDevicesSetSocketsChangedCallback(IntPtr devices, IntPtr fn)
    {
        // fn is a raw pointer and this class keeps no reference to whatever produced it. Anything
        // that must stay alive for the pointer to remain callable has to be held by the caller.
        NativeDanteApi.DrDevicesSetSocketsChangedCallback(devices, fn);
    }

    public void DrDevicesSetEventCallback(IntPtr devices, IntPtr fn)
    {
        // Same pass-through as the sockets callback setter; IntPtr.Zero is forwarded like any
        // other value.
        NativeDanteApi.DrDevicesSetEventCallback(devices, fn);
    }

    // MARK: - Open Config

    public IntPtr DrDeviceOpenConfigNew(string name)
    {
        // The managed name is handed to the P/Invoke declaration, which decides how it becomes
        // native text. A zero return is passed back as is, not turned into an exception.
        return NativeDanteApi.DrDeviceOpenConfigNew(name);
    }

    public void DrDeviceOpenConfigFree(IntPtr config)
    {
        // No record of freed configs is kept here, so freeing the same pointer twice is not
        // prevented by this wrapper.
        NativeDanteApi.DrDeviceOpenConfigFree(config);
    }

    public void DrDeviceOpenConfigEnableInterfaceByIndex(IntPtr config, uint danteIdx, uint osIdx)
    {
        // danteIdx and osIdx are both uint, so swapping them still compiles; the order given here
        // is the order the native call receives.
        NativeDanteApi.DrDeviceOpenConfigEnableInterfaceByIndex(config, danteIdx, osIdx);
    }

    public void DrDeviceOpenConfigEnableInterfaceByName(IntPtr config, uint danteIdx, string name)
    {
        NativeDanteApi.DrDeviceOpenConfigEnableInterfaceByName(config, danteIdx, name);
    }

    public void DrDeviceOpenConfigEnableAddress(IntPtr config, uint danteIdx, uint addr, ushort port)
    {
        // addr and port are forwarded exactly as given, with no byte-order conversion in this
        // method.
        NativeDanteApi.DrDeviceOpenConfigEnableAddress(config, danteIdx, addr, port);
    }

    public void DrDeviceOpenConfigForceLocal(IntPtr config, int isLocal)
    {
        // isLocal is an int flag; any nonzero value, such as 2 or -1, is forwarded unchanged
        // rather than normalized to 1.
        NativeDanteApi.DrDeviceOpenConfigForceLocal(config, isLocal);
    }

    // MARK: - Device Open / Close

    public int DrDeviceOpenWithConfig(IntPtr devices, IntPtr config, out IntPtr device)
    {
        // Takes both the devices handle and a config handle; the device handle is produced only
        // through the out parameter, and the int status is returned unchanged.
        return NativeDanteApi.DrDeviceOpenWithConfig(devices, config, out device);
    }

    public int DrDeviceOpenLocal(IntPtr devices, out IntPtr device)
    {
        return NativeDanteApi.DrDeviceOpenLocal(devices, out device);
    }

    public int DrDeviceOpenLocalOnPort(IntPtr devices, ushort port, out IntPtr device)
    {
        return NativeDanteApi.DrDeviceOpenLocalOnPort(devices, port, out device);
    }

    public int DrDeviceOpenRemote(IntPtr devices, string name, out IntPtr device)
    {
        return NativeDanteApi.DrDeviceOpenRemote(devices, name, out device);
    }

    public int DrDeviceOpenAddresses(IntPtr devices, uint[] addrs, int count, out IntPtr device)
    {
        // count is forwarded separately from addrs.Length and is not compared with it here, so the
        // two values reach the native call independently.
        return NativeDanteApi.DrDeviceOpenAddresses(devices, addrs, count, out device);
    }

    public int DrDeviceOpenDomainId(IntPtr devices, uint domainId, out IntPtr device)
    {
        return NativeDanteApi.DrDeviceOpenDomainId(devices, domainId, out device);
    }

    public void DrDeviceClose(IntPtr device)
    {
        // Void, so a close on a zero or already-closed handle produces no status for the caller.
        NativeDanteApi.DrDeviceClose(device);
    }

    // MARK: - Request Cancellation

    public int DrDeviceCancelRequest(IntPtr device, IntPtr requestId)
    {
        // requestId is the out value produced by one of the action methods below; the int status
        // of the cancel attempt is returned unchanged.
        return NativeDanteApi.DrDeviceCancelRequest(device, requestId);
    }

    public void DrDeviceClearRequestContext(IntPtr device, IntPtr requestId)
    {
        // Takes the same request id as DrDeviceCancelRequest but returns nothing.
        NativeDanteApi.DrDeviceClearRequestContext(device, requestId);
    }

    // MARK: - Device State

    public int DrDeviceGetState(IntPtr device)
    {
        // The state is a raw int; no mapping to an enum happens here.
        return NativeDanteApi.DrDeviceGetState(device);
    }

    public IntPtr DrDeviceGetName(IntPtr device)
    {
        // Returns a raw pointer with no length. NativeStringDecoder.DecodeAnsi can turn it into
        // text, returning string.Empty for a zero pointer, but it also needs a buffer length bound
        // that this call does not supply.
        return NativeDanteApi.DrDeviceGetName(device);
    }

    public IntPtr DrDeviceGetActualName(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetActualName(device);
    }

    public IntPtr DrDeviceGetAdvertisedName(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetAdvertisedName(device);
    }

    public IntPtr DrDeviceGetDefaultName(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetDefaultName(device);
    }

    public IntPtr DrDeviceGetConnectName(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetConnectName(device);
    }

    public int DrDeviceIsLocal(IntPtr device)
    {
        return NativeDanteApi.DrDeviceIsLocal(device);
    }

    /// <summary>
    /// Error code and error action are read by two separate calls, so they are two distinct native
    /// reads.
    /// </summary>
    public int DrDeviceGetErrorStateError(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetErrorStateError(device);
    }

    /// <summary>
    /// Same raw-pointer return as the name getters, with no decoding here.
    /// </summary>
    public IntPtr DrDeviceGetErrorStateAction(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetErrorStateAction(device);
    }

    public int DrDeviceGetStatusFlags(IntPtr device, out uint flags)
    {
        // The flags value arrives through the out parameter and the status through the return
        // value; the two are not combined here.
        return NativeDanteApi.DrDeviceGetStatusFlags(device, out flags);
    }

    public ushort DrDeviceNumInterfaces(IntPtr device)
    {
        // Counts come back as ushort, so they range from 0 to 65535.
        return NativeDanteApi.DrDeviceNumInterfaces(device);
    }

    public ushort DrDeviceNumTxChannels(IntPtr device)
    {
        return NativeDanteApi.DrDeviceNumTxChannels(device);
    }

    public ushort DrDeviceNumRxChannels(IntPtr device)
    {
        return NativeDanteApi.DrDeviceNumRxChannels(device);
    }

    /// <summary>
    /// Unlike the channel counts, the maximum flow counts use an int status plus an out ushort; the
    /// out value is whatever the native call wrote, independent of the status.
    /// </summary>
    public int DrDeviceMaxTxFlows(IntPtr device, out ushort outMax)
    {
        return NativeDanteApi.DrDeviceMaxTxFlows(device, out outMax);
    }

    public int DrDeviceMaxRxFlows(IntPtr device, out ushort outMax)
    {
        return NativeDanteApi.DrDeviceMaxRxFlows(device, out outMax);
    }

    public int DrDeviceMaxTxLabels(IntPtr device, out ushort outMax)
    {
        return NativeDanteApi.DrDeviceMaxTxLabels(device, out outMax);
    }

    /// <summary>
    /// Latency comes back as a uint and frames per packet as a separate ushort getter; the TX and
    /// RX pairs below follow the same split.
    /// </summary>
    public uint DrDeviceGetTxLatencyUs(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetTxLatencyUs(device);
    }

    public ushort DrDeviceGetTxFpp(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetTxFpp(device);
    }

    public uint DrDeviceGetRxLatencyUs(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetRxLatencyUs(device);
    }

    public ushort DrDeviceGetRxFpp(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetRxFpp(device);
    }

    /// <summary>
    /// Two separate int results: one from DrDeviceHasNetworkLoopback and one from
    /// DrDeviceGetNetworkLoopback, each returned unchanged.
    /// </summary>
    public int DrDeviceHasNetworkLoopback(IntPtr device)
    {
        return NativeDanteApi.DrDeviceHasNetworkLoopback(device);
    }

    public int DrDeviceGetNetworkLoopback(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetNetworkLoopback(device);
    }

    public int DrDeviceIsMediaTypeSupported(IntPtr device, uint mediaType)
    {
        return NativeDanteApi.DrDeviceIsMediaTypeSupported(device, mediaType);
    }

    public int DrDeviceCanRename(IntPtr device, out int outCanRename)
    {
        return NativeDanteApi.DrDeviceCanRename(device, out outCanRename);
    }

    /// <summary>
    /// hosts and ports may be null and are forwarded as null. count is passed by ref, so any value
    /// the native call writes back reaches the caller's variable.
    /// </summary>
    public int DrDeviceGetAddresses(IntPtr device, uint[]? hosts, ushort[]? ports, ref uint count)
    {
        return NativeDanteApi.DrDeviceGetAddresses(device, hosts, ports, ref count);
    }

    public void DrDeviceSetChangedCallback(IntPtr device, IntPtr fn)
    {
        NativeDanteApi.DrDeviceSetChangedCallback(device, fn);
    }

    public void DrDeviceSetContext(IntPtr device, IntPtr context)
    {
        // The context pointer is handed to the native side; this class does not hold it, and
        // DrDeviceGetContext reads it back from there.
        NativeDanteApi.DrDeviceSetContext(device, context);
    }

    public IntPtr DrDeviceGetContext(IntPtr device)
    {
        return NativeDanteApi.DrDeviceGetContext(device);
    }

    // MARK: - Device Actions

    public int DrDevicePing(IntPtr device, IntPtr responseFn, out IntPtr requestId)
    {
        // Actions take responseFn and return a request id through the out parameter; the int is
        // only the immediate status of issuing the request.
        return NativeDanteApi.DrDevicePing(device, responseFn, out requestId);
    }

    public int DrDeviceQueryCapabilities(IntPtr device, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceQueryCapabilities(device, responseFn, out requestId);
    }

    /// <summary>
    /// component is a plain int; no range check or enum conversion happens here, and the staleness
    /// methods below take the same kind of value.
    /// </summary>
    public int DrDeviceUpdateComponent(IntPtr device, IntPtr responseFn, int component, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceUpdateComponent(device, responseFn, component, out requestId);
    }

    public int DrDeviceRename(IntPtr device, IntPtr responseFn, string name, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceRename(device, responseFn, name, out requestId);
    }

    public int DrDeviceStoreConfig(IntPtr device, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceStoreConfig(device, responseFn, out requestId);
    }

    public int DrDeviceClearConfig(IntPtr device, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceClearConfig(device, responseFn, out requestId);
    }

    /// <summary>
    /// Here the value argument comes before responseFn, while the channel setters further down put
    /// responseFn before the value; each wrapper keeps the native argument order.
    /// </summary>
    public int DrDeviceSetLockdown(IntPtr device, int lockdown, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetLockdown(device, lockdown, responseFn, out requestId);
    }

    public int DrDeviceSetNetworkLoopback(IntPtr device, int loopback, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetNetworkLoopback(device, loopback, responseFn, out requestId);
    }

    /// <summary>
    /// latency (uint) and fpp (ushort) are forwarded in that order to the TX call; the RX and
    /// unicast variants below take the same pair.
    /// </summary>
    public int DrDeviceSetTxPerformanceUs(IntPtr device, uint latency, ushort fpp, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetTxPerformanceUs(device, latency, fpp, responseFn, out requestId);
    }

    public int DrDeviceSetRxPerformanceUs(IntPtr device, uint latency, ushort fpp, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetRxPerformanceUs(device, latency, fpp, responseFn, out requestId);
    }

    public int DrDeviceSetUnicastPerformanceUs(IntPtr device, uint latency, ushort fpp, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetUnicastPerformanceUs(device, latency, fpp, responseFn, out requestId);
    }

    public int DrDeviceSetTxAudioDelay(IntPtr device, uint delay, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetTxAudioDelay(device, delay, responseFn, out requestId);
    }

    public int DrDeviceSetAes67Prefix(IntPtr device, uint prefix, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceSetAes67Prefix(device, prefix, responseFn, out requestId);
    }

    // MARK: - Component Staleness

    public int DrDeviceIsComponentStale(IntPtr device, int component)
    {
        // Returns the staleness as a raw int, while the two mark methods below are void and report
        // nothing back.
        return NativeDanteApi.DrDeviceIsComponentStale(device, component);
    }

    public void DrDeviceMarkComponentStale(IntPtr device, int component)
    {
        NativeDanteApi.DrDeviceMarkComponentStale(device, component);
    }

    public void DrDeviceMarkAllComponentsStale(IntPtr device)
    {
        NativeDanteApi.DrDeviceMarkAllComponentsStale(device);
    }

    // MARK: - TX Channels

    public IntPtr DrDeviceTxChannelAtIndex(IntPtr device, ushort index)
    {
        // index is not checked against DrDeviceNumTxChannels here; an out-of-range index goes
        // straight to the native call, whose pointer result is returned as is.
        return NativeDanteApi.DrDeviceTxChannelAtIndex(device, index);
    }

    public ushort DrTxChannelGetId(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetId(tx);
    }

    public IntPtr DrTxChannelGetName(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetName(tx);
    }

    public IntPtr DrTxChannelGetDefaultName(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetDefaultName(tx);
    }

    public int DrTxChannelIsStale(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelIsStale(tx);
    }

    public int DrTxChannelIsMuted(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelIsMuted(tx);
    }

    public int DrTxChannelIsEnabled(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelIsEnabled(tx);
    }

    /// <summary>
    /// The reference level is a signed short, so negative values pass through unchanged.
    /// </summary>
    public short DrTxChannelGetSignalReflevel(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetSignalReflevel(tx);
    }

    public uint DrTxChannelGetMediaType(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetMediaType(tx);
    }

    public IntPtr DrTxChannelGetMediaTypeAbbrev(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetMediaTypeAbbrev(tx);
    }

    public IntPtr DrTxChannelGetFormatString(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetFormatString(tx);
    }

    public ushort DrTxChannelGetDisplayGroupId(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetDisplayGroupId(tx);
    }

    public IntPtr DrTxChannelGetExtStatusString(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetExtStatusString(tx);
    }

    public ushort DrTxChannelGetExtStatus(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetExtStatus(tx);
    }

    public int DrTxChannelIsReadOnly(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelIsReadOnly(tx);
    }

    public IntPtr DrTxChannelGetEncryptionString(IntPtr tx)
    {
        return NativeDanteApi.DrTxChannelGetEncryptionString(tx);
    }

    /// <summary>
    /// responseFn comes before the new name; the native call owns the request, and its id comes
    /// back through the out parameter.
    /// </summary>
    public int DrTxChannelSetName(IntPtr tx, IntPtr responseFn, string name, out IntPtr requestId)
    {
        return NativeDanteApi.DrTxChannelSetName(tx, responseFn, name, out requestId);
    }

    public int DrTxChannelSetMuted(IntPtr tx, IntPtr responseFn, int muted, out IntPtr requestId)
    {
        return NativeDanteApi.DrTxChannelSetMuted(tx, responseFn, muted, out requestId);
    }

    public int DrTxChannelSetEnabled(IntPtr tx, IntPtr responseFn, int enabled, out IntPtr requestId)
    {
        return NativeDanteApi.DrTxChannelSetEnabled(tx, responseFn, enabled, out requestId);
    }

    public int DrTxChannelSetSignalReflevel(IntPtr tx, IntPtr responseFn, short dbu, out IntPtr requestId)
    {
        // dbu is a signed short, matching the type returned by DrTxChannelGetSignalReflevel.
        return NativeDanteApi.DrTxChannelSetSignalReflevel(tx, responseFn, dbu, out requestId);
    }

    // MARK: - RX Channels

    public IntPtr DrDeviceRxChannelAtIndex(IntPtr device, ushort index)
    {
        // Same unchecked index pass-through as the TX channel lookup, using a ushort index.
        return NativeDanteApi.DrDeviceRxChannelAtIndex(device, index);
    }

    public ushort DrRxChannelGetId(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetId(rx);
    }

    public IntPtr DrRxChannelGetName(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetName(rx);
    }

    public IntPtr DrRxChannelGetDefaultName(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetDefaultName(rx);
    }

    public int DrRxChannelIsStale(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelIsStale(rx);
    }

    public int DrRxChannelIsMuted(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelIsMuted(rx);
    }

    public IntPtr DrRxChannelGetSubscription(IntPtr rx)
    {
        // The subscription, its channel and its device are three separate native reads, each
        // returned as a raw pointer.
        return NativeDanteApi.DrRxChannelGetSubscription(rx);
    }

    public IntPtr DrRxChannelGetSubscriptionChannel(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetSubscriptionChannel(rx);
    }

    public IntPtr DrRxChannelGetSubscriptionDevice(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetSubscriptionDevice(rx);
    }

    /// <summary>
    /// Status is a single byte, so it ranges from 0 to 255; the text form comes from
    /// DrRxChannelGetStatusString.
    /// </summary>
    public byte DrRxChannelGetStatus(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetStatus(rx);
    }

    public uint DrRxChannelGetMediaType(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetMediaType(rx);
    }

    public IntPtr DrRxChannelGetMediaTypeAbbrev(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetMediaTypeAbbrev(rx);
    }

    public IntPtr DrRxChannelGetFormatString(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetFormatString(rx);
    }

    public uint DrRxChannelGetSubscriptionLatencyUs(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetSubscriptionLatencyUs(rx);
    }

    public short DrRxChannelGetSignalReflevel(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetSignalReflevel(rx);
    }

    public ushort DrRxChannelGetDisplayGroupId(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetDisplayGroupId(rx);
    }

    /// <summary>
    /// Available and active connection counts are bytes read by separate calls, so they are two
    /// distinct native reads.
    /// </summary>
    public byte DrRxChannelGetConnectionsAvailable(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetConnectionsAvailable(rx);
    }

    public byte DrRxChannelGetConnectionsActive(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetConnectionsActive(rx);
    }

    public IntPtr DrRxChannelGetStatusString(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetStatusString(rx);
    }

    public IntPtr DrRxChannelGetExtStatusString(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetExtStatusString(rx);
    }

    public IntPtr DrRxChannelGetProcStatusString(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetProcStatusString(rx);
    }

    public int DrRxChannelIsReadOnly(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelIsReadOnly(rx);
    }

    public IntPtr DrRxChannelGetEncryptionString(IntPtr rx)
    {
        return NativeDanteApi.DrRxChannelGetEncryptionString(rx);
    }

    // MARK: - RX Channel Actions

    public int DrDeviceGetRxFlowIdForChannel(IntPtr device, IntPtr rx, out ushort outFlowId)
    {
        // Needs both the device and the RX channel handles; the flow id arrives through the out
        // parameter.
        return NativeDanteApi.DrDeviceGetRxFlowIdForChannel(device, rx, out outFlowId);
    }

    public int DrRxChannelSubscribe(IntPtr rx, IntPtr responseFn, string deviceName, string channelName, out IntPtr requestId)
    {
        // Both names are managed strings handed to the P/Invoke declaration in the order device
        // name, then channel name.
        return NativeDanteApi.DrRxChannelSubscribe(rx, responseFn, deviceName, channelName, out requestId);
    }

    public int DrRxChannelSetName(IntPtr rx, IntPtr responseFn, string name, out IntPtr requestId)
    {
        return NativeDanteApi.DrRxChannelSetName(rx, responseFn, name, out requestId);
    }

    public int DrRxChannelSetMuted(IntPtr rx, IntPtr responseFn, int muted, out IntPtr requestId)
    {
        return NativeDanteApi.DrRxChannelSetMuted(rx, responseFn, muted, out requestId);
    }

    // MARK: - TX Flows (Read-Only)

    public ushort DrDeviceNumTxFlows(IntPtr device)
    {
        return NativeDanteApi.DrDeviceNumTxFlows(device);
    }

    public int DrDeviceTxFlowAtIndex(IntPtr device, ushort index, out IntPtr outFlow)
    {
        // The flow handle comes through the out parameter; this class does not track it, so
        // pairing it with DrTxFlowRelease is left to the caller.
        return NativeDanteApi.DrDeviceTxFlowAtIndex(device, index, out outFlow);
    }

    public int DrTxFlowGetId(IntPtr flow, out ushort outId)
    {
        return NativeDanteApi.DrTxFlowGetId(flow, out outId);
    }

    public int DrTxFlowGetName(IntPtr flow, out IntPtr outName)
    {
        return NativeDanteApi.DrTxFlowGetName(flow, out outName);
    }

    public int DrTxFlowGetLatencyUs(IntPtr flow, out uint outLatency)
    {
        return NativeDanteApi.DrTxFlowGetLatencyUs(flow, out outLatency);
    }

    public int DrTxFlowGetFpp(IntPtr flow, out ushort outFpp)
    {
        return NativeDanteApi.DrTxFlowGetFpp(flow, out outFpp);
    }

    public int DrTxFlowNumSlots(IntPtr flow, out ushort outSlots)
    {
        return NativeDanteApi.DrTxFlowNumSlots(flow, out outSlots);
    }

    public int DrTxFlowChannelAtSlot(IntPtr flow, ushort slot, out IntPtr outChannel)
    {
        return NativeDanteApi.DrTxFlowChannelAtSlot(flow, slot, out outChannel);
    }

    public int DrTxFlowNumInterfaces(IntPtr flow, out ushort outCount)
    {
        return NativeDanteApi.DrTxFlowNumInterfaces(flow, out outCount);
    }

    /// <summary>
    /// idx selects one address; host and port come back through two out parameters in a single
    /// call.
    /// </summary>
    public int DrTxFlowAddressAtIndex(IntPtr flow, ushort idx, out uint outHost, out ushort outPort)
    {
        return NativeDanteApi.DrTxFlowAddressAtIndex(flow, idx, out outHost, out outPort);
    }

    public int DrTxFlowRelease(IntPtr flow)
    {
        // Returns the native status of the release unchanged.
        return NativeDanteApi.DrTxFlowRelease(flow);
    }

    // MARK: - TX Flow Config / Management

    public int DrTxFlowConfigNew(IntPtr device, ushort id, ushort numSlots, out IntPtr outConfig)
    {
        // The config built here is then filled by the DrTxFlowConfig setters and handed to either
        // DrTxFlowConfigCommit or DrTxFlowConfigDiscard; nothing in this class enforces that
        // sequence.
        return NativeDanteApi.DrTxFlowConfigNew(device, id, numSlots, out outConfig);
    }

    public int DrTxFlowReplaceChannels(IntPtr flow, out IntPtr outConfig)
    {
        return NativeDanteApi.DrTxFlowReplaceChannels(flow, out outConfig);
    }

    public int DrTxFlowConfigAddChannel(IntPtr config, IntPtr txChannel, ushort slot)
    {
        // slot is a ushort; it is not compared here with the numSlots given when the config was
        // created.
        return NativeDanteApi.DrTxFlowConfigAddChannel(config, txChannel, slot);
    }

    public int DrTxFlowConfigSetName(IntPtr config, string name)
    {
        return NativeDanteApi.DrTxFlowConfigSetName(config, name);
    }

    public int DrTxFlowConfigSetLatencyUs(IntPtr config, uint latency)
    {
        return NativeDanteApi.DrTxFlowConfigSetLatencyUs(config, latency);
    }

    public int DrTxFlowConfigSetFpp(IntPtr config, ushort fpp)
    {
        return NativeDanteApi.DrTxFlowConfigSetFpp(config, fpp);
    }

    public int DrTxFlowConfigSetEncoding(IntPtr config, uint encoding)
    {
        return NativeDanteApi.DrTxFlowConfigSetEncoding(config, encoding);
    }

    public int DrTxFlowConfigCommit(IntPtr device, IntPtr config, IntPtr responseFn, out IntPtr requestId)
    {
        // Commit takes the device handle as well as the config and, like other actions, issues a
        // request with responseFn and an out request id.
        return NativeDanteApi.DrTxFlowConfigCommit(device, config, responseFn, out requestId);
    }

    public int DrTxFlowConfigDiscard(IntPtr config)
    {
        // Discard takes only the config and returns a status directly, with no response function
        // or request id.
        return NativeDanteApi.DrTxFlowConfigDiscard(config);
    }

    public int DrTxFlowDelete(IntPtr device, IntPtr flow, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrTxFlowDelete(device, flow, responseFn, out requestId);
    }

    public int DrDeviceDeleteAllTxFlows(IntPtr device, IntPtr responseFn, out IntPtr requestId)
    {
        // Removes all TX flows through one request; the single request id covers the whole
        // operation.
        return NativeDanteApi.DrDeviceDeleteAllTxFlows(device, responseFn, out requestId);
    }

    // MARK: - RX Flows (Read-Only)

    public ushort DrDeviceNumRxFlows(IntPtr device)
    {
        return NativeDanteApi.DrDeviceNumRxFlows(device);
    }

    public int DrDeviceRxFlowAtIndex(IntPtr device, ushort index, out IntPtr outFlow)
    {
        return NativeDanteApi.DrDeviceRxFlowAtIndex(device, index, out outFlow);
    }

    public int DrRxFlowGetId(IntPtr flow, out ushort outId)
    {
        return NativeDanteApi.DrRxFlowGetId(flow, out outId);
    }

    public int DrRxFlowGetName(IntPtr flow, out IntPtr outName)
    {
        return NativeDanteApi.DrRxFlowGetName(flow, out outName);
    }

    public int DrRxFlowIsMulticast(IntPtr flow, out int outMulticast)
    {
        return NativeDanteApi.DrRxFlowIsMulticast(flow, out outMulticast);
    }

    public int DrRxFlowGetTxDeviceName(IntPtr flow, out IntPtr outName)
    {
        return NativeDanteApi.DrRxFlowGetTxDeviceName(flow, out outName);
    }

    public int DrRxFlowGetTxFlowName(IntPtr flow, out IntPtr outName)
    {
        return NativeDanteApi.DrRxFlowGetTxFlowName(flow, out outName);
    }

    public int DrRxFlowNumSlots(IntPtr flow, out ushort outSlots)
    {
        return NativeDanteApi.DrRxFlowNumSlots(flow, out outSlots);
    }

    public int DrRxFlowRelease(IntPtr flow)
    {
        return NativeDanteApi.DrRxFlowRelease(flow);
    }

    // MARK: - RX Flow Config / Management

    public int DrRxFlowConfigNewManual(IntPtr device, ushort id, ushort numSlots, out IntPtr outConfig)
    {
        // The RX config has only a latency setter here, then goes to commit or discard like the TX
        // config.
        return NativeDanteApi.DrRxFlowConfigNewManual(device, id, numSlots, out outConfig);
    }

    public int DrRxFlowConfigSetLatencyUs(IntPtr config, uint latency)
    {
        return NativeDanteApi.DrRxFlowConfigSetLatencyUs(config, latency);
    }

    public int DrRxFlowConfigCommit(IntPtr device, IntPtr config, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrRxFlowConfigCommit(device, config, responseFn, out requestId);
    }

    public int DrRxFlowConfigDiscard(IntPtr config)
    {
        return NativeDanteApi.DrRxFlowConfigDiscard(config);
    }

    public int DrRxFlowDelete(IntPtr device, IntPtr flow, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrRxFlowDelete(device, flow, responseFn, out requestId);
    }

    public int DrDeviceDeleteAllRxFlows(IntPtr device, IntPtr responseFn, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceDeleteAllRxFlows(device, responseFn, out requestId);
    }

    // MARK: - Batch Configuration

    public int DrDeviceBatchConfigSubscribe(IntPtr device, IntPtr responseFn, ushort count, IntPtr entries, out IntPtr requestId)
    {
        // entries is a raw pointer and count a ushort; the memory layout behind entries is built
        // by the caller and forwarded untouched.
        return NativeDanteApi.DrDeviceBatchConfigSubscribe(device, responseFn, count, entries, out requestId);
    }

    public int DrDeviceBatchTxLabel(IntPtr device, IntPtr responseFn, ushort count, IntPtr labels, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceBatchTxLabel(device, responseFn, count, labels, out requestId);
    }

    public int DrDeviceBatchRxLabel(IntPtr device, IntPtr responseFn, ushort count, IntPtr labels, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceBatchRxLabel(device, responseFn, count, labels, out requestId);
    }

    public int DrDeviceBatchConfigTxChannelRename(IntPtr device, IntPtr responseFn, ushort count, IntPtr entries, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceBatchConfigTxChannelRename(device, responseFn, count, entries, out requestId);
    }

    public int DrDeviceBatchConfigRxChannelRename(IntPtr device, IntPtr responseFn, ushort count, IntPtr entries, out IntPtr requestId)
    {
        return NativeDanteApi.DrDeviceBatchConfigRxChannelRename(device, responseFn, count, entries, out requestId);
    }

    // MARK: - Media Device

    public IntPtr DrMediaDeviceForMediaType(IntPtr device, uint mediaType)
    {
        // Returns a raw media-device pointer for the given media type; a zero result is passed
        // back as is.
        return NativeDanteApi.DrMediaDeviceForMediaType(device, mediaType);
    }

    public int DrMediaDeviceIsComponentStale(IntPtr mediaDevice, int component)
    {
        return NativeDanteApi.DrMediaDeviceIsComponentStale(mediaDevice, component);
    }

    public void DrMediaDeviceMarkComponentStale(IntPtr mediaDevice, int component)
    {
        NativeDanteApi.DrMediaDeviceMarkComponentStale(mediaDevice, component);
    }

    public ushort DrMediaDeviceNumTxChannels(IntPtr mediaDevice)
    {
        return NativeDanteApi.DrMediaDeviceNumTxChannels(mediaDevice);
    }

    public ushort DrMediaDeviceNumRxChannels(IntPtr mediaDevice)
    {
        return NativeDanteApi.DrMediaDeviceNumRxChannels(mediaDevice);
    }

    public int DrMediaDeviceRxChannelById(IntPtr mediaDevice, ushort id, out IntPtr channel)
    {
        // Looks up by id rather than by index, and returns the channel through the out parameter
        // alongside a status.
        return NativeDanteApi.DrMediaDeviceRxChannelById(mediaDevice, id, out channel);
    }

    public ushort DrMediaDeviceNumTxFlows(IntPtr mediaDevice)
    {
        return NativeDanteApi.DrMediaDeviceNumTxFlows(mediaDevice);
    }

    public ushort DrMediaDeviceMaxTxFlows(IntPtr mediaDevice)
    {
        return NativeDanteApi.DrMediaDeviceMaxTxFlows(mediaDevice);
    }

    public ushort DrMediaDeviceMaxTxFlowSlots(IntPtr mediaDevice)
    {
        return NativeDanteApi.DrMediaDeviceMaxTxFlowSlots(mediaDevice);
    }

    public int DrMediaDeviceTxFlowAtIndex(IntPtr mediaDevice, ushort index, out IntPtr outFlow)
    {
        return NativeDanteApi.DrMediaDeviceTxFlowAtIndex(mediaDevice, index, out outFlow);
    }

    public int DrMediaDeviceTxFlowById(IntPtr mediaDevice, ushort id, out IntPtr outFlow)
    {
        // The TX flow lookup comes in two forms, by index and by id; both return the flow through
        // an out parameter.
        return NativeDanteApi.DrMediaDeviceTxFlowById(mediaDevice, id, out outFlow);
    }

    public int DrTxFlowGetMediaType(IntPtr flow, out uint outMediaType)
    {
        return NativeDanteApi.DrTxFlowGetMediaType(flow, out outMediaType);
    }

    public int DrTxFlowIsManual(IntPtr flow, out int outManual)
    {
        return NativeDanteApi.DrTxFlowIsManual(flow, out outManual);
    }

    public int DrMediaTxFlowConfigNew(IntPtr mediaDevice, ushort id, ushort numSlots, out IntPtr outConfig)
    {
        // Builds a TX flow config on a media device rather than on a device; the id and numSlots
        // pair matches DrTxFlowConfigNew.
        return NativeDanteApi.DrMediaTxFlowConfigNew(mediaDevice, id, numSlots, out outConfig);
    }

    public ushort DrMediaDeviceNumRxFlows(IntPtr mediaDevice)
    {
        return NativeDanteApi.DrMediaDeviceNumRxFlows(mediaDevice);
    }

    public ushort DrMediaDeviceMaxRxFlows(IntPtr mediaDevice)
    {
        // Returns the maximum as a plain ushort, with no status, unlike the device-level
        // DrDeviceMaxRxFlows.
        return NativeDanteApi.DrMediaDeviceMaxRxFlows(mediaDevice);
    }
}
