using DantePreset.Core.Models;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// One preset element checkbox: its capture flag and the localization keys of its save and load
/// labels.
/// </summary>
public sealed record PresetElementDescriptor(PresetCaptureElements Element, string SaveKey, string LoadKey);
