/*
 * Tracks, per device and receive channel, how long a channel has looked subscribed but without
 * active connections, and marks it confirmed only after repeated reads over time. Apply updates
 * the shared observation map on each poll and writes NoDataConfirmed back onto the subscription
 * states passed in. Reset forgets a device's entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Dante.Core.Routing;

namespace Dante.Core.Services;

/// <summary>
/// Debounces the no-data state of receive channels so transient reads do not
/// flicker the Unsubscribed state.
/// </summary>
internal sealed class RxChannelNoDataDebouncer
{
    internal const int ConfirmationCount = 2;

    internal static readonly TimeSpan MinConfirmAge = TimeSpan.FromMilliseconds(500);
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ConcurrentDictionary<string, ChannelObservation> _observations =
        new(StringComparer.OrdinalIgnoreCase);

    public RxChannelNoDataDebouncer(Func<DateTimeOffset>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns true while at least one candidate channel is still unconfirmed, so callers can keep
    /// polling. An empty list, or one with only non-candidates, returns false.
    /// </summary>
    public bool Apply(
        string deviceName,
        IReadOnlyList<RxChannelSubscriptionState> subscriptions)
    {
        var anyUnconfirmed = false;
        var now = _utcNow();

        foreach (var sub in subscriptions)
        {
            var key = BuildKey(deviceName, sub.MediaType, sub.RxChannelId);

            if (!IsCandidate(sub))
            {
                // A channel that leaves the candidate state loses its count, so confirmation needs
                // consecutive candidate reads.
                _observations.TryRemove(key, out _);
                sub.NoDataConfirmed = false;
                continue;
            }

            var observation = _observations.AddOrUpdate(
                key,
                _ => new ChannelObservation(now, 1, Confirmed: false),
                (_, current) => current with { ConsecutiveReads = current.ConsecutiveReads + 1 });

            // Confirmation needs both two reads and 500 ms since the first read. Reads at 0 ms and
            // 300 ms give a count of 2 but an age of 300 ms, so only a third read at 600 ms
            // confirms.
            if (!observation.Confirmed &&
                observation.ConsecutiveReads >= ConfirmationCount &&
                now - observation.FirstObservedUtc >= MinConfirmAge)
            {
                observation = observation with { Confirmed = true };
                _observations[key] = observation;
            }

            sub.NoDataConfirmed = observation.Confirmed;
            anyUnconfirmed |= !observation.Confirmed;
        }

        return anyUnconfirmed;
    }

    public void Reset(string deviceName)
    {
        // Keys look like "device|mediatype:channel" and compare case-insensitively, so the
        // separator keeps a reset of "Amp" from clearing "Amp2".
        var prefix = deviceName + '|';
        foreach (var key in _observations.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                _observations.TryRemove(key, out _);
            }
        }
    }

    private static bool IsCandidate(RxChannelSubscriptionState subscription)
    {
        var hasSubscribedPeer = !string.IsNullOrEmpty(subscription.SubscribedDeviceName) &&
                                !string.IsNullOrEmpty(subscription.SubscribedChannelName);
        // A candidate has a named peer, at least one available connection and none active, and its
        // status text must still classify as Ok.
        if (!hasSubscribedPeer ||
            subscription.ConnectionsAvailable == 0 ||
            subscription.ConnectionsActive != 0)
        {
            return false;
        }

        return RoutingSubscriptionStateClassifier.Classify(subscription.StatusText, hasSubscribedPeer) ==
               RoutingSubscriptionStateKind.Ok;
    }

    private static string BuildKey(
        string deviceName,
        MediaType mediaType,
        ushort rxChannelId) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{deviceName}|{(uint)mediaType}:{rxChannelId}");

    private sealed record ChannelObservation(
        DateTimeOffset FirstObservedUtc,
        int ConsecutiveReads,
        bool Confirmed);
}
