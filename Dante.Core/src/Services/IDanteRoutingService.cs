using Dante.Core.Browsing;
using Dante.Core.Routing;

namespace Dante.Core.Services;

/// <summary>
/// Event args describing a newly discovered device together with its channels
/// and initial subscription state.
/// </summary>
public class DeviceAppearedEventArgs : EventArgs
{
    /// <summary>The newly discovered device.</summary>
    public DanteDevice Device { get; init; }

    /// <summary>Rx (receive) channels of this device.</summary>
    public List<PeerChannelInfo> RxChannels { get; init; } = new();

    /// <summary>Tx (transmit) channels of this device.</summary>
    public List<PeerChannelInfo> TxChannels { get; init; } = new();

    /// <summary>Initial subscription state for this device.</summary>
    public List<RxChannelSubscriptionState> InitialSubscriptions { get; init; } = new();
}

/// <summary>
/// Describes a single channel on a remote Dante device, as reported by the device itself.
/// </summary>
public class PeerChannelInfo
{
    /// <summary>Device-reported 16-bit channel identifier.</summary>
    public ushort Id { get; set; }

    /// <summary>Audio or video.</summary>
    public MediaType MediaType { get; set; }

    /// <summary>Device-configured channel name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Factory-default channel name as reported by the device, when available.
    /// </summary>
    public string DefaultName { get; set; } = string.Empty;

    /// <summary>
    /// Encryption scheme reported for this channel, when available.
    /// </summary>
    public string EncryptionScheme { get; set; } = string.Empty;

    /// <summary>
    /// Extended status code for this channel.
    /// </summary>
    public ushort ExtStatusCode { get; set; }
}

/// <summary>
/// Describes one Tx channel slot inside a multicast Tx flow.
/// </summary>
public class MulticastTxFlowChannel
{
    /// <summary>Tx channel index exposed by the Tx device.</summary>
    public ushort SlotIndex { get; set; }

    /// <summary>Device internal channel identifier for this Tx slot.</summary>
    public ushort ChannelId { get; set; }

    /// <summary>User-visible Tx channel name.</summary>
    public string ChannelName { get; set; } = string.Empty;
}

/// <summary>
/// Represents one existing multicast Tx flow on a device.
/// </summary>
public class MulticastTxFlowInfo
{
    /// <summary>Device-assigned multicast flow identifier.</summary>
    public ushort Id { get; set; }

    /// <summary>User-visible flow name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether this flow is manual.</summary>
    public bool IsManual { get; set; }

    /// <summary>Audio or video.</summary>
    public MediaType MediaType { get; set; }

    /// <summary>Channels carried by this multicast flow.</summary>
    public List<MulticastTxFlowChannel> Channels { get; set; } = new();

    /// <summary>Multicast IP addresses used by this flow, as display strings.</summary>
    public List<string> MulticastAddresses { get; set; } = new();
}

/// <summary>
/// Capacity summary for one media type's multicast Tx flow table.
/// </summary>
public class MulticastTxFlowCapacity
{
    /// <summary>Maximum number of multicast flows supported by the device. 0 means unsupported or unknown.</summary>
    public ushort MaxFlows { get; set; }

    /// <summary>Maximum number of Tx slots supported by one multicast flow. 0 means unsupported or unknown.</summary>
    public ushort MaxSlotsPerFlow { get; set; }

    /// <summary>Current number of existing multicast flows.</summary>
    public ushort CurrentCount { get; set; }

    /// <summary>Whether the multicast flow quota has been fully consumed.</summary>
    public bool IsFull => MaxFlows > 0 && CurrentCount >= MaxFlows;

    /// <summary>Whether multicast is supported for this media type.</summary>
    public bool IsSupported => MaxFlows > 0;
}

/// <summary>
/// Snapshot of existing multicast Tx flows and per-media-type capacity.
/// </summary>
public class MulticastTxFlowSnapshot
{
    /// <summary>Existing multicast Tx flows on the device.</summary>
    public List<MulticastTxFlowInfo> Flows { get; set; } = new();

    /// <summary>Capacity summary for Audio multicast flows.</summary>
    public MulticastTxFlowCapacity AudioCapacity { get; set; } = new();

    /// <summary>Capacity summary for Video multicast flows.</summary>
    public MulticastTxFlowCapacity VideoCapacity { get; set; } = new();
}

/// <summary>
/// Result of probing the device Tx table for unicast Tx flows that occupy
/// one of the channels the caller is about to claim in a new multicast Tx flow.
/// </summary>
public class ConflictingUnicastFlowsResult
{
    /// <summary>
    /// True when at least one conflict was found and the caller should clean up
    /// those flows before creating the multicast flow.
    /// </summary>
    public bool RequiresCleanUp { get; set; }

