namespace DantePreset.Core.Models;

/// <summary>Diagnostic row emitted by identity refresh when matching succeeds, fails, or falls back.</summary>
public sealed record PresetIdentityRefreshDiagnostic(
    string? DeviceName,
    PresetIdentityRefreshStatus Status,
    string? Message = null);
