/*
 * Reads, creates and deletes Tx flows. ReadFlows and ReadTxFlows look up the media device for each
 * media type, list every flow with its slots and addresses, and release each flow handle, all
 * within one dispatcher turn. Creation checks for room and then commits a built flow config
 * through SendAsync. Deletion looks each flow up by id and sends its delete, one flow at a time.
 * UpdateFlows serialises each read to JSON, compares it with the signatures stored on the
 * monitored device, and returns a deferred action that raises the matching change events.
 */
using System.Net;
using System.Text.Json;
using Dante.Core.Routing;

namespace Dante.Core.Services;

/// <summary>
/// Tx flows, read per media type through the device's media devices: the multicast flows and
/// their capacity, the unicast flows that receivers' subscriptions hold, and the flow counts. A
/// flow is multicast when it sends to a multicast group address.
/// </summary>
public sealed partial class DanteRoutingService
{
    public event EventHandler<DeviceTxFlowsChangedEventArgs>? DeviceTxFlowsChanged;

    public event EventHandler<DeviceFlowInfoChangedEventArgs>? DeviceFlowInfoChanged;

    /// <summary>
    /// Both getters perform a full ReadFlows and keep only one half of it.
    /// </summary>
    public async Task<MulticastTxFlowSnapshot> GetDeviceTxFlowsAsync(string deviceName, CancellationToken cancellationToken = default) =>
        ReadFlows(await GetActiveDeviceAsync(deviceName, cancellationToken).ConfigureAwait(false)).TxFlows;

    public async Task<DeviceFlowInfoSnapshot> GetDeviceFlowInfoAsync(string deviceName, CancellationToken cancellationToken = default) =>
        ReadFlows(await GetActiveDeviceAsync(deviceName, cancellationToken).ConfigureAwait(false)).Info;

    /// <summary>
    /// The receivers are the names of the unicast flows that carry one of the channels.
    /// </summary>
    public async Task<ConflictingUnicastFlowsResult> GetConflictingUnicastFlowsAsync(
        string deviceName, MediaType mediaType, IReadOnlyList<ushort> channelIds, CancellationToken cancellationToken = default)
    {
        var device = await GetActiveDeviceAsync(deviceName, cancellationToken).ConfigureAwait(false);
        // Only non-multicast flows count, and a flow qualifies when any of its slots holds a
        // listed channel. Distinct merges names seen on several flows: flows named "RxA" carrying
        // channel 2 and "RxA" carrying channel 3, with ids [2, 3], give ["RxA"] and
        // RequiresCleanUp true.
        var receivers = _dispatcher.Invoke(() => ReadTxFlows(_nativeApi.DrMediaDeviceForMediaType(device.Handle, (uint)mediaType)))
            .Where(flow => !flow.Multicast && flow.Info.Channels.Any(channel => channelIds.Contains(channel.ChannelId)))
            .Select(flow => flow.Info.Name)
            .Distinct()
            .ToList();
        return new ConflictingUnicastFlowsResult { RequiresCleanUp = receivers.Count > 0, AffectedReceivers = receivers };
    }

    public async Task<RoutingOperationResult> CreateMulticastTxFlowAsync(
        string deviceName, MediaType mediaType, string name, IReadOnlyList<ushort> channelIds, CancellationToken cancellationToken = default) =>
        (await CreateMulticastTxFlowsAsync(deviceName, [new MulticastFlowRequest(mediaType, name, channelIds)], cancellationToken)
            .ConfigureAwait(false))[0].Result;

