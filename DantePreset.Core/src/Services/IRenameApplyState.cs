/*
 * Internal mutable state for one assignment during renaming: its identity, its current name,
 * whether recovery is needed, and the last rename error.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

internal interface IRenameApplyState
{
    RoleAssignment Assignment { get; }

    PresetInstanceId DeviceIdentity { get; set; }

    string CurrentDeviceName { get; set; }

    bool RecoveryRequired { get; set; }

    string LastRenameError { get; set; }
}
