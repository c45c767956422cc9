namespace DantePreset.Core.Models;

/// <summary>
/// A TX (transmit) channel and its label.
/// </summary>
public sealed record PresetTxChannel(
    ushort DanteId,
    PresetMediaType MediaType,
    string Label);
