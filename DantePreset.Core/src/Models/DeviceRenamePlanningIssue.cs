/*
 * Describes one problem found while planning device renames: a code and message, plus optional
 * context values.
 */
namespace DantePreset.Core.Models;

public sealed record DeviceRenamePlanningIssue(
    DeviceRenamePlanningIssueCode Code,
    string Message,
    PresetInstanceId? InstanceId = null,
    string? Name = null,
    string? ExternalOccupyingDeviceName = null,
    string? RoleName = null);
