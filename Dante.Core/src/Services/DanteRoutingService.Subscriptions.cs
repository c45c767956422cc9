using Dante.Core.Interop.Models;
using Dante.Core.Routing;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Services;

/// <summary>
/// Rx subscriptions: the snapshot kept per device, its refresh, and subscribing.
/// </summary>
public sealed partial class DanteRoutingService
{
    /// <summary>
    /// Refreshes run one at a time, so an older read never overwrites a newer one.
    /// </summary>
    private readonly object _refreshGate = new();
    /// <summary>
    /// Decides whether a channel's no-data reading is confirmed yet. Refresh schedules a second
    /// read while it is not.
    /// </summary>
    private readonly RxChannelNoDataDebouncer _noDataDebouncer = new();

    public event EventHandler<DeviceSubscriptionChangedEventArgs>? SubscriptionChanged;

    public bool TryGetCachedDeviceSubscriptions(string deviceName, out List<RxChannelSubscriptionState> subscriptions)
    {
        lock (_devices)
        {
            if (_devices.TryGetValue(deviceName, out var monitored) && monitored.Subscriptions is { } snapshot)
            {
                subscriptions = snapshot.ToSubscriptionList();
                return true;
            }
        }

        // A miss gives an empty list, never null.
        subscriptions = new List<RxChannelSubscriptionState>();
        return false;
    }

    /// <summary>
    /// The cached snapshot, read live when there is none yet; empty for a device not monitored.
    /// </summary>
    public List<RxChannelSubscriptionState> GetDeviceSubscriptions(string deviceName)
    {
        if (!TryGetCachedDeviceSubscriptions(deviceName, out var subscriptions) &&
            TryGetDevice(deviceName) is { } device)
        {
            // This first read stores the snapshot without raising events. If Refresh returns null,
            // the list stays empty.
            Refresh(device, SubscriptionHydrationSource.Query);
            TryGetCachedDeviceSubscriptions(deviceName, out subscriptions);
        }

        return subscriptions;
    }

    public Task<RoutingOperationResult> SubscribeAsync(
        string rxDeviceName,
        MediaType mediaType,
        ushort rxChannelId,
        string txDeviceName,
        string txChannelName,
        CancellationToken cancellationToken = default) =>
        BatchSubscribeAsync(
            rxDeviceName,
            [new BatchSubscriptionEntry(rxChannelId, mediaType, txDeviceName, txChannelName)],
            cancellationToken);

    /// <summary>
    /// Unsubscribing sends empty names. The read turns those into null, and the check in
    /// BatchSubscribeAsync maps null back to empty, so an unsubscribed channel matches.
    /// </summary>
    public Task<RoutingOperationResult> UnsubscribeAsync(
        string rxDeviceName,
        MediaType mediaType,
        ushort rxChannelId,
        CancellationToken cancellationToken = default) =>
        BatchSubscribeAsync(
            rxDeviceName,
            [new BatchSubscriptionEntry(rxChannelId, mediaType, string.Empty, string.Empty)],
            cancellationToken);