    /// <summary>
    /// Display names of the receiver devices advertising conflicting unicast Tx flows.
    /// </summary>
    public List<string> AffectedReceivers { get; set; } = new();
}

/// <summary>
/// Event args raised when one device's Tx flow snapshot has changed.
/// </summary>
public class DeviceTxFlowsChangedEventArgs : EventArgs
{
    /// <summary>Name of the device whose Tx flows changed.</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>The latest observed multicast Tx flow snapshot for the device.</summary>
    public MulticastTxFlowSnapshot Snapshot { get; set; } = new();
}

/// <summary>
/// Aggregated unicast / multicast Tx counts for one media type on one device.
/// </summary>
public class FlowMediaSummary
{
    /// <summary>Tx connections occupied by unicast Tx flows.</summary>
    public ushort UnicastTxCount { get; set; }

    /// <summary>Existing multicast Tx flows.</summary>
    public ushort MulticastTxCount { get; set; }

    /// <summary>Total Tx connections occupied.</summary>
    public ushort TotalTxCount { get; set; }

    /// <summary>Maximum Tx connections for this media type. 0 means unknown.</summary>
    public ushort MaxTxFlows { get; set; }

    /// <summary>Occupied Rx connections for this media type.</summary>
    public ushort RxCount { get; set; }

    /// <summary>Maximum Rx connections for this media type. 0 means unknown.</summary>
    public ushort MaxRxFlows { get; set; }

    /// <summary>Whether this media type has any known Tx/Rx capacity.</summary>
    public bool IsSupported => MaxTxFlows > 0 || MaxRxFlows > 0;
}

/// <summary>
/// Per-media-type flow info for one device: separates Audio and Video totals
/// against their respective capacities.
/// </summary>
public class DeviceFlowInfoSnapshot
{
    /// <summary>Audio media-type summary.</summary>
    public FlowMediaSummary Audio { get; set; } = new();

    /// <summary>Video media-type summary.</summary>
    public FlowMediaSummary Video { get; set; } = new();
}

/// <summary>
/// Event args raised when one device's Audio/Video Tx flow info has changed.
/// </summary>
public class DeviceFlowInfoChangedEventArgs : EventArgs
{
    /// <summary>Name of the device whose flow info changed.</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Latest Audio/Video flow info snapshot.</summary>
    public DeviceFlowInfoSnapshot Snapshot { get; set; } = new();
}

/// <summary>
/// Snapshot of a single Rx channel's subscription state.
/// </summary>
public class RxChannelSubscriptionState
{
    /// <summary>The Rx channel ID on this device.</summary>
    public ushort RxChannelId { get; set; }

    /// <summary>Audio or video.</summary>
    public MediaType MediaType { get; set; }

    /// <summary>
    /// Name of the subscribed Tx device, or null if unknown.
    /// </summary>
    public string? SubscribedDeviceName { get; set; }

    /// <summary>
    /// Name of the subscribed Tx channel, or null if unknown.
    /// </summary>
    public string? SubscribedChannelName { get; set; }

    /// <summary>
    /// Human-readable status text for this subscription.
    /// Null when the device did not report a textual status.
    /// </summary>
    public string? StatusText { get; set; }

    /// <summary>
    /// Reported "Connections Available" value.
    /// </summary>
    public byte ConnectionsAvailable { get; set; }

    /// <summary>
    /// Reported "Connections Active" count.
    /// </summary>
    public byte ConnectionsActive { get; set; }

    /// <summary>
    /// True when the device confirmed there are no subscriptions.
    /// </summary>
    public bool NoDataConfirmed { get; set; }
}

/// <summary>Event args for subscription state changes.</summary>
public class DeviceSubscriptionChangedEventArgs : EventArgs
{
    /// <summary>Name of the device whose subscriptions changed.</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Latest subscription list for the device.</summary>
    public List<RxChannelSubscriptionState> Subscriptions { get; set; } = new();
}

/// <summary>Event args for device Rx or Tx channel-list updates.</summary>
public class DeviceChannelsChangedEventArgs : EventArgs
{
    /// <summary>Name of the device whose channel lists changed.</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Latest Rx channel list for the device.</summary>
    public List<PeerChannelInfo> RxChannels { get; set; } = new();

    /// <summary>Latest Tx channel list for the device.</summary>
    public List<PeerChannelInfo> TxChannels { get; set; } = new();
}

/// <summary>
/// Outcome of a Dante routing mutation (subscribe, unsubscribe, batch subscribe,
/// rename, etc.). <see cref="IsConverging"/> means the device has not yet
/// confirmed the intended state; callers should keep the operation's progress
/// indicator alive and let channel-state-update events drive the final state.
/// </summary>
public sealed class RoutingOperationResult
{
    /// <summary>Standard successful outcome.</summary>
    public static RoutingOperationResult Ok() => new() { Success = true };

