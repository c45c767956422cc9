/*
 * Keeps an observable list of device rows and exposes a lazily created collection view over it
 * that filters rows against the current advanced filter criteria and sorts them by a named column.
 * Sorting goes through a fixed table that maps each column name to a value selector and a
 * comparer. A snapshot updates an existing row in place, matched by device name. Snapshot and
 * filter changes refresh the view only once it exists, so sort and filter state set earlier takes
 * effect when RowsView is first read.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dante.Core.DeviceInfo.Models;
using DanteMatrixApp.UI.Embedded.Filtering;
using DanteMatrixApp.UI.Embedded.Sorting;
using Serilog;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>Backs the device info table: one sortable, filterable row per device.</summary>
public partial class DeviceInfoViewModel : ObservableObject
{
    /// <summary>
    /// Keys are the only column names SortByColumn accepts, looked up ordinally and
    /// case-sensitively, so "devicename" is ignored. Addresses and Dante versions use dedicated
    /// comparers instead of plain text order.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SortDefinition> SortDefinitions =
        new Dictionary<string, SortDefinition>(StringComparer.Ordinal)
        {
            ["DeviceName"] = new(row => row.DeviceName, StringComparer.OrdinalIgnoreCase),
            ["ModelName"] = new(row => row.ModelName, StringComparer.OrdinalIgnoreCase),
            ["ProductVersion"] = new(row => row.ProductVersion, StringComparer.OrdinalIgnoreCase),
            ["DanteVersion"] = new(row => row.DanteVersion, new DanteVersionComparer()),
            ["LockState"] = new(row => row.LockState, Comparer.DefaultInvariant),
            ["PrimaryAddress"] = new(row => row.PrimaryAddress, new IpAddressComparer()),
            ["PrimaryLinkSpeed"] = new(row => row.PrimaryLinkSpeed, StringComparer.OrdinalIgnoreCase),
            ["SecondaryAddress"] = new(row => row.SecondaryAddress, new IpAddressComparer()),
            ["SecondaryLinkSpeed"] = new(row => row.SecondaryLinkSpeed, StringComparer.OrdinalIgnoreCase),
        };

    private ICollectionView? _rowsView;
    private AdvancedFilterCriteria _currentCriteria = AdvancedFilterCriteria.Empty;

    [ObservableProperty]
    private string? _sortColumn = "DeviceName";

    [ObservableProperty]
    private ListSortDirection _sortDirection;

    public ObservableCollection<DeviceInfoRowViewModel> Rows { get; } = [];

    /// <summary>
    /// The view is built on first read; until then sort and filter changes only update the stored
    /// state.
    /// </summary>
    public ICollectionView RowsView => _rowsView ??= CreateCollectionView();

    /// <summary>Raised when the user asks to open a device-specific view window for a device name.</summary>
    public Action<string>? OpenDeviceViewRequested { get; set; }

    [RelayCommand]
    private void SortByColumn(string column)
    {
        // An unknown column name leaves the current sort column and direction unchanged.
        if (!SortDefinitions.ContainsKey(column))
        {
            return;
        }

        // Example: with DeviceName ascending, clicking DeviceName gives Descending and clicking it
        // again gives Ascending; clicking ModelName from any state starts at Ascending.
        ListSortDirection nextDirection = SortColumn == column && SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        SortColumn = column;
        SortDirection = nextDirection;

        // With no view yet, CreateCollectionView applies the stored sort when the view is built.
        if (_rowsView is not null)
        {
            ApplyCurrentSort(_rowsView);
        }

        Log.Debug("Device info sorted by {SortColumn} in {SortDirection} direction", SortColumn, SortDirection);
    }

    /// <summary>Copies a device info snapshot into the matching row; returns false when no row matches.</summary>
    public bool ApplySnapshot(DeviceInfoSnapshot snapshot)
    {
        // Names are matched case-insensitively; if two rows differ only by case, the first one
        // wins.
        DeviceInfoRowViewModel? row = Rows.FirstOrDefault(candidate =>
            string.Equals(candidate.DeviceName, snapshot.DeviceName, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            return false;
        }

        row.ModelName = snapshot.ModelName;
        row.ProductVersion = snapshot.ProductVersion;
        row.DanteVersion = snapshot.DanteVersion;
        row.LockState = snapshot.Lock;
        row.PrimaryAddress = snapshot.PrimaryAddress;
        row.PrimaryLinkSpeed = snapshot.PrimaryLinkSpeed;
        row.SecondaryAddress = snapshot.SecondaryAddress;
        row.SecondaryLinkSpeed = snapshot.SecondaryLinkSpeed;
        row.NumInterfaces = snapshot.NumInterfaces;
        // Refresh re-runs the filter and sort so the changed values can move or hide the row.
        _rowsView?.Refresh();
        return true;
    }

    public void SetFilter(AdvancedFilterCriteria criteria)
    {
        _currentCriteria = criteria;
        _rowsView?.Refresh();
    }

    private ICollectionView CreateCollectionView()
    {
        ICollectionView view = CollectionViewSource.GetDefaultView(Rows);
        // The predicate reads _currentCriteria each time it runs, so SetFilter only has to call
        // Refresh.
        view.Filter = obj => obj is DeviceInfoRowViewModel row && FilterRow(row);
        ApplyCurrentSort(view);
        return view;
    }

    private bool FilterRow(DeviceInfoRowViewModel row) =>
        DeviceFilterEvaluator.Matches(new DeviceFilterTarget(row.DeviceName, row.ChannelNames, row.Capabilities), _currentCriteria);

    private void ApplyCurrentSort(ICollectionView view)
    {
        if (SortColumn is null || !SortDefinitions.TryGetValue(SortColumn, out SortDefinition? definition))
        {
            return;
        }

        // A ListCollectionView gets one comparer built from the column's selector, comparer and
        // direction; any other view falls back to a property-name SortDescription, which does not
        // use the table's comparer.
        if (view is ListCollectionView listView)
        {
            listView.CustomSort = new BlankLastComparer<DeviceInfoRowViewModel>(
                definition.ValueSelector,
                definition.ValueComparer,
                SortDirection);
        }
        else
        {
            // Clearing first keeps a single sort key rather than stacking columns.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(SortColumn, SortDirection));
        }
    }

    private sealed record SortDefinition(Func<DeviceInfoRowViewModel, object?> ValueSelector, IComparer ValueComparer);
}
