/*
 * Builds three child view models that share one dispatcher, keeps a dropdown of device names in
 * step with the device catalog, and passes each new selection to all three children. Catalog
 * events are marshalled onto the dispatcher before AvailableDevices is touched. A transmit-signal
 * token is taken in the constructor and released, together with the children and all event
 * subscriptions, in Dispose, which runs its body at most once. The flow information window is
 * created on demand, reused while it is open, and forgotten when it closes.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Dante.Core.Services;
using DanteMatrixApp.UI.Embedded.Localization;
using DanteMatrixApp.UI.Embedded.Services;
using DanteMatrixApp.UI.Embedded.Views;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// Backs the per-device view window: composes the transmit-channel view model,
/// the multicast TX-flows view model and the flow information view model around
/// a device name selected from a dropdown sourced from the shared
/// <see cref="IDeviceCatalog"/>. The transmit-signal gate is held until the
/// view model is disposed.
/// </summary>
public partial class DeviceViewModel : ObservableObject, IDisposable
{
    private readonly IDeviceCatalog _deviceCatalog;
    private readonly ILocalizationService _loc;
    private readonly Dispatcher _dispatcher;
    private readonly IDisposable _signalToken;
    private FlowInformationWindow? _flowInformationWindow;
    private int _disposed;

    public DeviceViewModel(
        IDanteRoutingService routingService,
        ITransmitSignalService signalService,
        IDeviceCatalog deviceCatalog,
        ILocalizationService loc,
        ITxChannelRenameConfirmation renameConfirmation,
        IDialogService dialogService,
        ILogger<DeviceViewModel> logger)
    {
        _deviceCatalog = deviceCatalog;
        _loc = loc;
        // When there is no WPF Application, the dispatcher of the constructing thread is used
        // instead.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        TransmitChannels = new TransmitChannelsViewModel(routingService, signalService, renameConfirmation, loc, logger, _dispatcher);
        MulticastFlows = new MulticastTxFlowsViewModel(routingService, deviceCatalog, dialogService, loc, logger, _dispatcher);
        FlowInformation = new FlowInformationViewModel(routingService, loc, logger, _dispatcher);

        // The token stays held for the view model's whole life and is released last in Dispose.
        _signalToken = signalService.Acquire();
        _deviceCatalog.Changed += OnCatalogChanged;
        _deviceCatalog.DeviceRenamed += OnCatalogDeviceRenamed;
        _loc.PropertyChanged += OnLocalizationChanged;
        // This fills the dropdown from the catalog before any device is selected.
        RefreshAvailableDevices();
    }

    public TransmitChannelsViewModel TransmitChannels { get; }

    public MulticastTxFlowsViewModel MulticastFlows { get; }

    public FlowInformationViewModel FlowInformation { get; }

    /// <summary>
    /// The title is raised again on selection changes and on language changes (see
    /// OnLocalizationChanged).
    /// </summary>
    public string WindowTitle =>
        !string.IsNullOrWhiteSpace(SelectedDevice)
            ? _loc.Format("DeviceView_TitleWithDevice", SelectedDevice)
            : _loc["DeviceView_Title"];

    public ObservableCollection<string> AvailableDevices { get; } = [];

    [ObservableProperty]
    private string? _selectedDevice;

    /// <summary>
    /// The three loads start together and are not awaited. A blank selection only updates the title
    /// and leaves the children's content as it was.
    /// </summary>
    partial void OnSelectedDeviceChanged(string? value)
    {
        OnPropertyChanged(nameof(WindowTitle));
        if (!string.IsNullOrWhiteSpace(value))
        {
            _ = TransmitChannels.LoadAsync(value);
            _ = MulticastFlows.LoadAsync(value);
            _ = FlowInformation.SetDeviceAsync(value);
        }
    }

    /// <summary>Initializes the window content for the given device.</summary>
    public void Initialize(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return;
        }

        // The device is added even if the catalog does not list it yet, and
        // RefreshAvailableDevices keeps the selected name, so the initial device stays in the
        // list.
        if (!AvailableDevices.Contains(deviceName, StringComparer.OrdinalIgnoreCase))
        {
            AvailableDevices.Add(deviceName);
        }

        SelectedDevice = deviceName;
    }

    [RelayCommand]
    private void ViewFlowInformation()
    {
        // Only one flow window exists at a time; a second request brings the open one to the
        // front.
        if (_flowInformationWindow is null)
        {
            _flowInformationWindow = new FlowInformationWindow(FlowInformation)
            {
                Owner = FindOwnerWindow(),
            };
            // Clearing the field when the window closes lets the next command create a fresh
            // window.
            _flowInformationWindow.Closed += (_, _) => _flowInformationWindow = null;
            _flowInformationWindow.Show();
            return;
        }

        _flowInformationWindow.Activate();
    }

    private Window? FindOwnerWindow()
    {
        Application? application = Application.Current;
        if (application is null)
        {
            return null;
        }

        // The owner is the window whose DataContext is this view model; if none is found the flow
        // window is shown without an owner.
        return application.Windows
            .OfType<Window>()
            .FirstOrDefault(w => ReferenceEquals(w.DataContext, this));
    }

    /// <summary>
    /// BeginInvoke only queues the work, so the refresh can run after Dispose; the _disposed check
    /// in RefreshAvailableDevices stops it from doing anything then.
    /// </summary>
    private void OnCatalogChanged(object? sender, EventArgs e) =>
        _dispatcher.BeginInvoke(RefreshAvailableDevices);

    private void OnCatalogDeviceRenamed(object? sender, DeviceRenamedEventArgs e) =>
        _dispatcher.BeginInvoke(() => ApplyDeviceRename(e));

    private void ApplyDeviceRename(DeviceRenamedEventArgs e)
    {
        string previousName = e.PreviousDevice.Name;
        string currentName = e.CurrentDevice.Name;

        // Every entry equal to the old name, ignoring case, is replaced in place and keeps its
        // position in the dropdown.
        for (int index = 0; index < AvailableDevices.Count; index++)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(AvailableDevices[index], previousName))
            {
                AvailableDevices[index] = currentName;
            }
        }

        // Setting the new name raises OnSelectedDeviceChanged, which reloads all three children
        // under that name.
        if (StringComparer.OrdinalIgnoreCase.Equals(SelectedDevice, previousName))
        {
            SelectedDevice = currentName;
        }
    }

    private void RefreshAvailableDevices()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        IReadOnlyList<string> catalogDeviceNames = _deviceCatalog.DeviceNames;
        // The selected name is kept even when it is gone from the catalog, so the dropdown never
        // drops the current selection.
        HashSet<string> wantedNames = new(catalogDeviceNames, StringComparer.OrdinalIgnoreCase);
        string? selectedDevice = SelectedDevice;
        if (!string.IsNullOrWhiteSpace(selectedDevice))
        {
            wantedNames.Add(selectedDevice);
        }

        // Walking backwards means RemoveAt does not shift entries that have not been checked yet.
        for (int index = AvailableDevices.Count - 1; index >= 0; index--)
        {
            if (!wantedNames.Contains(AvailableDevices[index]))
            {
                AvailableDevices.RemoveAt(index);
            }
        }

        // New names are added at the end in catalog order while existing entries keep their
        // places, so the list need not follow catalog order.
        foreach (string deviceName in catalogDeviceNames)
        {
            if (!AvailableDevices.Contains(deviceName, StringComparer.OrdinalIgnoreCase))
            {
                AvailableDevices.Add(deviceName);
            }
        }

        // This covers a selected name that was set without being in the list.
        if (!string.IsNullOrWhiteSpace(selectedDevice) && !AvailableDevices.Contains(selectedDevice, StringComparer.OrdinalIgnoreCase))
        {
            AvailableDevices.Add(selectedDevice);
        }
    }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // "Item[]" is the indexer change notification, raised when localized strings change.
        if (e.PropertyName == "Item[]")
        {
            OnPropertyChanged(nameof(WindowTitle));
        }
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first caller, on any thread, run the cleanup.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unsubscribing first stops new catalog callbacks from queueing work during teardown.
        _deviceCatalog.Changed -= OnCatalogChanged;
        _deviceCatalog.DeviceRenamed -= OnCatalogDeviceRenamed;
        _loc.PropertyChanged -= OnLocalizationChanged;
        TransmitChannels.Dispose();
        MulticastFlows.Dispose();
        FlowInformation.Dispose();
        _signalToken.Dispose();
    }
}