    /// <summary>
    /// Creates the flows one at a time, each with its own outcome. Channel id 0 leaves its slot
    /// empty; DanteId 0 lets the device choose the flow id.
    /// </summary>
    public async Task<IReadOnlyList<MulticastFlowCreationOutcome>> CreateMulticastTxFlowsAsync(
        string deviceName, IReadOnlyList<MulticastFlowRequest> requests, CancellationToken cancellationToken = default)
    {
        var outcomes = new List<MulticastFlowCreationOutcome>();
        foreach (var request in requests)
        {
            // The room check reads the device first; a refusal message becomes a failed outcome
            // and nothing is sent for that request.
            var refusal = Read(deviceName, handle => CheckRoom(handle, deviceName, request));
            // SendAsync gives null for success, which becomes Ok.
            var result = refusal is not null
                ? RoutingOperationResult.Fail(refusal)
                : await SendAsync(deviceName, $"{request.MediaType} flow {request.Name}",
                      (nint handle, nint responseFn, out nint requestId) => CommitFlow(handle, request, responseFn, out requestId),
                      cancellationToken).ConfigureAwait(false) ?? RoutingOperationResult.Ok();
            // Every request gets an outcome, and a failure does not stop the requests after it.
            outcomes.Add(new MulticastFlowCreationOutcome(request, result));
        }

        return outcomes;
    }

    /// <summary>
    /// Deletes the flows in order and stops at the first the device refuses.
    /// </summary>
    public async Task<RoutingOperationResult> DeleteMulticastTxFlowsAsync(
        string deviceName, MediaType mediaType, IReadOnlyList<ushort> flowIds, CancellationToken cancellationToken = default)
    {
        // Deletions made before a refusal stay in effect; an empty list returns Ok.
        foreach (var id in flowIds)
        {
            var failure = await SendAsync(deviceName, $"deletion of {mediaType} flow {id}", (nint handle, nint responseFn, out nint requestId) =>
            {
                // Zeroed first so the out value is defined when the lookup fails and returns
                // early.
                requestId = 0;
                var media = _nativeApi.DrMediaDeviceForMediaType(handle, (uint)mediaType);
                var result = _nativeApi.DrMediaDeviceTxFlowById(media, id, out var flow);
                // An unknown id returns the lookup's native code and no delete is sent.
                if (result != 0)
                {
                    return result;
                }

                result = _nativeApi.DrTxFlowDelete(handle, flow, responseFn, out requestId);
                // The flow handle is released once the delete request is issued, whatever its
                // result.
                _nativeApi.DrTxFlowRelease(flow);
                return result;
            }, cancellationToken).ConfigureAwait(false);
            if (failure is not null)
            {
                return failure;
            }
        }

        return RoutingOperationResult.Ok();
    }

    /// <summary>
    /// Why the device has no room for the flow, or null when it has.
    /// </summary>
    private string? CheckRoom(nint handle, string deviceName, MulticastFlowRequest request)
    {
        var media = _nativeApi.DrMediaDeviceForMediaType(handle, (uint)request.MediaType);
        // A zero handle means the device has no media device of this type.
        if (media == 0)
        {
            return $"{deviceName} has no {request.MediaType} flows.";
        }

        var maxSlots = _nativeApi.DrMediaDeviceMaxTxFlowSlots(media);
        // Zero placeholders count toward the slots: ids [5, 0, 6] need 3 slots, and 10 ids against
        // 8 slots are refused.
        if (request.ChannelIds.Count > maxSlots)
        {
            return $"{deviceName}: {request.ChannelIds.Count} channels do not fit the {maxSlots} slots of one {request.MediaType} flow.";
        }

        var maxFlows = _nativeApi.DrMediaDeviceMaxTxFlows(media);
        // Full when the count has reached the maximum; for example 32 existing flows with a
        // maximum of 32 are refused.
        return _nativeApi.DrMediaDeviceNumTxFlows(media) >= maxFlows
            ? $"{deviceName} already has its {maxFlows} {request.MediaType} Tx flows."
            : null;
    }

