using System.Collections.ObjectModel;
using System.Windows.Threading;
using Dante.Core.Routing;
using Dante.Core.Services;
using DanteMatrixApp.UI.Embedded.Localization;
using DanteMatrixApp.UI.Embedded.Services;
using Microsoft.Extensions.Logging;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// The Tx channels of the device shown in the device view, with their signal levels and inline
/// rename. A rename that conflicts or fails keeps its row in edit mode with the reason in
/// <see cref="TransmitChannelRowViewModel.ValidationError"/>.
/// </summary>
public sealed class TransmitChannelsViewModel : DeviceListViewModel
{
    private readonly IDanteRoutingService _routingService;
    private readonly ITxChannelRenameConfirmation _renameConfirmation;
    private readonly ILocalizationService _loc;
    private readonly ILogger _logger;
    private readonly IDisposable _signalSubscription;

    public TransmitChannelsViewModel(
        IDanteRoutingService routingService,
        ITransmitSignalService signalService,
        ITxChannelRenameConfirmation renameConfirmation,
        ILocalizationService loc,
        ILogger logger,
        Dispatcher dispatcher)
        : base(dispatcher)
    {
        _routingService = routingService;
        _renameConfirmation = renameConfirmation;
        _loc = loc;
        _logger = logger;
        _routingService.DeviceChannelsChanged += OnDeviceChannelsChanged;
        _signalSubscription = signalService.SignalUpdates.Subscribe(OnSignal);
    }

    public ObservableCollection<TransmitChannelRowViewModel> Rows { get; } = [];

    public async Task LoadAsync(string deviceName)
    {
        if (IsDisposed)
        {
            return;
        }

        // A newer selection cancels this load, so its channels cannot overwrite the new list.
        CancellationToken cancellationToken = StartLoad(deviceName);
        Rows.Clear();
        try
        {
            var (_, txChannels) = await _routingService.GetDeviceChannelsAsync(deviceName, cancellationToken).ConfigureAwait(true);
            if (!cancellationToken.IsCancellationRequested)
            {
                ApplyChannels(txChannels);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The task is not awaited by the caller; the list stays empty.
            _logger.LogWarning(ex, "Failed to load Tx channels for {DeviceName}.", deviceName);
        }
    }

    /// <summary>Starts editing the row; any other row in edit mode is cancelled.</summary>
    public void BeginEdit(TransmitChannelRowViewModel row)
    {
        foreach (TransmitChannelRowViewModel other in Rows.Where(r => r.IsEditing && r != row))
        {
            CancelEdit(other);
        }

        row.EditName = row.Name;
        row.ValidationError = null;
        row.IsEditing = true;
    }

    public void CancelEdit(TransmitChannelRowViewModel row)
    {
        row.IsEditing = false;
        row.ValidationError = null;
        row.EditName = row.Name;
    }

    /// <summary>
    /// Sends the edited name to the device. Success or an unchanged name ends editing; an empty name,
    /// a name another channel of the same media type already has, or a failed rename keeps the row
    /// in edit mode with its error. A rename the user declines is cancelled.
    /// </summary>
    public async Task CommitRenameAsync(TransmitChannelRowViewModel row)
    {
        string? deviceName = DeviceName;
        if (!row.IsEditing || row.IsCommitting || deviceName is null)
        {
            return;
        }

        string newName = row.EditName.Trim();
        if (newName == row.Name)
        {
            CancelEdit(row);
            return;
        }

        if (newName.Length == 0)
        {
            row.ValidationError = _loc["DeviceView_NameEmpty"];
            return;
        }

        if (Rows.Any(other => other != row && other.MediaType == row.MediaType &&
                              string.Equals(other.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            row.ValidationError = _loc.Format("DeviceView_NameConflict", newName);
            return;
        }

        row.IsCommitting = true;
        try
        {
            // The confirmation dialog takes the focus; IsCommitting keeps that focus loss from
            // committing again.
            if (!_renameConfirmation.ConfirmRename(deviceName, row.Name, newName))
            {
                CancelEdit(row);
                return;
            }

            TxChannelRenameResult result = await _routingService
                .RenameTxChannelAsync(deviceName, row.MediaType, row.ChannelId, newName).ConfigureAwait(true);
            // A converging rename is accepted: the device confirms it later through the channel events.
            if (!result.Success && !result.OperationResult.IsConverging)
            {
                row.ValidationError = result.ErrorMessage ?? _loc["DeviceView_RenameFailed"];
                return;
            }

            row.Name = newName;
            CancelEdit(row);
            if (result.TxChannels.Count > 0)
            {
                ApplyChannels(result.TxChannels);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rename Tx channel {ChannelId} on {DeviceName}.", row.ChannelId, deviceName);
            row.ValidationError = ex.Message;
        }
        finally
        {
            row.IsCommitting = false;
        }
    }

    public TransmitChannelRowViewModel? GetNextRow(TransmitChannelRowViewModel row)
    {
        int index = Rows.IndexOf(row);
        return index >= 0 && index + 1 < Rows.Count ? Rows[index + 1] : null;
    }

    public TransmitChannelRowViewModel? GetPreviousRow(TransmitChannelRowViewModel row)
    {
        int index = Rows.IndexOf(row);
        return index > 0 ? Rows[index - 1] : null;
    }

    /// <summary>
    /// The same channels keep their rows (and any edit in progress) and only take the new names;
    /// a different channel set rebuilds the list.
    /// </summary>
    private void ApplyChannels(IReadOnlyList<PeerChannelInfo> txChannels)
    {
        bool sameChannels = txChannels.Count == Rows.Count &&
                            txChannels.Zip(Rows).All(pair => pair.First.Id == pair.Second.ChannelId && pair.First.MediaType == pair.Second.MediaType);
        if (!sameChannels)
        {
            Rows.Clear();
            foreach (PeerChannelInfo channel in txChannels)
            {
                Rows.Add(new TransmitChannelRowViewModel(channel));
            }

            return;
        }

        foreach (var (channel, row) in txChannels.Zip(Rows))
        {
            row.Name = channel.Name;
        }
    }

    private void OnDeviceChannelsChanged(object? sender, DeviceChannelsChangedEventArgs e) =>
        ApplyForDevice(e.DeviceName, () => ApplyChannels(e.TxChannels));

    /// <summary>Telemetry numbers the audio Tx channels; other devices' signals are skipped.</summary>
    private void OnSignal(TransmitChannelSignal signal) => ApplyForDevice(signal.DeviceName, () =>
    {
        TransmitChannelRowViewModel? row = Rows.FirstOrDefault(r => r.MediaType == MediaType.Audio && r.ChannelId == signal.ChannelId);
        if (row is not null)
        {
            row.SignalLevel = signal.Level;
        }
    });

    protected override void OnDispose()
    {
        _routingService.DeviceChannelsChanged -= OnDeviceChannelsChanged;
        _signalSubscription.Dispose();
    }
}
