/*
 * Records that describe device renames: the intended name change for each role, which instance
 * holds which name, and one rename step.
 */
namespace DantePreset.Core.Models;

public sealed record DeviceRenameIntent(
    string RoleName,
    PresetInstanceId InstanceId,
    string CurrentName,
    string DesiredName,
    bool IsOnline = true,
    bool CanRename = true,
    bool UserConfirmedDisconnect = false);

public sealed record DeviceNameOccupancy(
    PresetInstanceId InstanceId,
    string Name);

public sealed record DeviceRenameStep(
    PresetInstanceId InstanceId,
    string FromName,
    string ToName,
    DeviceRenameStepKind Kind);