    /// <summary>
    /// Builds the flow's config and commits it; a config that cannot be built is discarded.
    /// </summary>
    private int CommitFlow(nint handle, MulticastFlowRequest request, nint responseFn, out nint requestId)
    {
        requestId = 0;
        var media = _nativeApi.DrMediaDeviceForMediaType(handle, (uint)request.MediaType);
        // The config is sized to the full ChannelIds list, empty slots included, so slot numbers
        // match list positions.
        var result = _nativeApi.DrMediaTxFlowConfigNew(media, request.DanteId, (ushort)request.ChannelIds.Count, out var config);
        if (result != 0)
        {
            return result;
        }

        // Adding stops at the first nonzero result, which is then carried to the discard below.
        for (ushort slot = 0; slot < request.ChannelIds.Count && result == 0; slot++)
        {
            if (request.ChannelIds[slot] != 0)
            {
                // The channel handle comes from a search of the device's Tx channels by id and
                // media type.
                result = _nativeApi.DrTxFlowConfigAddChannel(config, FindTxChannel(handle, request.MediaType, request.ChannelIds[slot]), slot);
            }
        }

        // The assignment inside the condition keeps the naming code, so a failed SetName is
        // returned too; the name is set only after every channel was added.
        if (result == 0 && (result = _nativeApi.DrTxFlowConfigSetName(config, request.Name)) == 0)
        {
            return _nativeApi.DrTxFlowConfigCommit(handle, config, responseFn, out requestId);
        }

        // Reached for any failure after the config was created, whether adding a channel or
        // setting the name.
        _nativeApi.DrTxFlowConfigDiscard(config);
        return result;
    }

    private nint FindTxChannel(nint handle, MediaType mediaType, ushort id)
    {
        // A linear search of the device's Tx channels that returns a zero handle when no channel
        // matches.
        for (ushort i = 0, count = _nativeApi.DrDeviceNumTxChannels(handle); i < count; i++)
        {
            var channel = _nativeApi.DrDeviceTxChannelAtIndex(handle, i);
            if (_nativeApi.DrTxChannelGetId(channel) == id && _nativeApi.DrTxChannelGetMediaType(channel) == (uint)mediaType)
            {
                return channel;
            }
        }

        return nint.Zero;
    }

    private sealed record FlowRead(MulticastTxFlowSnapshot TxFlows, DeviceFlowInfoSnapshot Info);

    /// <summary>
    /// Reads the flows and counts of every media type the device has, in one dispatcher turn.
    /// </summary>
    private FlowRead ReadFlows(DanteRoutingDevice device) => _dispatcher.Invoke(() =>
    {
        // New snapshots on every call, and only the Audio and Video media types are visited.
        var read = new FlowRead(new MulticastTxFlowSnapshot(), new DeviceFlowInfoSnapshot());
        foreach (var mediaType in new[] { MediaType.Audio, MediaType.Video })
        {
            var media = _nativeApi.DrMediaDeviceForMediaType(device.Handle, (uint)mediaType);
            if (media == 0)
            {
                // A missing media type leaves its capacity and summary at their defaults.
                continue;
            }

            // Picks the capacity and summary entries that belong to this media type.
            var (capacity, summary) = mediaType == MediaType.Audio
                ? (read.TxFlows.AudioCapacity, read.Info.Audio)
                : (read.TxFlows.VideoCapacity, read.Info.Video);
            var flows = ReadTxFlows(media);
            var multicast = flows.Where(flow => flow.Multicast).Select(flow => flow.Info).ToList();
            read.TxFlows.Flows.AddRange(multicast);
            // The chained assignment stores one maximum in both the capacity and the summary.
            capacity.MaxFlows = summary.MaxTxFlows = _nativeApi.DrMediaDeviceMaxTxFlows(media);
            capacity.MaxSlotsPerFlow = _nativeApi.DrMediaDeviceMaxTxFlowSlots(media);
            capacity.CurrentCount = summary.MulticastTxCount = (ushort)multicast.Count;
            // Unicast is every flow that is not multicast: 5 flows with 2 multicast give 3 unicast
            // and a total of 5.
            summary.UnicastTxCount = (ushort)(flows.Count - multicast.Count);
            summary.TotalTxCount = (ushort)flows.Count;
            summary.RxCount = _nativeApi.DrMediaDeviceNumRxFlows(media);
            summary.MaxRxFlows = _nativeApi.DrMediaDeviceMaxRxFlows(media);
        }

        return read;
    });

