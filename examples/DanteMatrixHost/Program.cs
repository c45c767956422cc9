// Usage (Windows): set DANTE_WRAPPER_NETWORK=<network file, e.g. stubs\DanteWrapper\network.txt>, then run DanteMatrixHost.
// The host of the embeddable Dante views: starts Dante.Core, shows the device-info and network-status
// tables fed from its services, opens the device view when a row is double-clicked, and opens the
// save and load preset dialogs; Dante.Core stops when the window closes. The Dante interfaces
// chosen in its dialog are kept in a file, browsed on from the next start, and their links watched.
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CrosspointMatrix.UI.Models;
using Dante.Core;
using Dante.Core.Conmon.Models;
using Dante.Core.DeviceInfo;
using Dante.Core.Services;
using DanteMatrixApp.UI.Embedded.Localization;
using DanteMatrixApp.UI.Embedded.Models;
using DanteMatrixApp.UI.Embedded.Services;
using DanteMatrixApp.UI.Embedded.ViewModels;
using DanteMatrixApp.UI.Embedded.Views;
using DantePreset.Core.Models;
using DantePreset.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

/// <summary>
/// Builds one host holding Dante.Core and every service the embedded views' constructors ask for,
/// then runs a WPF Application on the calling thread. Startup waits for Dante.Core before any
/// window exists, and Dante.Core is stopped only after Run returns.
/// </summary>
internal static class Program
{
    /// <summary>
    /// WPF windows and the file dialog need the entry thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // This same store instance is registered below as INetworkInterfaceSettingsStore, so the
        // interfaces dialog saves into the file that the discovery indexes are read from here.
        var interfaceSettings = new FileNetworkInterfaceSettingsStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DanteMatrixHost", "interfaces.json"));
        // With nothing saved, every comparison inside InterfaceIndices is against null and matches
        // no adapter, so discovery gets an empty index list. A saved primary comes first in the
        // list, ahead of the secondary.
        builder.Services.AddDanteCore(options => options.InterfaceIndices = InterfaceIndices(interfaceSettings.Load()));
        builder.Services.AddSingleton<INetworkInterfaceSettingsStore>(interfaceSettings);
        builder.Services.AddSingleton<INetworkInterfaceProvider, OsNetworkInterfaceProvider>();
        builder.Services.AddSingleton<INetworkLinkStatusService, OsNicLinkStatusService>();
        // What the view models' constructors take besides Dante.Core.
        builder.Services.AddSingleton<ILocalizationService>(LocalizationService.Instance);
        // Registered once as a concrete singleton, so the two interface registrations below
        // resolve to that one dialog service.
        builder.Services.AddSingleton<DialogService>();
        builder.Services.AddSingleton<IDialogService>(sp => sp.GetRequiredService<DialogService>());
        builder.Services.AddSingleton<ITxChannelRenameConfirmation>(sp => sp.GetRequiredService<DialogService>());
        builder.Services.AddSingleton<IPresetXmlSerializer, DantePresetXmlSerializer>();
        builder.Services.AddSingleton<IPresetService, PresetService>();
        builder.Services.AddSingleton<IRoleAssignmentService, RoleAssignmentService>();
        builder.Services.AddSingleton<IPresetLoadGatingService, PresetLoadGatingService>();
        builder.Services.AddSingleton<IPresetDeviceIdentityRefreshService, PresetDeviceIdentityRefreshService>();
        // The load-preset view model is given this factory rather than a pool, and each call
        // builds a fresh pool from the catalog as it stands at that moment.
        builder.Services.AddSingleton<Func<CancellationToken, Task<LoadPresetDevicePool>>>(sp => ct => DevicePoolAsync(sp, ct));
        using var host = builder.Build();

