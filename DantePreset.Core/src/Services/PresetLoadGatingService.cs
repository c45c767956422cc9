/*
 * Decides whether a preset may be loaded by collecting issues for each role assignment. Issues
 * come from the role assignment service and, when device names are among the selected elements,
 * from a rename preflight plan built once for all assignments. Each role gets a result with its
 * issues and the highest issue kind found. Loading is allowed only when no role has a terminal
 * issue, at least one assignment exists and some element is selected. Every rename planning
 * problem becomes a terminal issue, while a cycle-break step in the plan only adds a warning.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public sealed class PresetLoadGatingService : IPresetLoadGatingService
{
    private readonly IRoleAssignmentService _roleAssignmentService;
    private readonly IDeviceRenamePlanner _renamePlanner;

    public PresetLoadGatingService(
        IRoleAssignmentService roleAssignmentService,
        IDeviceRenamePlanner? renamePlanner = null)
    {
        _roleAssignmentService = roleAssignmentService;
        // When no planner is supplied, a default DeviceRenamePlanner is created, so _renamePlanner
        // is never null after construction.
        _renamePlanner = renamePlanner ?? new DeviceRenamePlanner();
    }

    public PresetLoadGatingResult Evaluate(
        IReadOnlyList<RoleAssignment> assignments,
        IReadOnlyList<string> onlineDeviceNames,
        IReadOnlyList<string> availableTxSourceNames,
        IReadOnlyList<NetworkDeviceInfo> authoritativeDevices,
        PresetCaptureElements selectedElements)
    {
        // The preflight runs once before the loop and is shared by every assignment; when
        // DeviceName is not selected it stays null and all name checks are skipped.
        var namePreflight = selectedElements.HasFlag(PresetCaptureElements.DeviceName)
            ? CreateNamePreflight(assignments, onlineDeviceNames, authoritativeDevices)
            : null;
        var hasTerminal = false;
        var results = new List<RoleGatingResult>(assignments.Count);
        foreach (var assignment in assignments)
        {
            var issues = _roleAssignmentService.EvaluateIssue(
                    assignment, onlineDeviceNames, availableTxSourceNames, EmptyIncompatible)
                .ToList();

            if (namePreflight is not null)
            {
                // A planning issue matches by role name or by instance id, so one issue can be
                // added to more than one role.
                foreach (var planIssue in namePreflight.Issues.Where(issue => AppliesTo(issue, assignment)))
                {
                    issues.Add(ToIssueItem(planIssue));
                }

                // A role whose assigned instance is moved by a CycleBreak step gets only a
                // warning, which does not by itself block loading.
                if (namePreflight.Plan is not null
                    && assignment.AssignedInstanceId is not null
                    && namePreflight.Plan.Steps.Any(step =>
                        step.Kind == DeviceRenameStepKind.CycleBreak
                        && PresetInstanceId.Comparer.Equals(step.InstanceId, assignment.AssignedInstanceId)))
                {
                    issues.Add(new IssueItem(
                        IssueKind.Warning,
                        IssueCode.DeviceNameCycleBreak,
                        assignment.Role.DesiredDeviceName ?? string.Empty));
                }
            }

            // With no issues the result is IssueKind.None; otherwise the greatest kind by enum
            // order is kept.
            var highest = issues.Select(iss => iss.Kind).DefaultIfEmpty(IssueKind.None).Max();
            if (highest == IssueKind.Terminal) hasTerminal = true;
            results.Add(new RoleGatingResult(assignment, issues, highest));
        }

        // For example, two assignments with only warnings and DeviceName selected are allowed, but
        // an empty assignment list is never allowed even without issues.
        var loadAllowed = !hasTerminal && assignments.Count > 0 && selectedElements != PresetCaptureElements.None;
        return new PresetLoadGatingResult(results, loadAllowed);
    }

    private DeviceRenamePlanningResult CreateNamePreflight(
        IReadOnlyList<RoleAssignment> assignments,
        IReadOnlyList<string> onlineDeviceNames,
        IReadOnlyList<NetworkDeviceInfo> authoritativeDevices)
    {
        // Only assignments with a device name become rename intents; whether that name is online
        // is matched ignoring case, and each intent is marked as confirmed for disconnect.
        var intents = assignments
            .Where(a => a.AssignedDeviceName is not null)
            .Select(a => new DeviceRenameIntent(
                a.Role.RoleName,
                a.AssignedInstanceId,
                a.AssignedDeviceName ?? string.Empty,
                a.Role.DesiredDeviceName ?? string.Empty,
                onlineDeviceNames.Contains(a.AssignedDeviceName, StringComparer.OrdinalIgnoreCase),
                UserConfirmedDisconnect: true))
            .ToList();

        // Each authoritative device is reported as occupying its current name, which gives the
        // planner the names to check conflicts against.
        var occupancies = authoritativeDevices
            .Select(d => new DeviceNameOccupancy(d.InstanceId, d.Name))
            .ToList();

        return _renamePlanner.CreatePreflightPlan(intents, occupancies);
    }

    /// <summary>
    /// Role names compare ignoring case; an issue without an instance id can only match by role
    /// name.
    /// </summary>
    private static bool AppliesTo(DeviceRenamePlanningIssue issue, RoleAssignment assignment) =>
        string.Equals(issue.RoleName, assignment.Role.RoleName, StringComparison.OrdinalIgnoreCase)
        || (issue.InstanceId is not null
            && PresetInstanceId.Comparer.Equals(issue.InstanceId, assignment.AssignedInstanceId));

    private static IssueItem ToIssueItem(DeviceRenamePlanningIssue issue)
    {
        // An external device holding the final name yields DeviceNameOccupied, carrying both the
        // wanted name and the occupying device's name.
        if (issue.Code == DeviceRenamePlanningIssueCode.FinalNameOccupiedByExternalDevice)
        {
            return new IssueItem(
                IssueKind.Terminal,
                IssueCode.DeviceNameOccupied,
                issue.Name ?? string.Empty,
                issue.ExternalOccupyingDeviceName ?? string.Empty);
        }

        // Any planning code not listed here falls back to DeviceNameConflict.
        var code = issue.Code switch
        {
            DeviceRenamePlanningIssueCode.MissingIdentity => IssueCode.DeviceIdentityMissing,
            DeviceRenamePlanningIssueCode.InvalidDesiredName => IssueCode.DeviceNameInvalid,
            DeviceRenamePlanningIssueCode.DeviceOffline => IssueCode.DeviceOffline,
            _ => IssueCode.DeviceNameConflict
        };
        return new IssueItem(IssueKind.Terminal, code, issue.Message);
    }

    /// <summary>
    /// A shared empty set passed as the incompatibility argument of every EvaluateIssue call.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyIncompatible = new HashSet<string>();
}
