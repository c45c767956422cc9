using DantePreset.Core.Services;

namespace DantePreset.Core.Models;

/// <summary>
/// Options for applying a preset.
/// </summary>
public sealed record PresetApplyOptions(PresetApplyMode Mode = PresetApplyMode.Legacy, string? ApplyId = null);