    /// <summary>
    /// Standard hard-failure outcome with a user-facing message and an optional error code.
    /// </summary>
    public static RoutingOperationResult Fail(string errorMessage, int? errorCode = null)
        => new() { Success = false, ErrorMessage = errorMessage, ErrorCode = errorCode };

    /// <summary>
    /// Outcome for an operation that is still settling on the device. The
    /// optional <paramref name="message"/> is informational.
    /// </summary>
    public static RoutingOperationResult Converging(string? message = null)
        => new() { Success = false, IsConverging = true, ErrorMessage = message };

    /// <summary>True when the device accepted the mutation.</summary>
    public bool Success { get; init; }

    /// <summary>
    /// True when the operation is still settling on the device. Callers should
    /// keep the in-flight UI indicator visible and rely on the channel-state-update
    /// events to surface the final state.
    /// </summary>
    public bool IsConverging { get; init; }

    /// <summary>
    /// Optional user-facing error message. On <see cref="Fail(string, int?)"/>
    /// failures this is the reason. On <see cref="Converging(string?)"/>
    /// outcomes it's informational and may be null.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Optional diagnostic error code.</summary>
    public int? ErrorCode { get; init; }
}

/// <summary>
/// Result of a single-channel Tx rename through
/// <see cref="IDanteRoutingService.RenameTxChannelAsync"/>. Adds the device's
/// Tx channel list to the standard <see cref="RoutingOperationResult"/>
/// outcome so a UI caller can refresh its current view directly.
/// Construct via the <see cref="FromOperation"/> factory.
/// </summary>
public sealed class TxChannelRenameResult
{
    /// <summary>True when the device accepted the rename.</summary>
    public bool Success => OperationResult.Success;

    /// <summary>Optional user-facing error message; populated on failure paths.</summary>
    public string? ErrorMessage => OperationResult.ErrorMessage;

    /// <summary>Optional diagnostic error code.</summary>
    public int? ErrorCode => OperationResult.ErrorCode;

    /// <summary>
    /// The standard <see cref="RoutingOperationResult"/> outcome of the rename,
    /// including the <see cref="RoutingOperationResult.IsConverging"/> flag.
    /// Defaults to <see cref="RoutingOperationResult.Ok"/>.
    /// </summary>
    public RoutingOperationResult OperationResult { get; init; } = RoutingOperationResult.Ok();

    /// <summary>
    /// The device's Tx channel list to use as the caller's current view. Empty
    /// when no list was supplied; the caller should then keep its prior view.
    /// </summary>
    public IReadOnlyList<PeerChannelInfo> TxChannels { get; init; } = Array.Empty<PeerChannelInfo>();

    /// <summary>
    /// Construct a <see cref="TxChannelRenameResult"/> wrapping a standard
    /// outcome and the device's Tx channel list.
    /// </summary>
    /// <param name="operationResult">The standard outcome of the rename. The
    /// returned result's <see cref="Success"/> is derived from this value.</param>
    /// <param name="txChannels">
    ///   The caller's new Tx view, or <see langword="null"/> to use an empty list.
    /// </param>
    public static TxChannelRenameResult FromOperation(
        RoutingOperationResult operationResult,
        IReadOnlyList<PeerChannelInfo>? txChannels = null)
    {
        // Success, ErrorMessage and ErrorCode are read through from OperationResult rather than
        // copied, so this result holds no outcome state of its own. A converging rename therefore
        // reports Success as false, and callers must check OperationResult.IsConverging before
        // treating it as a failure. A null list becomes an empty array so TxChannels is never
        // null, but an empty list means "keep the prior view". As a result, an empty list reported
        // by the device looks the same as no list at all.
        return new TxChannelRenameResult
        {
            OperationResult = operationResult,
            TxChannels = txChannels ?? Array.Empty<PeerChannelInfo>(),
        };
    }
}

/// <summary>
/// High-level service for discovering Dante devices on the network
/// and reading/updating subscription state for their Rx channels.
/// </summary>
public interface IDanteRoutingService
{
    /// <summary>
    /// Raised when a device's subscription list is refreshed or its subscriptions change.
    /// </summary>
    event EventHandler<DeviceSubscriptionChangedEventArgs>? SubscriptionChanged;

    /// <summary>
    /// Raised when one device's Rx or Tx channel lists are refreshed.
    /// </summary>
    event EventHandler<DeviceChannelsChangedEventArgs>? DeviceChannelsChanged;

    /// <summary>
    /// Raised when one device's multicast Tx flow snapshot is refreshed.
    /// </summary>
    event EventHandler<DeviceTxFlowsChangedEventArgs>? DeviceTxFlowsChanged;

    /// <summary>
    /// Raised when one device's Audio/Video flow info is refreshed.
    /// </summary>
    event EventHandler<DeviceFlowInfoChangedEventArgs>? DeviceFlowInfoChanged;

