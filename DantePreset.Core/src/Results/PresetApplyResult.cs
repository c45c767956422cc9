using DantePreset.Core.Models;

namespace DantePreset.Core.Results;

/// <summary>
/// Result of applying a preset to multiple devices (best-effort). Each outcome can be inspected for per-device success/failure.
/// </summary>
public sealed record PresetApplyResult(IReadOnlyList<DeviceApplyOutcome> Outcomes)
{
    /// <summary>
    /// Status is computed once from the constructor argument, so setting Outcomes through a
    /// with-expression keeps the old Status.
    /// </summary>
    public IReadOnlyList<DeviceApplyOutcome> Outcomes { get; init; } = Outcomes;
    /// <summary>
    /// True for an empty list, since All returns true on no elements, while Status stays default
    /// then; after a with-expression that replaces Outcomes, this follows the new list but Status
    /// does not.
    /// </summary>
    public bool AllSucceeded => Outcomes.All(o => o.Success);

    /// <summary>
    /// Shared token for this apply (same value on every outcome); useful for cross-correlating progress, phases,
    /// saga, and telemetry. Null when an outcome is constructed without an apply token.
    /// </summary>
    public string? ApplyId { get; init; }

    /// <summary>
    /// Hybrid apply mode used for this result.
    /// </summary>
    public PresetApplyMode Mode { get; init; }

    /// <summary>Non-blocking hybrid diagnostics for this apply run.</summary>
    public IReadOnlyList<PresetApplyDiagnostic> Diagnostics { get; init; } = Array.Empty<PresetApplyDiagnostic>();

    /// <summary>
    /// Summary status for the apply operation (Succeeded, Preflight (cost gate pending), Partial, Failed).
    /// Matches <see cref="PresetMoveDevicesApplyResult.Outcome"/> classification so callers use one vocabulary.
    /// Defaults to <see cref="PresetOperationStatus.Success"/> when all device outcomes succeed.
    /// </summary>
    public PresetOperationStatus Status { get; init; } = Outcomes.Count == 0
        ? default
        : Outcomes.All(o => o.Success) ? PresetOperationStatus.Success : PresetOperationStatus.Partial;

    /// <summary>
    /// Alias for <see cref="Status"/> (Succeeded, Preflight (cost gate pending), Partial, Failed).
    /// </summary>
    public PresetOperationStatus Outcome => Status;
}
