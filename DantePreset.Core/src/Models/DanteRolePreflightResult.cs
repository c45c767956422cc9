/*
 * One role's preflight outcome with its candidates; the assignment and failure details default to
 * null or None when not supplied.
 */
namespace DantePreset.Core.Models;

public sealed record DanteRolePreflightResult(
    PresetDevice Role,
    DanteRolePreflightStatus Status,
    DantePresetMatchPriority Priority,
    IReadOnlyList<NetworkDeviceInfo> Candidates,
    RoleAssignment? Assignment = null,
    DanteRolePreflightFailureReason FailureReason = DanteRolePreflightFailureReason.None,
    string? FailureMessage = null);
