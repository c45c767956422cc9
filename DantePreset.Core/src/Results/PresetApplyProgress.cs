namespace DantePreset.Core.Results;

/// <summary>
/// Progress report for preset application (e.g. applying to device X of N, or current phase).
/// Supports both device-level steps (DeviceName set) and phase-level steps (Phase, e.g. Topology, ClockMedia).
/// </summary>
/// <param name="Total">Total number of steps.</param>
/// <param name="Completed">Number of steps completed so far.</param>
/// <param name="CurrentDeviceName">Name of the device being processed, or phase description for phase-level steps.</param>
/// <param name="Phase">Current apply phase when reporting phase-level progress; Completed when finished.</param>
/// <param name="TotalOperations">Optional total gateway/apply operations for UI progress UX.</param>
/// <param name="CompletedOperations">Optional completed gateway/apply operations.</param>
/// <param name="Outcome">Optional outcome classification when reporting a phase summary.</param>
/// <param name="ApplyId">Optional shared token reused for every progress event in this apply.</param>
public sealed record PresetApplyProgress(
    int Total,
    int Completed,
    string? CurrentDeviceName,
    PresetApplyPhase Phase = PresetApplyPhase.Completed,
    int TotalOperations = 0,
    int CompletedOperations = 0,
    PresetApplyPhaseOutcome Outcome = PresetApplyPhaseOutcome.Success,
    string? ApplyId = null);
