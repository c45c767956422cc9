using CommunityToolkit.Mvvm.ComponentModel;
using DantePreset.Core.Models;
using DantePreset.Core.Services;
using DanteMatrixApp.UI.Embedded.Localization;
using Microsoft.Extensions.Logging;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// Backs the save preset dialog: captures the chosen elements of every online device under the
/// preset name and writes the preset file.
/// </summary>
public sealed partial class SavePresetViewModel : ObservableObject
{
    private readonly IPresetService _presetService;
    private readonly Func<CancellationToken, Task<LoadPresetDevicePool>> _devicePoolProvider;
    private readonly ILogger<SavePresetViewModel> _logger;

    /// <param name="devicePoolProvider">The online devices with their identities, so the preset's roles can be matched by identity and model later.</param>
    public SavePresetViewModel(
        IPresetService presetService,
        Func<CancellationToken, Task<LoadPresetDevicePool>> devicePoolProvider,
        ILocalizationService loc,
        ILogger<SavePresetViewModel> logger)
    {
        _presetService = presetService;
        _devicePoolProvider = devicePoolProvider;
        _logger = logger;
        Elements = PresetElementCatalog.Ordered
            .Select(descriptor => new PresetElementItem(descriptor, loc[descriptor.SaveKey]) { IsSelected = true })
            .ToList();
        foreach (PresetElementItem element in Elements)
        {
            element.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanSave));
        }
    }

    public IReadOnlyList<PresetElementItem> Elements { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private string? _presetName;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public bool CanSave => !string.IsNullOrWhiteSpace(PresetName) && Elements.Any(element => element.IsSelected);

    /// <summary>Returns false, with the reason in <see cref="StatusText"/>, when capture or writing fails.</summary>
    public async Task<bool> SaveAsync(string filePath)
    {
        PresetCaptureElements elements = Elements
            .Where(element => element.IsSelected)
            .Aggregate(PresetCaptureElements.None, (all, element) => all | element.Descriptor.Element);
        try
        {
            LoadPresetDevicePool pool = await _devicePoolProvider(CancellationToken.None).ConfigureAwait(true);
            DantePreset.Core.Models.DantePreset preset = await _presetService
                .CaptureAsync(pool.AuthoritativeDevices, PresetName!.Trim(), elements).ConfigureAwait(true);
            await _presetService.SaveToFileAsync(preset, filePath).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save preset {FilePath}.", filePath);
            StatusText = ex.Message;
            return false;
        }
    }
}
