using DantePreset.Core.Models;

namespace DantePreset.Core.Results;

/// <summary>Sanitized apply diagnostic event. Serial/MAC values are intentionally absent.</summary>
public sealed record PresetApplyDiagnostic(
    string ApplyId,
    PresetInstanceId DeviceIdentity,
    string PresetDeviceName,
    string ObservedDeviceName,
    PresetApplyPhase Phase,
    PresetApplyPhaseOutcome Outcome,
    string RequestType,
    int RequestCount,
    int EntryCount,
    string Reason,
    long ElapsedMilliseconds);
