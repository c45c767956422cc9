/*
 * Holds the outcome of a preflight check: one result per role, identity refresh diagnostics, the
 * role assignments to apply, and an optional failure message. The constructor copies each sequence
 * into a read-only array, so later changes to the caller's collections do not reach this object.
 */
using System.Collections.Generic;
using System.Linq;

namespace DantePreset.Core.Models;

/// <summary>平台无关的非破坏性预检结果；只有通过后才允许应用角色到设备映射。</summary>
public sealed class DantePresetPreflightResult
{
    internal DantePresetPreflightResult(
        IEnumerable<DanteRolePreflightResult> roles,
        IEnumerable<PresetIdentityRefreshDiagnostic> identityRefreshes,
        IEnumerable<RoleAssignment> applyAssignments,
        string? failureMessage)
    {
        Roles = Array.AsReadOnly(roles.ToArray());
        IdentityRefreshes = Array.AsReadOnly(identityRefreshes.ToArray());
        ApplyAssignments = Array.AsReadOnly(applyAssignments.ToArray());
        FailureMessage = failureMessage;
        // This is true only when every role is Matched, and it is also true when there are no
        // roles. FailureMessage has no effect on it.
        CanApply = Roles.All(role => role.Status == DanteRolePreflightStatus.Matched);
    }

    public bool CanApply { get; }

    public IReadOnlyList<DanteRolePreflightResult> Roles { get; }

    public IReadOnlyList<PresetIdentityRefreshDiagnostic> IdentityRefreshes { get; }

    public IReadOnlyList<RoleAssignment> ApplyAssignments { get; }

    public string? FailureMessage { get; }

    public bool TryGetApplyAssignments(out IReadOnlyList<RoleAssignment> assignments)
    {
        // The assignments are returned even when the method returns false, so callers must check
        // the return value before using them.
        assignments = ApplyAssignments;
        return CanApply;
    }
}
