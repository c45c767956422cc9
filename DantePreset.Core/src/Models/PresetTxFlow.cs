namespace DantePreset.Core.Models;

/// <summary>
/// A multicast TX flow: the TX channel id in each slot, in slot order (0 leaves a slot empty).
/// </summary>
public sealed record PresetTxFlow(
    ushort DanteId,
    PresetMediaType MediaType,
    IReadOnlyList<ushort> SlotChannelIds);
