namespace DantePreset.Core.Models;

/// <summary>
/// Canonical preset model: name, description, and list of devices with their settings.
/// </summary>
public sealed record DantePreset(string Name, string? Description, IReadOnlyList<PresetDevice> Devices);
