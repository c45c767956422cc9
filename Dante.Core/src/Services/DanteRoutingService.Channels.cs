/*
 * Reads and renames the Tx and Rx channels of monitored devices. GetDeviceChannelsAsync waits for
 * an active device and obtains the channel lists from Refresh with the Query source. Renames in
 * both directions pass through RenameChannelsAsync, which turns the entries into native batch
 * entries and hands them to SendBatchAsync along with the native batch call for that direction.
 * ReadChannels takes one snapshot of both channel lists and the Rx subscriptions, and
 * GetChannelSignature reduces a snapshot to a comparable string.
 */
using Dante.Core.Interop.Models;
using Dante.Core.Routing;

namespace Dante.Core.Services;

/// <summary>
/// Tx and Rx channels: reading them and renaming them.
/// </summary>
public sealed partial class DanteRoutingService
{
    public event EventHandler<DeviceChannelsChangedEventArgs>? DeviceChannelsChanged;

    public async Task<(List<PeerChannelInfo> rxChannels, List<PeerChannelInfo> txChannels)> GetDeviceChannelsAsync(
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        var device = await GetActiveDeviceAsync(deviceName, cancellationToken).ConfigureAwait(false);
        // Refresh returns null when the device is no longer monitored by the time of the read,
        // which becomes an exception here.
        var read = Refresh(device, SubscriptionHydrationSource.Query)
            ?? throw new InvalidOperationException($"Device {deviceName} is no longer monitored.");
        return (read.Rx, read.Tx);
    }

    /// <summary>
    /// The result carries the device's Tx list as read after the rename; none when it failed.
    /// </summary>
    public async Task<TxChannelRenameResult> RenameTxChannelAsync(
        string deviceName,
        MediaType mediaType,
        ushort txChannelId,
        string newName,
        CancellationToken cancellationToken = default)
    {
        // A single rename goes through the batch path as a batch of one entry.
        var result = await BatchRenameTxChannelsAsync(
            deviceName, [new BatchTxRenameEntry(txChannelId, mediaType, newName)], cancellationToken).ConfigureAwait(false);
        // The Tx list is read again only after a success, so a failed rename costs no extra device
        // read.
        return TxChannelRenameResult.FromOperation(
            result,
            result.Success ? (await GetDeviceChannelsAsync(deviceName, cancellationToken).ConfigureAwait(false)).txChannels : null);
    }

    public Task<RoutingOperationResult> BatchRenameTxChannelsAsync(
        string txDeviceName,
        IReadOnlyList<BatchTxRenameEntry> entries,
        CancellationToken cancellationToken = default) =>
        RenameChannelsAsync(txDeviceName, "Tx channel rename",
            entries.Select(entry => (entry.TxChannelId, entry.MediaType, entry.Name)),
            _nativeApi.DrDeviceBatchConfigTxChannelRename, cancellationToken);

    public Task<RoutingOperationResult> BatchRenameRxChannelsAsync(
        string rxDeviceName,
        IReadOnlyList<BatchRxRenameEntry> entries,
        CancellationToken cancellationToken = default) =>
        RenameChannelsAsync(rxDeviceName, "Rx channel rename",
            entries.Select(entry => (entry.RxChannelId, entry.MediaType, entry.Name)),
            _nativeApi.DrDeviceBatchConfigRxChannelRename, cancellationToken);

    private async Task<RoutingOperationResult> RenameChannelsAsync(
        string deviceName,
        string request,
        IEnumerable<(ushort ChannelId, MediaType MediaType, string Name)> entries,
        BatchCall call,
        CancellationToken cancellationToken)
    {
        // Materialised with ToArray so the native batch call gets a fixed array; the media type
        // travels as its uint value.
        var native = entries.Select(entry => new DanteWrapperBatchRenameEntryNative
        {
            ChannelId = entry.ChannelId,
            MediaType = (uint)entry.MediaType,
            Name = entry.Name
        }).ToArray();
        // SendBatchAsync gives null for success, and that null is turned into Ok here.
        return await SendBatchAsync(deviceName, request, native, call, cancellationToken).ConfigureAwait(false)
               ?? RoutingOperationResult.Ok();
    }

