/*
 * Matches preset roles to discovered network devices and reports problems for each finished
 * assignment. AutoAssign takes the roles in list order and tries four matchers in turn: instance
 * identity, role name, original device name, then manufacturer plus model. The first non-null
 * device name wins. One case-insensitive set of taken names is shared across the whole loop, so a
 * device goes to at most one role and earlier roles win contested devices. EvaluateIssue then
 * checks one assignment against the online device names and the Tx source lists.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

/// <summary>角色分配服务：按 InstanceId → 设备名称 → 型号 → 未分配 四级 fallback 匹配。
/// 并对缺失/不兼容的 Tx 来源返回问题说明，便于主窗口显式提示。</summary>
public sealed class RoleAssignmentService : IRoleAssignmentService
{
    public IReadOnlyList<RoleAssignment> AutoAssign(
        IReadOnlyList<PresetDevice> roles,
        IReadOnlyList<NetworkDeviceInfo> availableDevices)
    {
        // 终端匹配采用 P0 → P1 → P2 → P3：新预设优先使用 DeviceId + ProcessId；缺失/不匹配时回退旧名称匹配。
        HashSet<string> assignedNames = new(StringComparer.OrdinalIgnoreCase);
        List<RoleAssignment> list = new(roles.Count);
        foreach (PresetDevice role in roles) {
            string? assignedName =
                FindP0(role, availableDevices, assignedNames)
                ?? FindP1(role, availableDevices, assignedNames)
                ?? FindP2(role, availableDevices, assignedNames)
                ?? FindP3(role, availableDevices, assignedNames);

            // Only real matches reserve a device; an unassigned role reserves nothing.
            if (assignedName is not null) {
                assignedNames.Add(assignedName);
            }

            // A match from any tier is marked Auto, and its identity is read from the chosen
            // device rather than copied from the role.
            list.Add(new RoleAssignment(
                role,
                assignedName,
                assignedName is null ? AssignmentSource.None : AssignmentSource.Auto,
                FindIdentity(assignedName, availableDevices)));
        }

        return list;
    }

    public IReadOnlyList<IssueItem> EvaluateIssue(
        RoleAssignment assignment,
        IReadOnlyList<string> onlineDeviceNames,
        IReadOnlyList<string> availableTxSourceNames,
        IReadOnlySet<string> incompatibleTxSourceNames)
    {
        // An unassigned role has nothing to check, so it yields no issues rather than an offline
        // report.
        if (assignment.AssignedDeviceName is null) {
            return Array.Empty<IssueItem>();
        }

        // The offline and identity-mismatch checks each return a single issue and stop, so channel
        // problems are reported only for a device that is online and passes the identity check.
        if (!onlineDeviceNames.Any(n => string.Equals(n, assignment.AssignedDeviceName, StringComparison.OrdinalIgnoreCase))) {
            return new IssueItem[] { new IssueItem(IssueKind.Terminal, IssueCode.DeviceOffline, assignment.AssignedDeviceName) };
        }

        // Flags an auto-matched device whose normalized DeviceId differs from the one stored in
        // the preset, for example after a name or model match. ProcessId is not compared here, and
        // assignments whose source is not Auto skip this check.
        if (assignment.Source == AssignmentSource.Auto
            && assignment.Role.InstanceId is not null
            && assignment.AssignedInstanceId is not null
            && !string.Equals(PresetInstanceId.NormalizeDeviceId(assignment.AssignedInstanceId.DeviceId), PresetInstanceId.NormalizeDeviceId(assignment.Role.InstanceId.DeviceId), StringComparison.OrdinalIgnoreCase)) {
            return new IssueItem[] { new IssueItem(IssueKind.Terminal, IssueCode.DeviceIdentityMismatch, assignment.AssignedDeviceName) };
        }

        List<IssueItem> issues = new();

        foreach (PresetRxChannel ch in assignment.Role.RxChannels) {
            if (ch.SubscribedDevice is null) {
                continue;
            }

            // A source missing from the available list is a warning and is not also tested for
            // incompatibility; a found but incompatible source is an error.
            if (!availableTxSourceNames.Any(n => string.Equals(n, ch.SubscribedDevice, StringComparison.OrdinalIgnoreCase))) {
                issues.Add(new IssueItem(IssueKind.Warning, IssueCode.TxSourceNotFound, ch.SubscribedDevice));
            }
            else if (incompatibleTxSourceNames.Contains(ch.SubscribedDevice)) {
                issues.Add(new IssueItem(IssueKind.Error, IssueCode.TxSourceIncompatible, ch.SubscribedDevice));
            }
        }

        return issues;
    }

    /// <summary>
    /// Runs the same loop as AutoAssign but matches only on role name, with no identity,
    /// original-name or model fallbacks.
    /// </summary>
    public IReadOnlyList<RoleAssignment> AutoAssignP1Only(
        IReadOnlyList<PresetDevice> roles,
        IReadOnlyList<NetworkDeviceInfo> availableDevices)
    {
        HashSet<string> assignedNames = new(StringComparer.OrdinalIgnoreCase);
        List<RoleAssignment> list = new(roles.Count);
        foreach (PresetDevice role in roles) {
            string? assignedName = FindP1(role, availableDevices, assignedNames);
            if (assignedName is not null) {
                assignedNames.Add(assignedName);
            }

            list.Add(new RoleAssignment(
                role,
                assignedName,
                assignedName is null ? AssignmentSource.None : AssignmentSource.Auto,
                FindIdentity(assignedName, availableDevices)));
        }

        return list;
    }

    private static string? FindP1(PresetDevice role, IReadOnlyList<NetworkDeviceInfo> devices, HashSet<string> assigned)
        => FindByName(role.RoleName, devices, assigned);

    /// <summary>
    /// Roles with no stored identity or a blank DeviceId get null here and fall through to name
    /// matching.
    /// </summary>
    private static string? FindP0(PresetDevice role, IReadOnlyList<NetworkDeviceInfo> devices, HashSet<string> assigned)
        => role.InstanceId is not null && !string.IsNullOrWhiteSpace(role.InstanceId.DeviceId)
            ? devices.FirstOrDefault(device => !assigned.Contains(device.Name) && PresetInstanceId.Comparer.Equals(device.InstanceId, role.InstanceId))?.Name
            : null;

    private static string? FindP2(PresetDevice role, IReadOnlyList<NetworkDeviceInfo> devices, HashSet<string> assigned)
        => FindByName(role.OriginalDeviceName, devices, assigned);

    /// <summary>
    /// Returns the device's own spelling of the name, which then becomes the assigned device name.
    /// </summary>
    private static string? FindByName(string name, IReadOnlyList<NetworkDeviceInfo> devices, HashSet<string> assigned)
        => devices.FirstOrDefault(d => !assigned.Contains(d.Name) && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>
    /// Both the role and the device need a non-empty manufacturer and model. The first unreserved
    /// device of that model takes the role, so the pick depends on the order of the device list.
    /// </summary>
    private static string? FindP3(PresetDevice role, IReadOnlyList<NetworkDeviceInfo> devices, HashSet<string> assigned)
        => string.IsNullOrEmpty(role.ManufacturerId) || string.IsNullOrEmpty(role.ModelId)
            ? null
            : devices.FirstOrDefault(d => !assigned.Contains(d.Name)
                && !string.IsNullOrEmpty(d.ManufacturerId)
                && !string.IsNullOrEmpty(d.ModelId)
                && string.Equals(d.ManufacturerId, role.ManufacturerId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.ModelId, role.ModelId, StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>
    /// Uses the first device with that name. Returns null when the name is null, no device has that
    /// name, or the device has no InstanceId. Otherwise it rebuilds the identity through Create
    /// from the device's DeviceId and ProcessId.
    /// </summary>
    private static PresetInstanceId? FindIdentity(string? candidate, IReadOnlyList<NetworkDeviceInfo> devices)
    {
        PresetInstanceId? id = candidate is null ? null : devices.FirstOrDefault(device => string.Equals(device.Name, candidate, StringComparison.OrdinalIgnoreCase))?.InstanceId;
        return id is null ? null : PresetInstanceId.Create(id.DeviceId, id.ProcessId);
    }
}
