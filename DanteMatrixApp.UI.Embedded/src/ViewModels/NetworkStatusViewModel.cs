/*
 * Keeps the network status grid rows and shows them through a WPF collection view that filters and
 * sorts them. The view is built on the first read of RowsView. Incoming data is merged into
 * existing rows, matched by device name with case ignored. Nothing here adds or removes rows.
 * SortByColumn and the view's comparer share the sort column and direction. The view's filter
 * predicate reads the criteria stored by SetFilter each time the view refreshes.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CrosspointMatrix.UI.Models;
using DanteMatrixApp.UI.Embedded.Filtering;
using DanteMatrixApp.UI.Embedded.Sorting;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

public partial class NetworkStatusViewModel : ObservableObject
{
    /// <summary>
    /// Maps each sortable column key, matched case-sensitively, to the row value it sorts by and
    /// that value's comparer. Metric columns sort by their *Sort fields, not their display strings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SortDefinition> SortDefinitions =
        new Dictionary<string, SortDefinition>(StringComparer.Ordinal)
        {
            ["DeviceName"] = new(row => row.DeviceName, StringComparer.OrdinalIgnoreCase),
            ["SubscriptionStatus"] = new(row => row.SubscriptionStatus, Comparer.DefaultInvariant),
            ["PrimaryLinkSpeed"] = new(row => row.PrimaryLinkSpeedSort, Comparer.DefaultInvariant),
            ["SecondaryLinkSpeed"] = new(row => row.SecondaryLinkSpeedSort, Comparer.DefaultInvariant),
            ["PrimaryTxBandwidth"] = new(row => row.PrimaryTxBandwidthSort, Comparer.DefaultInvariant),
            ["SecondaryTxBandwidth"] = new(row => row.SecondaryTxBandwidthSort, Comparer.DefaultInvariant),
            ["PrimaryRxBandwidth"] = new(row => row.PrimaryRxBandwidthSort, Comparer.DefaultInvariant),
            ["SecondaryRxBandwidth"] = new(row => row.SecondaryRxBandwidthSort, Comparer.DefaultInvariant),
            ["LatencySetting"] = new(row => row.LatencySettingSort, Comparer.DefaultInvariant),
            ["PacketErrors"] = new(row => row.PacketErrors, Comparer.DefaultInvariant),
        };

    /// <summary>
    /// Starts as DeviceName ascending, so the first built view is ordered by name.
    /// </summary>
    [ObservableProperty]
    private string? _sortColumn = "DeviceName";

    [ObservableProperty]
    private ListSortDirection _sortDirection = ListSortDirection.Ascending;

    /// <summary>
    /// Stays null until RowsView is first read. Sort and filter changes made before then only
    /// update state, and CreateCollectionView applies them when it builds the view.
    /// </summary>
    private ICollectionView? _rowsView;
    /// <summary>
    /// FilterRow reads these criteria on every refresh. They start as Empty.
    /// </summary>
    private AdvancedFilterCriteria _currentCriteria = AdvancedFilterCriteria.Empty;

    public NetworkStatusViewModel()
    {
        Rows = [];
    }

    /// <summary>Invoked to ask the host to open the device view for the given device.</summary>
    public Action<string>? OpenDeviceViewRequested { get; set; }

    public ObservableCollection<NetworkStatusRowViewModel> Rows { get; }

    /// <summary>
    /// Built once and cached, so later reads return the same view with its filter and sort
    /// attached.
    /// </summary>
    public ICollectionView RowsView => _rowsView ??= CreateCollectionView();

    [RelayCommand]
    private void SortByColumn(string column)
    {
        // An unlisted column is ignored and the current sort state is kept.
        if (!SortDefinitions.ContainsKey(column))
        {
            return;
        }

        // Clicking the current column while it is ascending flips it to descending. Any other
        // click goes ascending. For example, DeviceName ascending, then a click on DeviceName
        // gives descending, and another click gives ascending again.
        var direction = SortColumn == column && SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        // Both properties are set before ApplyCurrentSort runs, because it reads them to build the
        // comparer.
        SortColumn = column;
        SortDirection = direction;

        if (_rowsView is not null)
        {
            ApplyCurrentSort(_rowsView);
        }

        Serilog.Log.Debug(
            "Network status sorted by {SortColumn} in {SortDirection} direction",
            SortColumn,
            SortDirection);
    }

    public void ApplySubscriptionStatuses(IReadOnlyDictionary<string, SubscriptionStatus> byDevice)
    {
        // Lets the view refresh at most once per call, and not at all when no row's status
        // changed.
        var anyChanged = false;

        foreach (var row in Rows)
        {
            // A device that has no entry gets Unknown. Entries for names that have no row are
            // never read.
            var status = byDevice.TryGetValue(row.DeviceName, out var value)
                ? value
                : SubscriptionStatus.Unknown;

            if (row.SubscriptionStatus == status)
            {
                continue;
            }

            row.SubscriptionStatus = status;
            anyChanged = true;
        }

        if (anyChanged)
        {
            _rowsView?.Refresh();
        }
    }

    /// <summary>
    /// Merge link speed data into an existing device row. Returns <c>false</c> if no row exists
    /// for <paramref name="deviceName"/>.
    /// </summary>
    public bool ApplyLinkSpeed(
        string deviceName,
        int numInterfaces,
        string? primaryLinkSpeed,
        uint? primaryLinkSpeedSort,
        string? secondaryLinkSpeed,
        uint? secondaryLinkSpeedSort)
    {
        var row = FindRow(deviceName);
        if (row is null)
        {
            return false;
        }

        row.NumInterfaces = numInterfaces;
        row.PrimaryLinkSpeed = primaryLinkSpeed;
        row.PrimaryLinkSpeedSort = primaryLinkSpeedSort;
        row.SecondaryLinkSpeed = secondaryLinkSpeed;
        row.SecondaryLinkSpeedSort = secondaryLinkSpeedSort;
        // Refreshing re-runs the filter and sort, because the link speed sort values may have
        // changed.
        _rowsView?.Refresh();
        return true;
    }

    /// <summary>
    /// Merge the latency setting into an existing device row. Returns <c>false</c> if no row exists
    /// for <paramref name="deviceName"/>.
    /// </summary>
    public bool ApplyLatencySetting(string deviceName, string display, int? sort)
    {
        var row = FindRow(deviceName);
        if (row is null)
        {
            return false;
        }

        row.LatencySetting = display;
        row.LatencySettingSort = sort;
        _rowsView?.Refresh();
        return true;
    }

    /// <summary>
    /// Unlike the Apply methods, this does not refresh the view. Rows keep their current position
    /// until another method refreshes it.
    /// </summary>
    public bool UpdateLiveCells(NetworkStatusLiveUpdate update)
    {
        var row = FindRow(update.DeviceName);
        if (row is null)
        {
            return false;
        }

        row.PrimaryTxBandwidth = update.PrimaryTxBandwidth;
        row.PrimaryTxBandwidthSort = update.PrimaryTxBandwidthSort;
        row.SecondaryTxBandwidth = update.SecondaryTxBandwidth;
        row.SecondaryTxBandwidthSort = update.SecondaryTxBandwidthSort;
        row.PrimaryRxBandwidth = update.PrimaryRxBandwidth;
        row.PrimaryRxBandwidthSort = update.PrimaryRxBandwidthSort;
        row.SecondaryRxBandwidth = update.SecondaryRxBandwidth;
        row.SecondaryRxBandwidthSort = update.SecondaryRxBandwidthSort;
        row.PacketErrors = update.PacketErrors;
        return true;
    }

    public void SetFilter(AdvancedFilterCriteria criteria)
    {
        _currentCriteria = criteria;
        // The refresh re-runs the filter predicate against the new criteria.
        _rowsView?.Refresh();
    }

    private NetworkStatusRowViewModel? FindRow(string deviceName)
    {
        // Returns the first match. If two rows differ only by case, only the first one is updated.
        return Rows.FirstOrDefault(candidate =>
            string.Equals(candidate.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
    }

    private ICollectionView CreateCollectionView()
    {
        var view = CollectionViewSource.GetDefaultView(Rows);
        // Items that are not rows fail the filter.
        view.Filter = obj => obj is NetworkStatusRowViewModel row && FilterRow(row);
        ApplyCurrentSort(view);
        return view;
    }

    private bool FilterRow(NetworkStatusRowViewModel row) =>
        DeviceFilterEvaluator.Matches(new DeviceFilterTarget(row.DeviceName, row.ChannelNames, row.Capabilities), _currentCriteria);

    private void ApplyCurrentSort(ICollectionView view)
    {
        // A null or unknown column leaves the view's existing sort in place.
        if (SortColumn is null || !SortDefinitions.TryGetValue(SortColumn, out var definition))
        {
            return;
        }

        // Blank (null) metric values always group after populated ones.
        if (view is ListCollectionView listView)
        {
            // A new comparer is built on each call so that it carries the current direction.
            listView.CustomSort = new BlankLastComparer<NetworkStatusRowViewModel>(
                definition.ValueSelector,
                definition.ValueComparer,
                SortDirection);
        }
        else
        {
            // Clearing first leaves a single sort. The column key is used as the property path, so
            // a key such as PrimaryLinkSpeed sorts by the display property, not its *Sort value.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(SortColumn, SortDirection));
        }
    }

    /// <summary>
    /// Pairs a row value selector with the comparer that orders those values.
    /// </summary>
    private sealed record SortDefinition(
        Func<NetworkStatusRowViewModel, object?> ValueSelector,
        IComparer ValueComparer);
}
