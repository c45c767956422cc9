using DantePreset.Core.Models;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// The preset element checkboxes, in checkbox order, mapped to their capture flag, save localization key and load
/// localization key.
/// </summary>
internal static class PresetElementCatalog
{
    /// <summary>
    /// Order here is the checkbox display order; the RxSubscriptions load key is a note rather than
    /// a name.
    /// </summary>
    public static IReadOnlyList<PresetElementDescriptor> Ordered { get; } =
    [
        new(PresetCaptureElements.Name, "SavePreset_Name", "LoadPreset_Name"),
        new(PresetCaptureElements.TxChannelLabels, "SavePreset_TxLabelsName", "LoadPreset_TxLabelsName"),
        new(PresetCaptureElements.TxFlowNames, "SavePreset_TxFlowsName", "LoadPreset_TxFlowsName"),
        new(PresetCaptureElements.RxChannelNames, "SavePreset_RxNamesName", "LoadPreset_RxNamesName"),
        new(PresetCaptureElements.RxSubscriptions, "SavePreset_RxSubName", "LoadPreset_RxSubNote"),
    ];

    /// <summary>
    /// Whether an element can be restored from a loaded preset. A preset made on the older firmware controls
    /// leaves the captured-elements mask at zero while still populating the element lists, so those fall back to
    /// list presence; presets without a name leave it unchecked.
    /// </summary>
    public static bool IsAvailableForLoad(PresetElementDescriptor descriptor, PresetDevice device)
    {
        // Only RxChannelNames and RxSubscriptions treat a non-zero mask as authoritative; the Tx
        // elements also accept list presence even when the mask is set but lacks their flag.
        return descriptor.Element switch
        {
            PresetCaptureElements.TxChannelLabels =>
                device.CapturedElements.HasFlag(PresetCaptureElements.TxChannelLabels) || device.TxChannels.Any(),
            PresetCaptureElements.TxFlowNames =>
                device.CapturedElements.HasFlag(PresetCaptureElements.TxFlowNames) || device.TxFlows.Any(),
            PresetCaptureElements.RxChannelNames =>
                device.CapturedElements != PresetCaptureElements.None
                    ? device.CapturedElements.HasFlag(PresetCaptureElements.RxChannelNames)
                    : device.RxChannels.Any(channel => !string.IsNullOrWhiteSpace(channel.ChannelName)),
            PresetCaptureElements.RxSubscriptions =>
                device.CapturedElements != PresetCaptureElements.None
                    ? device.CapturedElements.HasFlag(PresetCaptureElements.RxSubscriptions)
                    : device.RxChannels.Any(),
            PresetCaptureElements.Name => device.CapturedElements.HasFlag(PresetCaptureElements.Name),
            _ => false,
        };
    }
}
