/*
 * Freezes one device's receive-channel subscriptions into a snapshot that only Create can build.
 * Create clones every input, orders the copies by media type then channel ID, and indexes them by
 * a "mediaType:channelId" key. The same ordered copies feed a signature string, so two snapshots
 * with equal field values get equal signatures whatever order their input arrived in.
 * ToSubscriptionList hands back fresh clones in that same order, so callers can edit the results
 * without touching the stored states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dante.Core.Services;

internal sealed class DeviceSubscriptionSnapshot
{
    private DeviceSubscriptionSnapshot(
        string deviceName,
        IReadOnlyDictionary<string, RxChannelSubscriptionState> subscriptionsByKey,
        string snapshotSignature,
        DateTimeOffset lastUpdatedUtc,
        SubscriptionHydrationSource hydrationSource)
    {
        DeviceName = deviceName;
        SubscriptionsByKey = subscriptionsByKey;
        SnapshotSignature = snapshotSignature;
        LastUpdatedUtc = lastUpdatedUtc;
        HydrationSource = hydrationSource;
    }

    public string DeviceName { get; }

    public IReadOnlyDictionary<string, RxChannelSubscriptionState> SubscriptionsByKey { get; }

    public string SnapshotSignature { get; }

    public DateTimeOffset LastUpdatedUtc { get; }

    public SubscriptionHydrationSource HydrationSource { get; }

    /// <summary>
    /// When updatedUtc is null, the snapshot is stamped with DateTimeOffset.UtcNow at creation.
    /// </summary>
    public static DeviceSubscriptionSnapshot Create(
        string deviceName,
        IEnumerable<RxChannelSubscriptionState> subscriptions,
        SubscriptionHydrationSource hydrationSource,
        DateTimeOffset? updatedUtc = null)
    {
        List<RxChannelSubscriptionState> snapshotSubscriptions = subscriptions
            .Select(Clone)
            .OrderBy(subscription => subscription.MediaType)
            .ThenBy(subscription => subscription.RxChannelId)
            .ToList();

        // Values are cloned a second time, so the map holds objects separate from the list used
        // for the signature; two subscriptions sharing a media type and channel ID make
        // ToDictionary throw ArgumentException.
        Dictionary<string, RxChannelSubscriptionState> map = snapshotSubscriptions
            .ToDictionary(
                subscription => BuildKey(subscription.MediaType, subscription.RxChannelId),
                Clone,
                StringComparer.Ordinal);

        return new DeviceSubscriptionSnapshot(
            deviceName,
            map,
            BuildSignature(snapshotSubscriptions),
            updatedUtc ?? DateTimeOffset.UtcNow,
            hydrationSource);
    }

    public List<RxChannelSubscriptionState> ToSubscriptionList()
    {
        return SubscriptionsByKey.Values
            .Select(Clone)
            .OrderBy(subscription => subscription.MediaType)
            .ThenBy(subscription => subscription.RxChannelId)
            .ToList();
    }

    private static string BuildKey(
        Dante.Core.Routing.MediaType mediaType,
        ushort rxChannelId)
    {
        // The enum is written as its numeric value with invariant culture, so a media type whose
        // underlying value is 1 on channel 12 gives "1:12".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{(uint)mediaType}:{rxChannelId}");
    }

    /// <summary>
    /// Joins one colon-separated record per subscription with "||". Null names and status become
    /// empty text and NoDataConfirmed becomes 1 or 0. Connection counts are left out, so changes to
    /// them alone leave the signature unchanged.
    /// </summary>
    private static string BuildSignature(IEnumerable<RxChannelSubscriptionState> subscriptions)
    {
        return string.Join(
            "||",
            subscriptions.Select(subscription =>
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{(uint)subscription.MediaType}:{subscription.RxChannelId}:" +
                    $"{subscription.SubscribedDeviceName ?? string.Empty}:" +
                    $"{subscription.SubscribedChannelName ?? string.Empty}:" +
                    $"{subscription.StatusText ?? string.Empty}:" +
                    $"{(subscription.NoDataConfirmed ? 1 : 0)}")));
    }

    /// <summary>
    /// Copies each property into a new instance so a snapshot shares no state objects with its
    /// callers.
    /// </summary>
    private static RxChannelSubscriptionState Clone(RxChannelSubscriptionState subscription)
    {
        return new RxChannelSubscriptionState
        {
            RxChannelId = subscription.RxChannelId,
            MediaType = subscription.MediaType,
            SubscribedDeviceName = subscription.SubscribedDeviceName,
            SubscribedChannelName = subscription.SubscribedChannelName,
            StatusText = subscription.StatusText,
            ConnectionsAvailable = subscription.ConnectionsAvailable,
            ConnectionsActive = subscription.ConnectionsActive,
            NoDataConfirmed = subscription.NoDataConfirmed
        };
    }
}