    /// <summary>
    /// Returns all known subscription states for the specified device.
    /// </summary>
    List<RxChannelSubscriptionState> GetDeviceSubscriptions(string deviceName);

    /// <summary>
    /// Attempts to return a cached subscription snapshot without triggering a live query.
    /// </summary>
    bool TryGetCachedDeviceSubscriptions(string deviceName, out List<RxChannelSubscriptionState> subscriptions);

    /// <summary>
    /// Returns the current Rx and Tx channel lists for the specified device.
    /// </summary>
    Task<(List<PeerChannelInfo> rxChannels, List<PeerChannelInfo> txChannels)> GetDeviceChannelsAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current multicast Tx flow snapshot for the specified device.
    /// </summary>
    Task<MulticastTxFlowSnapshot> GetDeviceTxFlowsAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the per-media-type unicast/multicast Tx totals and capacities
    /// for the specified device.
    /// </summary>
    Task<DeviceFlowInfoSnapshot> GetDeviceFlowInfoAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Probes the device Tx table and returns unicast Tx flows that occupy any
    /// of the listed channels, so they can be cleaned up before creating a
    /// multicast flow.
    /// </summary>
    Task<ConflictingUnicastFlowsResult> GetConflictingUnicastFlowsAsync(
        string deviceName,
        MediaType mediaType,
        IReadOnlyList<ushort> channelIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates one multicast Tx flow from the specified source channels.
    /// </summary>
    Task<RoutingOperationResult> CreateMulticastTxFlowAsync(
        string deviceName,
        MediaType mediaType,
        string name,
        IReadOnlyList<ushort> channelIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates several multicast Tx flows and returns one
    /// <see cref="MulticastFlowCreationOutcome"/> per request.
    /// </summary>
    Task<IReadOnlyList<MulticastFlowCreationOutcome>> CreateMulticastTxFlowsAsync(
        string deviceName,
        IReadOnlyList<MulticastFlowRequest> requests,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes multicast Tx flows by ID.
    /// </summary>
    Task<RoutingOperationResult> DeleteMulticastTxFlowsAsync(
        string deviceName,
        MediaType mediaType,
        IReadOnlyList<ushort> flowIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames one outward-facing Tx channel on the specified device.
    /// </summary>
    /// <remarks>
    /// Returns a <see cref="TxChannelRenameResult"/>, which extends the standard
    /// <see cref="RoutingOperationResult"/> outcome with the device's Tx channel list.
    /// </remarks>
    Task<TxChannelRenameResult> RenameTxChannelAsync(
        string deviceName,
        MediaType mediaType,
        ushort txChannelId,
        string newName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current default Dante device name, if known.
    /// </summary>
    Task<string?> GetDeviceDefaultNameAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current Dante addressing entries reported for the specified device.
    /// </summary>
    Task<IReadOnlyList<DanteDeviceAddress>> GetDeviceAddressesAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current device status flags, if reported.
    /// </summary>
    Task<DeviceStatusFlags?> GetDeviceStatusFlagsAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the device-side Rx latency for the specified device in microseconds, if reported.
    /// </summary>
    Task<uint?> GetRxLatencyUsAsync(
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes the given Rx channel to a Tx channel on a remote device.
    /// </summary>
    Task<RoutingOperationResult> SubscribeAsync(
        string rxDeviceName,
        MediaType mediaType,
        ushort rxChannelId,
        string txDeviceName,
        string txChannelName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unsubscribes the given Rx channel from its current Tx subscription.
    /// </summary>
    Task<RoutingOperationResult> UnsubscribeAsync(
        string rxDeviceName,
        MediaType mediaType,
        ushort rxChannelId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes multiple Rx/Tx channel pairs in one operation.
    /// </summary>
    Task<RoutingOperationResult> BatchSubscribeAsync(
        string rxDeviceName,
        IReadOnlyList<BatchSubscriptionEntry> subscriptions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames multiple Tx channels on one device in one operation.
    /// </summary>
    Task<RoutingOperationResult> BatchRenameTxChannelsAsync(
        string txDeviceName,
        IReadOnlyList<BatchTxRenameEntry> entries,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames multiple Rx channels on one device in one operation.
    /// </summary>
    Task<RoutingOperationResult> BatchRenameRxChannelsAsync(
        string rxDeviceName,
        IReadOnlyList<BatchRxRenameEntry> entries,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops monitoring a device — cancels polling and removes it from tracking.
    /// </summary>
    /// <param name="deviceName">Name of the device to stop monitoring.</param>
    void RemoveMonitoredDevice(string deviceName);

    /// <summary>
    /// Notifies the service that a device has been discovered.
    /// The default implementation does nothing.
    /// </summary>
    /// <param name="deviceName">Name of the discovered device.</param>
    void NotifyDeviceDiscovered(string deviceName) { }
}
