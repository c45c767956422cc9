/*
 * Contract for the preset lifecycle: load from a file or save to one, capture from devices given
 * by name or by device info, and apply to role-assigned devices with optional progress. The model
 * is written fully qualified because, inside this namespace, a bare DantePreset would bind to the
 * namespace root.
 */
using DantePreset.Core.Models;
using DantePreset.Core.Results;

namespace DantePreset.Core.Services;

public interface IPresetService
{
    Task<DantePreset.Core.Models.DantePreset> LoadFromFileAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// When elements is omitted, capture covers only Rx channel subscriptions.
    /// </summary>
    Task<DantePreset.Core.Models.DantePreset> CaptureAsync(
        IReadOnlyList<string> deviceNames,
        string presetName,
        PresetCaptureElements elements = PresetCaptureElements.RxChannelSubscriptions,
        CancellationToken ct = default);

    Task<DantePreset.Core.Models.DantePreset> CaptureAsync(
        IReadOnlyList<NetworkDeviceInfo> devices,
        string presetName,
        PresetCaptureElements elements = PresetCaptureElements.RxChannelSubscriptions,
        CancellationToken ct = default);

    Task SaveToFileAsync(DantePreset.Core.Models.DantePreset preset, string filePath, CancellationToken ct = default);

    /// <summary>
    /// The default elements here are Rx subscriptions plus Tx channel labels, a wider set than the
    /// capture default; elements and options come after ct, so a caller setting them without a
    /// token must use named arguments.
    /// </summary>
    Task<PresetApplyResult> ApplyAsync(
        DantePreset.Core.Models.DantePreset preset,
        IReadOnlyList<RoleAssignment> assignments,
        IProgress<PresetApplyProgress>? progress = null,
        CancellationToken ct = default,
        PresetCaptureElements elements = PresetCaptureElements.RxChannelSubscriptions | PresetCaptureElements.TxChannelLabels,
        PresetApplyOptions? options = null);
}
