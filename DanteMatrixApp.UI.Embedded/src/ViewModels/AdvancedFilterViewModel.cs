/*
 * Exposes a text search and three media requirement flags as one filter criteria value, and raises
 * CriteriaChanged with freshly built criteria after every property change, including each reset
 * Clear makes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DanteMatrixApp.UI.Embedded.Filtering;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// Backs the advanced filter view. Every change raises <see cref="CriteriaChanged"/>, which the
/// host passes to the tables' SetFilter.
/// </summary>
public partial class AdvancedFilterViewModel : ObservableObject
{
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _requireVideo;

    [ObservableProperty]
    private bool _requireAudio;

    [ObservableProperty]
    private bool _requireAncillary;

    public event EventHandler<AdvancedFilterCriteria>? CriteriaChanged;

    public AdvancedFilterCriteria Criteria => new(SearchText, RequireVideo, RequireAudio, RequireAncillary);

    [RelayCommand]
    private void Clear()
    {
        SearchText = string.Empty;
        RequireVideo = false;
        RequireAudio = false;
        RequireAncillary = false;
    }

    /// <summary>
    /// Clear sets four properties in turn, so listeners can get one event per property that changes
    /// and see intermediate criteria between them.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        CriteriaChanged?.Invoke(this, Criteria);
    }
}
