/*
 * Holds the result of applying a preset to one device, with optional identity, name, Dante mode
 * and per-element details beside the success flag and error message.
 */
using DantePreset.Core.Models;
using OipDanteMode.Core.Results;

namespace DantePreset.Core.Results;

/// <summary>Per-device outcome of applying a preset.</summary>
public sealed record DeviceApplyOutcome(
    string DeviceName,
    bool Success,
    string? ErrorMessage,
    OipDanteModeOutcome? OipDanteModeOutcome = null,
    PresetInstanceId? DeviceIdentity = null,
    string? DesiredDeviceName = null,
    string? ObservedDeviceName = null,
    bool RecoveryRequired = false,
    IReadOnlyList<PresetElementOutcome>? ElementOutcomes = null)
{
    /// <summary>
    /// Turns an omitted or null constructor argument into an empty array, so a record built without
    /// element results exposes an empty list instead of null.
    /// </summary>
    public IReadOnlyList<PresetElementOutcome> ElementOutcomes { get; init; } = ElementOutcomes ?? Array.Empty<PresetElementOutcome>();
}