        var app = new Application();
        app.Startup += async (_, _) =>
        {
            // Startup is awaited before the window is built, so the view models never query a
            // Dante.Core that has not been started.
            await host.UseDanteCoreAsync();
            CreateMainWindow(host.Services).Show();
        };
        // Blocks until the application shuts down.
        app.Run();
        // The UI thread's loop has ended, so the shutdown runs off it.
        Task.Run(host.StopDanteCoreAsync).Wait();
    }

    /// <summary>
    /// Wires two table view models to one filter, a toolbar and a tab control, then starts a timer
    /// that keeps both tables filled from the Dante.Core services.
    /// </summary>
    private static Window CreateMainWindow(IServiceProvider services)
    {
        var loc = services.GetRequiredService<ILocalizationService>();
        var deviceInfo = new DeviceInfoViewModel();
        var networkStatus = new NetworkStatusViewModel();
        var filter = new AdvancedFilterViewModel();
        var window = new Window { Title = "Dante Matrix Host", Width = 1200, Height = 600 };
        // Both tables open the device view through the same handler. The window variable is
        // captured before its content exists, which is fine because the handler runs only after
        // the user double-clicks.
        deviceInfo.OpenDeviceViewRequested = networkStatus.OpenDeviceViewRequested = name => OpenDeviceView(services, window, name);
        // The one filter drives both tables, so switching tabs keeps the same criteria.
        filter.CriteriaChanged += (_, criteria) =>
        {
            deviceInfo.SetFilter(criteria);
            networkStatus.SetFilter(criteria);
        };

        var save = new Button { Content = loc["SavePreset_Title"], Margin = new Thickness(4) };
        // ActivatorUtilities fills the constructor from the container. Each click therefore gets a
        // new view model, and the modal dialog blocks the owner until it closes.
        save.Click += (_, _) => new SavePresetWindow(ActivatorUtilities.CreateInstance<SavePresetViewModel>(services), loc) { Owner = window }.ShowDialog();
        var load = new Button { Content = loc["LoadPreset_Title"], Margin = new Thickness(4) };
        load.Click += (_, _) => OpenLoadPreset(services, window, loc);
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(save);
        toolbar.Children.Add(load);
        var interfaces = new Button { Content = loc["NetworkInterfaces_Title"], Margin = new Thickness(4) };
        // The dialog is handed the store registered at startup, so its choice is written where
        // Main reads it.
        interfaces.Click += (_, _) => new ConfigureDanteInterfacesWindow(ActivatorUtilities.CreateInstance<ConfigureDanteInterfacesViewModel>(services),
            services.GetRequiredService<INetworkInterfaceSettingsStore>()) { Owner = window }.ShowDialog();
        toolbar.Children.Add(interfaces);
        var links = services.GetRequiredService<INetworkLinkStatusService>();
        var linkText = new TextBlock { Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
        // The secondary part is added only when a secondary link is configured. Otherwise the text
        // shows the primary status alone.
        void ShowLinks() => linkText.Text =
            $"Primary {links.PrimaryStatus}" + (links.IsSecondaryConfigured ? $", secondary {links.SecondaryStatus}" : string.Empty);
        // BeginInvoke queues the update on the text block's dispatcher, so the event can be raised
        // from any thread.
        links.StatusChanged += (_, _) => linkText.Dispatcher.BeginInvoke(ShowLinks);
        links.Start();
        // The service raises no change when its first check finds the status it starts from.
        ShowLinks();
        toolbar.Children.Add(linkText);
        toolbar.Children.Add(new AdvancedFilterView(filter));
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Device Info", Content = new DeviceInfoView { DataContext = deviceInfo } });
        tabs.Items.Add(new TabItem { Header = "Network Status", Content = new NetworkStatusView { DataContext = networkStatus } });
        var panel = new DockPanel();
        // The DockPanel's last child fills the remaining space, so the toolbar is added first and
        // docked to the top, and the tabs take the rest.
        DockPanel.SetDock(toolbar, Dock.Top);
        panel.Children.Add(toolbar);
        panel.Children.Add(tabs);
        window.Content = panel;

        // The tables are refreshed every few seconds; a refresh still running skips the tick.
        var refreshing = false;
        // DispatcherTimer ticks on the UI thread, so the flag below needs no lock. The first
        // refresh comes one interval, three seconds, after the window is built.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += async (_, _) =>
        {
            // The handler is async, so without this check a slow refresh could overlap the next
            // tick's refresh.
            if (refreshing) return;
            refreshing = true;
            await RefreshTablesAsync(services, deviceInfo, networkStatus);
            refreshing = false;
        };
        timer.Start();
        // Stops the ticks so no refresh runs against a closed window.
        window.Closed += (_, _) => timer.Stop();
        return window;
    }

    private static void OpenDeviceView(IServiceProvider services, Window owner, string deviceName)
    {
        // Each open builds its own view model. Initialize is called before Show so the window
        // first appears with the device already chosen.
        var viewModel = ActivatorUtilities.CreateInstance<DeviceViewModel>(services);
        var window = new DeviceViewWindow { DataContext = viewModel, Owner = owner };
        // The view model holds the transmit-signal gate until it is disposed.
        window.Closed += (_, _) => viewModel.Dispose();
        viewModel.Initialize(deviceName);
        window.Show();
    }

    private static void OpenLoadPreset(IServiceProvider services, Window owner, ILocalizationService loc)
    {
        var dialog = new OpenFileDialog { Title = loc["LoadPreset_Title"], Filter = loc["SavePreset_FileFilter"] };
        // ShowDialog returns false or null when the user cancels, and nothing is loaded then.
        if (dialog.ShowDialog(owner) != true) return;
        var viewModel = ActivatorUtilities.CreateInstance<LoadPresetViewModel>(services);
        // The dialog shows the load's progress; closing it cancels the load.
        _ = viewModel.LoadAsync(dialog.FileName);
        new LoadPresetWindow(viewModel) { Owner = owner }.ShowDialog();
    }

    /// <summary>The OS interface indexes of the chosen adapters, which discovery browses on.</summary>
    private static IReadOnlyList<uint> InterfaceIndices(NetworkInterfaceSettings? settings) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.Id == settings?.PrimaryNicId || nic.Id == settings?.SecondaryNicId)
            .OrderBy(nic => nic.Id == settings?.PrimaryNicId ? 0 : 1)
            .Select(nic => (uint)nic.GetIPProperties().GetIPv4Properties().Index)
            .ToList();

    /// <summary>The catalog's devices with the identity discovery and ConMon report for each.</summary>
    private static async Task<LoadPresetDevicePool> DevicePoolAsync(IServiceProvider services, CancellationToken ct)
    {
        // Refreshes run concurrently for all catalog names. Task.WhenAll keeps catalog order, and
        // a null result falls back to a name-only entry.
        var refresh = services.GetRequiredService<IPresetDeviceIdentityRefreshService>();
        var devices = await Task.WhenAll(services.GetRequiredService<IDeviceCatalog>().DeviceNames.Select(async name =>
            await refresh.RefreshAsync(NetworkDeviceInfo.NameOnly(name), ct) ?? NetworkDeviceInfo.NameOnly(name)));
        // Every online device can be a Tx source and is authoritative for its name.
        return new LoadPresetDevicePool(devices, devices.Select(device => device.Name).ToList(), devices);
    }

    /// <summary>
    /// Syncs the row sets to the catalog first, then fills each device's cells one device at a
    /// time. Subscription statuses are collected and applied in a single call at the end.
    /// </summary>
    private static async Task RefreshTablesAsync(IServiceProvider services, DeviceInfoViewModel deviceInfo, NetworkStatusViewModel networkStatus)
    {
        var names = services.GetRequiredService<IDeviceCatalog>().DeviceNames;
        var routing = services.GetRequiredService<IDanteRoutingService>();
        SyncRows(deviceInfo.Rows, names, row => row.DeviceName, name => new DeviceInfoRowViewModel { DeviceName = name });
        SyncRows(networkStatus.Rows, names, row => row.DeviceName, name => new NetworkStatusRowViewModel { DeviceName = name });
        // Case-insensitive to match the comparison SyncRows uses for row names.
        var statuses = new Dictionary<string, SubscriptionStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            try
            {
                var (rx, tx) = await routing.GetDeviceChannelsAsync(name);
                // Receive channel names come first, followed by transmit names.
                var channelNames = rx.Concat(tx).Select(channel => channel.Name).ToList();
                // Audio and video flags are set from the media types of the device's channels, and
                // the third capability is always false here.
                var capabilities = new DanteMatrixApp.UI.Embedded.Filtering.DeviceMediaCapabilities(
                    rx.Concat(tx).Any(c => c.MediaType == Dante.Core.Routing.MediaType.Audio),
                    rx.Concat(tx).Any(c => c.MediaType == Dante.Core.Routing.MediaType.Video),
                    false);
                foreach (var row in deviceInfo.Rows.Where(row => row.DeviceName == name))
                {
                    (row.ChannelNames, row.Capabilities) = (channelNames, capabilities);
                }

                foreach (var row in networkStatus.Rows.Where(row => row.DeviceName == name))
                {
                    (row.ChannelNames, row.Capabilities) = (channelNames, capabilities);
                }

                deviceInfo.ApplySnapshot(await services.GetRequiredService<IDeviceInfoService>().GetSnapshotAsync(name));
                var status = await services.GetRequiredService<IConmonInterfaceStatusService>().GetStatusAsync(name);
                // A missing status reports zero interfaces, and both links' speed cells are set
                // from null.
                networkStatus.ApplyLinkSpeed(name, status?.NumInterfaces ?? 0,
                    status?.Primary?.FormatLinkSpeed(), status?.Primary?.LinkSpeedMbps,
                    status?.Secondary?.FormatLinkSpeed(), status?.Secondary?.LinkSpeedMbps);
                var latencyUs = await routing.GetRxLatencyUsAsync(name);
                // The latency is in microseconds. For example, 1500 gives "1.5 ms" and 2000 gives
                // "2 ms", with at most three decimals; null gives an empty cell and a null number.
                networkStatus.ApplyLatencySetting(name, latencyUs is null ? string.Empty : $"{latencyUs / 1000.0:0.###} ms", (int?)latencyUs);
                // When the query returns null, every rate cell becomes empty and PacketErrors
                // gives Unknown.
                var stats = await services.GetRequiredService<IConmonIfStatsQueryClient>().QueryAsync(name);
                networkStatus.UpdateLiveCells(new NetworkStatusLiveUpdate(name,
                    Mbps(stats?.Primary?.TxUtil), stats?.Primary?.TxUtil,
                    Mbps(stats?.Secondary?.TxUtil), stats?.Secondary?.TxUtil,
                    Mbps(stats?.Primary?.RxUtil), stats?.Primary?.RxUtil,
                    Mbps(stats?.Secondary?.RxUtil), stats?.Secondary?.RxUtil,
                    PacketErrors(stats)));
                // The worst channel state stands for the device: Unresolved over Ok over None.
                statuses[name] = (SubscriptionStatus)routing.GetDeviceSubscriptions(name)
                    .Select(s => RoutingSubscriptionStateClassifier.Classify(s.StatusText, s.SubscribedDeviceName is not null))
                    .DefaultIfEmpty(RoutingSubscriptionStateKind.None)
                    .Max();
            }
            catch (Exception)
            {
                // A device that left while it was read is dropped from the tables at the next refresh.
            }
        }

        // Devices whose read threw have no entry in this dictionary.
        networkStatus.ApplySubscriptionStatuses(statuses);
    }

    /// <summary>
    /// Removes rows whose name has left the catalog and appends rows for new names, matching
    /// without case. Existing rows and their cell values are kept. For example, rows A and B with
    /// names b and C end as B then C.
    /// </summary>
    private static void SyncRows<T>(ObservableCollection<T> rows, IReadOnlyList<string> names, Func<T, string> nameOf, Func<string, T> create)
    {
        // ToList takes a snapshot first, because removing from the collection while it is being
        // enumerated would throw.
        foreach (var row in rows.Where(row => !names.Contains(nameOf(row), StringComparer.OrdinalIgnoreCase)).ToList())
        {
            rows.Remove(row);
        }

        foreach (var name in names.Where(name => !rows.Any(row => string.Equals(nameOf(row), name, StringComparison.OrdinalIgnoreCase))))
        {
            rows.Add(create(name));
        }
    }

    /// <summary>
    /// Null gives an empty cell. Any other value is printed as-is with the unit, so 250 gives "250
    /// Mbps".
    /// </summary>
    private static string Mbps(uint? value) => value is null ? string.Empty : $"{value} Mbps";

    /// <summary>
    /// Null stats give Unknown. Errors is returned when any present link has a nonzero sum of
    /// transmit and receive errors. Missing links count as clean, so two null links give Ok.
    /// </summary>
    private static NetworkPacketErrorState PacketErrors(ConmonIfStats? stats) =>
        stats is null ? NetworkPacketErrorState.Unknown
        : new[] { stats.Primary, stats.Secondary }.Any(link => link is not null && link.TxErrors + link.RxErrors > 0)
            ? NetworkPacketErrorState.Errors
            : NetworkPacketErrorState.Ok;
}