    /// <summary>
    /// Fails with the device's status text for each subscription it cannot resolve, and is
    /// Converging while the refreshed state does not show every entry yet.
    /// </summary>
    public async Task<RoutingOperationResult> BatchSubscribeAsync(
        string rxDeviceName,
        IReadOnlyList<BatchSubscriptionEntry> subscriptions,
        CancellationToken cancellationToken = default)
    {
        var entries = subscriptions.Select(entry => new DanteWrapperBatchSubscriptionEntryNative
        {
            RxChannelId = entry.RxChannelId,
            MediaType = (uint)entry.MediaType,
            TxDeviceName = entry.TxDeviceName,
            TxChannelName = entry.TxChannelName
        }).ToArray();
        // A send failure returns before any state is read.
        var failure = await SendBatchAsync(
            rxDeviceName, "subscription", entries, _nativeApi.DrDeviceBatchConfigSubscribe, cancellationToken).ConfigureAwait(false);
        if (failure is not null)
        {
            return failure;
        }

        // Returns the cached snapshot when one exists. An entry not yet reflected there makes the
        // result Converging rather than failing.
        var states = GetDeviceSubscriptions(rxDeviceName);
        var unresolved = new List<string>();
        var converging = false;
        foreach (var wanted in subscriptions)
        {
            // Matched by media type and channel id. Names are compared without regard to case.
            var state = states.Find(s => s.MediaType == wanted.MediaType && s.RxChannelId == wanted.RxChannelId);
            if (state is null ||
                !string.Equals(state.SubscribedDeviceName ?? string.Empty, wanted.TxDeviceName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(state.SubscribedChannelName ?? string.Empty, wanted.TxChannelName, StringComparison.OrdinalIgnoreCase))
            {
                converging = true;
            }
            else if (RoutingSubscriptionStateClassifier.Classify(state.StatusText, wanted.TxDeviceName.Length > 0) ==
                     RoutingSubscriptionStateKind.Unresolved)
            {
                unresolved.Add($"{rxDeviceName} Rx channel {state.RxChannelId}: {state.StatusText}");
            }
        }

        // Unresolved entries take precedence over Converging.
        if (unresolved.Count > 0)
        {
            return RoutingOperationResult.Fail(string.Join("; ", unresolved));
        }

        return converging
            ? RoutingOperationResult.Converging($"{rxDeviceName} does not show every new subscription yet.")
            : RoutingOperationResult.Ok();
    }

    /// <summary>
    /// Fire and forget. Nothing is scheduled once shutdown has begun. The default delay is zero.
    /// Failures are logged, never rethrown.
    /// </summary>
    private void RefreshInBackground(DanteRoutingDevice device, SubscriptionHydrationSource source, TimeSpan delay = default)
    {
        if (_shuttingDown)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
                Refresh(device, source);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Refreshing routing device {DeviceName} failed.", device.Name);
            }
        });
    }

    /// <summary>
    /// Reads the device's channels, subscriptions and flows and stores them, raising the change events
    /// where they differ from the stored ones (the first read stores them quietly). Returns null
    /// when the device is no longer monitored or not active.
    /// </summary>
    private ChannelRead? Refresh(DanteRoutingDevice device, SubscriptionHydrationSource source)
    {
        DeviceChannelsChangedEventArgs? channelsChanged = null;
        DeviceSubscriptionChangedEventArgs? subscriptionsChanged = null;
        Action? flowsChanged;
        ChannelRead read;
        bool unconfirmed;
        // Inside this method, _devices is only ever taken inside _refreshGate.
        lock (_refreshGate)
        {
            MonitoredDevice? monitored;
            lock (_devices)
            {
                _devices.TryGetValue(device.Name, out monitored);
            }

            // The stored device must be this very object, so a stale instance under the same name
            // is not read or stored.
            if (_shuttingDown || monitored?.Device != device || !device.IsActive)
            {
                return null;
            }

            // Channels and flows are read in separate dispatcher turns.
            read = ReadChannels(device);
            flowsChanged = UpdateFlows(monitored);
            unconfirmed = _noDataDebouncer.Apply(device.Name, read.Subscriptions);
            var snapshot = DeviceSubscriptionSnapshot.Create(device.Name, read.Subscriptions, source);
            var channelSignature = GetChannelSignature(read);
            // A null signature marks the first read: it is stored without an event.
            if (monitored.ChannelSignature is not null && monitored.ChannelSignature != channelSignature)
            {
                channelsChanged = new DeviceChannelsChangedEventArgs
                {
                    DeviceName = device.Name,
                    RxChannels = read.Rx,
                    TxChannels = read.Tx
                };
            }

            if (monitored.Subscriptions is not null &&
                monitored.Subscriptions.SnapshotSignature != snapshot.SnapshotSignature)
            {
                subscriptionsChanged = new DeviceSubscriptionChangedEventArgs
                {
                    DeviceName = device.Name,
                    Subscriptions = snapshot.ToSubscriptionList()
                };
            }

            monitored.ChannelSignature = channelSignature;
            monitored.Subscriptions = snapshot;
        }

        // Events fire after the gate is released, so a slow handler does not hold up other
        // refreshes.
        if (channelsChanged is not null)
        {
            DeviceChannelsChanged?.Invoke(this, channelsChanged);
        }

        if (subscriptionsChanged is not null)
        {
            SubscriptionChanged?.Invoke(this, subscriptionsChanged);
        }

        flowsChanged?.Invoke();

        // A channel that still reads no data is read again once its streak can be confirmed.
        if (unconfirmed)
        {
            RefreshInBackground(device, source, RxChannelNoDataDebouncer.MinConfirmAge);
        }

        return read;
    }
}