    /// <summary>
    /// Every Tx flow of a media device, each slot with its channel (id 0 for an empty slot).
    /// Runs on the dispatcher.
    /// </summary>
    private List<(MulticastTxFlowInfo Info, bool Multicast)> ReadTxFlows(nint media)
    {
        var flows = new List<(MulticastTxFlowInfo, bool)>();
        // A zero media handle gives a count of zero, so callers get an empty list for a missing
        // media type.
        for (ushort i = 0, count = media == 0 ? (ushort)0 : _nativeApi.DrMediaDeviceNumTxFlows(media); i < count; i++)
        {
            if (_nativeApi.DrMediaDeviceTxFlowAtIndex(media, i, out var flow) != 0)
            {
                // A flow that cannot be fetched is skipped without a release, since no handle was
                // obtained.
                continue;
            }

            // The return codes of these getters are not checked; their out values are used as they
            // come.
            _nativeApi.DrTxFlowGetId(flow, out var id);
            _nativeApi.DrTxFlowGetName(flow, out var name);
            _nativeApi.DrTxFlowIsManual(flow, out var manual);
            _nativeApi.DrTxFlowGetMediaType(flow, out var mediaType);
            _nativeApi.DrTxFlowNumSlots(flow, out var slots);
            _nativeApi.DrTxFlowNumInterfaces(flow, out var interfaces);
            var info = new MulticastTxFlowInfo { Id = id, Name = Text(name), IsManual = manual != 0, MediaType = (MediaType)mediaType };
            for (ushort slot = 0; slot < slots; slot++)
            {
                // A failed slot lookup gives a zero handle, recorded like an empty slot with id 0
                // and an empty name.
                var channel = _nativeApi.DrTxFlowChannelAtSlot(flow, slot, out var tx) == 0 ? tx : nint.Zero;
                info.Channels.Add(new MulticastTxFlowChannel
                {
                    SlotIndex = slot,
                    ChannelId = channel == nint.Zero ? (ushort)0 : _nativeApi.DrTxChannelGetId(channel),
                    ChannelName = channel == nint.Zero ? string.Empty : Text(_nativeApi.DrTxChannelGetName(channel))
                });
            }

            var multicast = false;
            for (ushort index = 0; index < interfaces; index++)
            {
                // For example, host 0x010000EF has low byte 0xEF, and 0xEF & 0xF0 is 0xE0, so the
                // flow is multicast with address 239.0.0.1. One multicast address is enough to
                // mark the whole flow.
                if (_nativeApi.DrTxFlowAddressAtIndex(flow, index, out var host, out _) == 0)
                {
                    // The host is in network order, so its low byte is the first octet.
                    multicast |= (host & 0xF0) == 0xE0;
                    info.MulticastAddresses.Add(new IPAddress(host).ToString());
                }
            }

            // Released only after every slot and address has been read from the handle.
            _nativeApi.DrTxFlowRelease(flow);
            flows.Add((info, multicast));
        }

        return flows;
    }

    /// <summary>
    /// Reads the device's flows and stores their signatures. Returns what raises the change
    /// events for the parts that differ from the stored ones (nothing on the first read). Runs
    /// under the refresh gate.
    /// </summary>
    private Action? UpdateFlows(MonitoredDevice monitored)
    {
        var read = ReadFlows(monitored.Device);
        // JSON text is the comparison key, so a change in any serialised field of either snapshot
        // counts as a change.
        var signatures = (TxFlows: JsonSerializer.Serialize(read.TxFlows), Info: JsonSerializer.Serialize(read.Info));
        var previous = monitored.FlowSignatures;
        // Stored before comparing, so the next call compares against this read.
        monitored.FlowSignatures = signatures;
        if (previous is not { } old)
        {
            return null;
        }

        // Captured now, so the events carry the name as it was at this read.
        var deviceName = monitored.Device.Name;
        // Nothing is raised until the caller runs the action, and each event compares only its own
        // half, so either event can fire without the other.
        return () =>
        {
            if (old.TxFlows != signatures.TxFlows)
            {
                DeviceTxFlowsChanged?.Invoke(this, new DeviceTxFlowsChangedEventArgs { DeviceName = deviceName, Snapshot = read.TxFlows });
            }

            if (old.Info != signatures.Info)
            {
                DeviceFlowInfoChanged?.Invoke(this, new DeviceFlowInfoChangedEventArgs { DeviceName = deviceName, Snapshot = read.Info });
            }
        };
    }
}
