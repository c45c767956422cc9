using Dante.Core.Browsing;
using Dante.Core.Conmon;
using Dante.Core.Conmon.Models;
using Dante.Core.Interop;
using Dante.Core.Interop.Models;

namespace Dante.Core.Services;

/// <summary>
/// Immutable external-subscription activity signal observed from CONMON.
/// </summary>
/// <param name="DeviceName">Dante device name.</param>
/// <param name="RxStatus">Rx status reported for the device.</param>
/// <param name="ConnectionsActive">Active receive-connection count.</param>
/// <param name="ConnectionsAvailable">Available receive-connection count.</param>
/// <param name="MessageTypeCode">CONMON message type code carried by the signal.</param>
/// <param name="ObservedAtUtc">UTC timestamp when the signal was created.</param>
internal sealed record ExternalSubscriptionSignal(
    string DeviceName,
    ConmonRxStatus RxStatus,
    uint ConnectionsActive,
    uint ConnectionsAvailable,
    ushort MessageTypeCode,
    DateTimeOffset ObservedAtUtc)
{
    /// <summary>
    /// Message type code used for no-data confirmation signals.
    /// </summary>
    public const ushort NoDataConfirmationTypeCode = 0xFFFE;

    /// <summary>
    /// Builds an explicit recovery signal for an observation lifetime that cannot produce data.
    /// </summary>
    /// <param name="deviceName">Device whose live capability should be refreshed.</param>
    /// <returns>A signal carrying no RX status.</returns>
    public static ExternalSubscriptionSignal CreateRecovery(string deviceName) => new(
        deviceName,
        ConmonRxStatus.Unknown,
        0,
        0,
        0xFFFF,
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Builds a signal carrying the given CONMON message type.
    /// </summary>
    public static ExternalSubscriptionSignal CreateMonitoringMessage(string deviceName, ushort audinateType) => new(
        deviceName,
        ConmonRxStatus.Unknown,
        0,
        0,
        audinateType,
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Builds the signal that confirms an observation ended without data.
    /// </summary>
    public static ExternalSubscriptionSignal CreateNoDataConfirmation(string deviceName) => new(
        deviceName,
        ConmonRxStatus.Unknown,
        0,
        0,
        NoDataConfirmationTypeCode,
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Returns true when the signal carries the same routing state as another signal.
    /// </summary>
    /// <param name="other">Signal to compare against.</param>
    /// <returns>True when the RX-relevant fields are equal.</returns>
    public bool HasEquivalentPayload(ExternalSubscriptionSignal other) =>
        string.Equals(DeviceName, other.DeviceName, StringComparison.OrdinalIgnoreCase)
        && RxStatus == other.RxStatus
        && ConnectionsActive == other.ConnectionsActive
        && ConnectionsAvailable == other.ConnectionsAvailable
        && MessageTypeCode == other.MessageTypeCode;

    /// <summary>
    /// Converts a CONMON status change into an external-subscription signal.
    /// </summary>
    /// <param name="change">Status change to convert.</param>
    /// <param name="signal">Produced signal.</param>
    /// <returns>True when the change can represent external subscription activity.</returns>
    public static bool TryCreate(ConmonSubscriptionChange change, out ExternalSubscriptionSignal signal)
    {
        // Only status-channel changes that name a device become signals. Other channel types and
        // blank or whitespace-only names return false, so callers never get a signal without a
        // device name.
        if (change.ChannelType != ConmonChannelType.Status || string.IsNullOrWhiteSpace(change.DeviceName))
        {
            // The out parameter must be assigned on every path. Callers must check the return
            // value before reading it, because it is null here.
            signal = null!;
            return false;
        }

        // The name is trimmed so that HasEquivalentPayload, which compares names ignoring case,
        // treats " Amp1 " and "amp1" as the same device. The message type is fixed at 0, which
        // keeps these signals apart from recovery (0xFFFF) and no-data confirmation (0xFFFE)
        // signals, since the type code is part of the equivalence check.
        signal = new ExternalSubscriptionSignal(
            change.DeviceName.Trim(),
            change.RxStatus,
            change.ConnectionsActive,
            change.ConnectionsAvailable,
            0,
            DateTimeOffset.UtcNow);
        // ObservedAtUtc is left out of HasEquivalentPayload. Two signals built from the same
        // change at different times therefore still count as equivalent.
        return true;
    }
}

/// <summary>
/// Request to rename a specific Dante device.
/// </summary>
/// <param name="Identity">Identity of the device.</param>
/// <param name="CurrentName">Name visible before the rename.</param>
/// <param name="DesiredName">Requested new name.</param>
public sealed record DeviceRenameRequest(
    DanteDeviceIdentity Identity,
    string CurrentName,
    string DesiredName);

/// <summary>
/// Immutable summary of whether a Dante device can be renamed.
/// </summary>
/// <param name="Identity">Identity of the device.</param>
/// <param name="CurrentName">Name observed before the rename.</param>
/// <param name="ObservedName">Name observed for the device, if any.</param>
/// <param name="IsIdentityConfirmed">True when the device identity was confirmed.</param>
/// <param name="IsRoutingDeviceActive">True when the routing device is active.</param>
/// <param name="CanRename">True when the device can be renamed.</param>
/// <param name="Stage">Stage reached during capability acquisition.</param>
/// <param name="ErrorMessage">Failure reason, if any.</param>
public sealed record DeviceRenameCapabilityResult
{
    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public required DanteDeviceIdentity Identity { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public required string CurrentName { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public string? ObservedName { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public bool IsIdentityConfirmed { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public bool IsRoutingDeviceActive { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public bool CanRename { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public DeviceRenameStage Stage { get; init; }

    /// <inheritdoc cref="DeviceRenameCapabilityResult" />
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Indicates the identity is confirmed, the routing device is active and the rename is allowed.
    /// </summary>
    public bool Success =>
        IsIdentityConfirmed
        && IsRoutingDeviceActive
        && CanRename;
}
