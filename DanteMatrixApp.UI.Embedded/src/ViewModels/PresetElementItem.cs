using CommunityToolkit.Mvvm.ComponentModel;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>One preset element checkbox of the save and load dialogs.</summary>
public sealed partial class PresetElementItem : ObservableObject
{
    public PresetElementItem(PresetElementDescriptor descriptor, string label)
    {
        Descriptor = descriptor;
        Label = label;
    }

    public PresetElementDescriptor Descriptor { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Load only: whether the preset holds this element for any of its roles.</summary>
    [ObservableProperty]
    private bool _isAvailable = true;
}
