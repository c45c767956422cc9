/*
 * Shows the multicast Tx flows and flow capacity of the current device and lets the user create
 * and delete them through the routing service. LoadAsync fetches the device's Tx channels, then
 * its flow snapshot, and rebuilds the rows from both. CreateFlowAsync reads the channels and
 * capacity from the last snapshot, so it depends on an earlier load; both commands reload
 * afterwards only if the device is still current. Routing service events for the current device
 * are applied on the UI thread and update the rows, the channel names or both.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dante.Core.Routing;
using Dante.Core.Services;
using DanteMatrixApp.UI.Embedded.Localization;
using DanteMatrixApp.UI.Embedded.Services;
using Microsoft.Extensions.Logging;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// The multicast Tx flows of the device shown in the device view, with the audio and video flow
/// capacity; creates a flow from channels the user picks and deletes the selected flows.
/// </summary>
public sealed partial class MulticastTxFlowsViewModel : DeviceListViewModel
{
    private readonly IDanteRoutingService _routingService;
    private readonly IDialogService _dialogService;
    private readonly ILocalizationService _loc;
    private readonly ILogger _logger;
    /// <summary>
    /// Empty until the first load finishes, so the picker offers no channels before then.
    /// </summary>
    private IReadOnlyList<PeerChannelInfo> _txChannels = [];
    private MulticastTxFlowSnapshot _snapshot = new();

    /// <param name="deviceCatalog">Not read: flows are loaded per device name, which the device view keeps current.</param>
    public MulticastTxFlowsViewModel(
        IDanteRoutingService routingService,
        IDeviceCatalog deviceCatalog,
        IDialogService dialogService,
        ILocalizationService loc,
        ILogger logger,
        Dispatcher dispatcher)
        : base(dispatcher)
    {
        _routingService = routingService;
        _dialogService = dialogService;
        _loc = loc;
        _logger = logger;
        // These handlers stay attached until OnDispose runs, which the base Dispose calls at most
        // once.
        _routingService.DeviceTxFlowsChanged += OnDeviceTxFlowsChanged;
        _routingService.DeviceChannelsChanged += OnDeviceChannelsChanged;
    }

    public ObservableCollection<MulticastTxFlowRowViewModel> Flows { get; } = [];

    [ObservableProperty]
    private string _capacityText = string.Empty;

    public async Task LoadAsync(string deviceName)
    {
        if (IsDisposed)
        {
            return;
        }

        CancellationToken cancellationToken = StartLoad(deviceName);
        try
        {
            // Channels are fetched before the snapshot because ApplySnapshot names each row's
            // channels from _txChannels.
            var (_, txChannels) = await _routingService.GetDeviceChannelsAsync(deviceName, cancellationToken).ConfigureAwait(true);
            MulticastTxFlowSnapshot snapshot = await _routingService.GetDeviceTxFlowsAsync(deviceName, cancellationToken).ConfigureAwait(true);
            // A newer selection cancels this token, so results that arrive after the switch are
            // dropped rather than shown for the wrong device.
            if (!cancellationToken.IsCancellationRequested)
            {
                _txChannels = txChannels;
                ApplySnapshot(snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load multicast Tx flows for {DeviceName}.", deviceName);
        }
    }

    /// <summary>
    /// Picks channels, warns about receivers whose unicast flows carry them, and creates one flow per
    /// media type, split into flows of at most the device's slots per flow.
    /// </summary>
    [RelayCommand]
    private async Task CreateFlowAsync()
    {
        string? deviceName = DeviceName;
        if (deviceName is null)
        {
            return;
        }

        // The picker lists the channels from the last load or channels change event.
        IReadOnlyList<PeerChannelInfo>? picked = _dialogService.PickChannels(_loc["DeviceView_CreateFlow"], _txChannels);
        if (picked is null || picked.Count == 0)
        {
            return;
        }

        try
        {
            var requests = new List<MulticastFlowRequest>();
            // Each media type is handled separately: picking three audio and two video channels
            // gives two groups, each with its own conflict check and capacity.
            foreach (IGrouping<MediaType, PeerChannelInfo> group in picked.GroupBy(channel => channel.MediaType))
            {
                ConflictingUnicastFlowsResult conflicts = await _routingService
                    .GetConflictingUnicastFlowsAsync(deviceName, group.Key, group.Select(channel => channel.Id).ToList()).ConfigureAwait(true);
                // Declining returns before any flow is created, because requests are only sent
                // after the loop; the reload at the end is skipped too.
                if (conflicts.RequiresCleanUp &&
                    !_dialogService.Confirm(_loc.Format("DeviceView_FlowConflict", string.Join(", ", conflicts.AffectedReceivers))))
                {
                    return;
                }

                // Example: 10 audio channels with 8 slots per flow give requests of 8 and 2
                // channels. A limit of 0 sends the whole group as one request.
                ushort maxSlots = Capacity(group.Key).MaxSlotsPerFlow;
                requests.AddRange(group.Chunk(maxSlots > 0 ? maxSlots : group.Count()).Select(channels =>
                    new MulticastFlowRequest(group.Key, channels[0].Name, channels.Select(channel => channel.Id).ToList())));
            }

            IReadOnlyList<MulticastFlowCreationOutcome> outcomes = await _routingService
                .CreateMulticastTxFlowsAsync(deviceName, requests).ConfigureAwait(true);
            // ShowFailures skips results that are still converging.
            ShowFailures(outcomes.Select(outcome => outcome.Result));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create a multicast Tx flow on {DeviceName}.", deviceName);
            _dialogService.ShowError(ex.Message);
        }

        // Runs after success and after a caught failure, so the list reflects what the device
        // actually holds.
        await ReloadAsync(deviceName);
    }

    [RelayCommand]
    private async Task DeleteSelectedFlowsAsync()
    {
        string? deviceName = DeviceName;
        List<MulticastTxFlowRowViewModel> selected = Flows.Where(flow => flow.IsSelected).ToList();
        // The confirmation shows the number of selected rows before anything is deleted.
        if (deviceName is null || selected.Count == 0 ||
            !_dialogService.Confirm(_loc.Format("DeviceView_DeleteFlowsConfirm", selected.Count)))
        {
            return;
        }

        try
        {
            var results = new List<RoutingOperationResult>();
            // One delete call per media type, each with the ids of that type's selected flows.
            foreach (IGrouping<MediaType, MulticastTxFlowRowViewModel> group in selected.GroupBy(flow => flow.MediaType))
            {
                results.Add(await _routingService
                    .DeleteMulticastTxFlowsAsync(deviceName, group.Key, group.Select(flow => flow.Id).ToList()).ConfigureAwait(true));
            }

            ShowFailures(results);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete multicast Tx flows on {DeviceName}.", deviceName);
            _dialogService.ShowError(ex.Message);
        }

        await ReloadAsync(deviceName);
    }

    /// <summary>Converging results are not failures: the device confirms them through the flow events.</summary>
    private void ShowFailures(IEnumerable<RoutingOperationResult> results)
    {
        // Errors without a message still count, as empty lines, so a failure is never hidden.
        string[] errors = results
            .Where(result => !result.Success && !result.IsConverging)
            .Select(result => result.ErrorMessage ?? string.Empty)
            .ToArray();
        if (errors.Length > 0)
        {
            _dialogService.ShowError(string.Join(Environment.NewLine, errors));
        }
    }

    /// <summary>Reloads the list unless another device was selected meanwhile.</summary>
    private async Task ReloadAsync(string deviceName)
    {
        // Also false once disposed, so no load starts after disposal.
        if (IsCurrentDevice(deviceName))
        {
            await LoadAsync(deviceName);
        }
    }

    /// <summary>
    /// Any media type other than video uses the audio capacity.
    /// </summary>
    private MulticastTxFlowCapacity Capacity(MediaType mediaType) =>
        mediaType == MediaType.Video ? _snapshot.VideoCapacity : _snapshot.AudioCapacity;

    private void ApplySnapshot(MulticastTxFlowSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Rows are rebuilt, not merged, so row selection is lost on each snapshot.
        Flows.Clear();
        foreach (MulticastTxFlowInfo flow in snapshot.Flows)
        {
            var row = new MulticastTxFlowRowViewModel(flow);
            row.ApplyChannelNames(_txChannels);
            Flows.Add(row);
        }

        // The capacity text takes the audio current and maximum counts first, then the video
        // counts.
        CapacityText = _loc.Format(
            "DeviceView_FlowCapacity",
            snapshot.AudioCapacity.CurrentCount, snapshot.AudioCapacity.MaxFlows,
            snapshot.VideoCapacity.CurrentCount, snapshot.VideoCapacity.MaxFlows);
    }

    private void OnDeviceTxFlowsChanged(object? sender, DeviceTxFlowsChangedEventArgs e) =>
        ApplyForDevice(e.DeviceName, () => ApplySnapshot(e.Snapshot));

    /// <summary>Renamed Tx channels show their new names in the flows' channel lists.</summary>
    private void OnDeviceChannelsChanged(object? sender, DeviceChannelsChangedEventArgs e) => ApplyForDevice(e.DeviceName, () =>
    {
        // Replacing the channel list here also changes what the next CreateFlowAsync offers in the
        // picker.
        _txChannels = e.TxChannels;
        foreach (MulticastTxFlowRowViewModel row in Flows)
        {
            row.ApplyChannelNames(_txChannels);
        }
    });

    protected override void OnDispose()
    {
        // Detaching stops events reaching this disposed list and lets the routing service drop its
        // reference to it.
        _routingService.DeviceTxFlowsChanged -= OnDeviceTxFlowsChanged;
        _routingService.DeviceChannelsChanged -= OnDeviceChannelsChanged;
    }
}
