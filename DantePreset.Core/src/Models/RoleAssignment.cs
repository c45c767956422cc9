namespace DantePreset.Core.Models;

/// <summary>
/// One preset role and the live device it is assigned to; a null device name leaves the role
/// unassigned.
/// </summary>
public sealed record RoleAssignment(
    PresetDevice Role,
    string? AssignedDeviceName,
    AssignmentSource Source,
    PresetInstanceId? AssignedInstanceId = null);