    /// <summary>
    /// Rx and Subscriptions run in parallel: the entries at the same index describe the same Rx
    /// channel.
    /// </summary>
    private sealed record ChannelRead(
        List<PeerChannelInfo> Rx,
        List<PeerChannelInfo> Tx,
        List<RxChannelSubscriptionState> Subscriptions);

    /// <summary>
    /// Reads both channel lists and the Rx subscriptions in one dispatcher turn, since channel
    /// handles stay valid only until the native event loop runs again.
    /// </summary>
    private ChannelRead ReadChannels(DanteRoutingDevice device) => _dispatcher.Invoke(() =>
    {
        var handle = device.Handle;
        var tx = new List<PeerChannelInfo>();
        // The count is read once before the loop; a device with no Tx channels yields an empty
        // list.
        for (ushort i = 0, count = _nativeApi.DrDeviceNumTxChannels(handle); i < count; i++)
        {
            var channel = _nativeApi.DrDeviceTxChannelAtIndex(handle, i);
            tx.Add(new PeerChannelInfo
            {
                Id = _nativeApi.DrTxChannelGetId(channel),
                MediaType = (MediaType)_nativeApi.DrTxChannelGetMediaType(channel),
                Name = Text(_nativeApi.DrTxChannelGetName(channel)),
                DefaultName = Text(_nativeApi.DrTxChannelGetDefaultName(channel)),
                ExtStatusCode = _nativeApi.DrTxChannelGetExtStatus(channel)
            });
        }

        var rx = new List<PeerChannelInfo>();
        var subscriptions = new List<RxChannelSubscriptionState>();
        for (ushort i = 0, count = _nativeApi.DrDeviceNumRxChannels(handle); i < count; i++)
        {
            var channel = _nativeApi.DrDeviceRxChannelAtIndex(handle, i);
            var info = new PeerChannelInfo
            {
                Id = _nativeApi.DrRxChannelGetId(channel),
                MediaType = (MediaType)_nativeApi.DrRxChannelGetMediaType(channel),
                Name = Text(_nativeApi.DrRxChannelGetName(channel)),
                DefaultName = Text(_nativeApi.DrRxChannelGetDefaultName(channel))
            };
            rx.Add(info);
            // Empty native strings become null, so an Rx channel without a subscription has null
            // device and channel names rather than empty strings.
            subscriptions.Add(new RxChannelSubscriptionState
            {
                RxChannelId = info.Id,
                MediaType = info.MediaType,
                SubscribedDeviceName = NullIfEmpty(Text(_nativeApi.DrRxChannelGetSubscriptionDevice(channel))),
                SubscribedChannelName = NullIfEmpty(Text(_nativeApi.DrRxChannelGetSubscriptionChannel(channel))),
                StatusText = NullIfEmpty(Text(_nativeApi.DrRxChannelGetStatusString(channel))),
                ConnectionsAvailable = _nativeApi.DrRxChannelGetConnectionsAvailable(channel),
                ConnectionsActive = _nativeApi.DrRxChannelGetConnectionsActive(channel)
            });
        }

        return new ChannelRead(rx, tx, subscriptions);
    });

    private static string GetChannelSignature(ChannelRead read)
    {
        // Each channel becomes "m:id:name:default", where m is the media type's number; for
        // example id 3 named "Mic" with default "01" gives "m:3:Mic:01". Subscriptions and
        // ExtStatusCode are left out, so changes to them leave the signature unchanged.
        static string Join(List<PeerChannelInfo> channels) =>
            string.Join("|", channels.Select(c => $"{(uint)c.MediaType}:{c.Id}:{c.Name}:{c.DefaultName}"));

        // The "rx" and "tx" markers keep one list's entries from being read as the other's.
        return $"rx {Join(read.Rx)} tx {Join(read.Tx)}";
    }
}
