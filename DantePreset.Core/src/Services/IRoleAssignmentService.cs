/*
 * Contract for pairing preset roles with network devices, either through the general automatic
 * pass or through the P1-only variant, and for listing the issues of a single assignment against
 * the online names, the available Tx sources and a set of incompatible sources.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public interface IRoleAssignmentService
{
    IReadOnlyList<RoleAssignment> AutoAssign(
        IReadOnlyList<PresetDevice> roles,
        IReadOnlyList<NetworkDeviceInfo> availableDevices);

    IReadOnlyList<RoleAssignment> AutoAssignP1Only(
        IReadOnlyList<PresetDevice> roles,
        IReadOnlyList<NetworkDeviceInfo> availableDevices);

    IReadOnlyList<IssueItem> EvaluateIssue(
        RoleAssignment assignment,
        IReadOnlyList<string> onlineDeviceNames,
        IReadOnlyList<string> availableTxSourceNames,
        IReadOnlySet<string> incompatibleTxSourceNames);
}
