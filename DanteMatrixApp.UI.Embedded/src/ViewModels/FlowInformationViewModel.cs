/*
 * Loads flow summaries for one device at a time from the routing service and also applies pushed
 * updates for that device, splitting each snapshot into video and audio summaries. Each
 * SetDeviceAsync cancels the previous query, so only the latest device's result is applied. Push
 * events are checked once on arrival and again on the dispatcher, because the device or the
 * disposal state can change before the queued work runs. Dispose unsubscribes and cancels any
 * query in flight.
 */
using System.Windows.Threading;
using Dante.Core.Services;
using Microsoft.Extensions.Logging;
using DanteMatrixApp.UI.Embedded.Localization;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// Backs the read-only flow information window: video and audio flow summaries of the selected device.
/// </summary>
public sealed class FlowInformationViewModel : IDisposable
{
    private readonly IDanteRoutingService _routingService;
    private readonly ILogger _logger;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _loadCts;
    private string? _deviceName;
    private int _disposed;

    public FlowInformationViewModel(
        IDanteRoutingService routingService,
        ILocalizationService loc,
        ILogger logger,
        Dispatcher dispatcher)
    {
        _routingService = routingService;
        _logger = logger;
        _dispatcher = dispatcher;

        Video = new FlowMediaSummaryViewModel(loc);
        Audio = new FlowMediaSummaryViewModel(loc);
        _routingService.DeviceFlowInfoChanged += OnDeviceFlowInfoChanged;
    }

    public FlowMediaSummaryViewModel Video { get; }

    public FlowMediaSummaryViewModel Audio { get; }

    public async Task SetDeviceAsync(string deviceName)
    {
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(deviceName))
        {
            return;
        }

        // The name is stored before the query, so pushed updates for the new device are accepted
        // while the load is still pending.
        _deviceName = deviceName;
        // Cancelling the old source makes an earlier, still-running call return without applying
        // its stale result.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        CancellationToken cancellationToken = _loadCts.Token;
        try
        {
            // ConfigureAwait(true) resumes on the caller's captured context, so ApplySnapshot runs
            // there.
            DeviceFlowInfoSnapshot snapshot = await _routingService.GetDeviceFlowInfoAsync(deviceName, cancellationToken).ConfigureAwait(true);
            // The result can arrive after cancellation was requested, so the token is checked
            // again here.
            if (cancellationToken.IsCancellationRequested)
            {
                return; // the selected device changed, or the window was closed, while the query was in flight
            }

            ApplySnapshot(snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // On failure the summaries keep whatever they showed before.
            _logger.LogWarning(ex, "Failed to load flow information for {DeviceName}.", deviceName);
        }
    }

    private void ApplySnapshot(DeviceFlowInfoSnapshot snapshot)
    {
        Video.ApplySummary(snapshot.Video);
        Audio.ApplySummary(snapshot.Audio);
    }

    private void OnDeviceFlowInfoChanged(object? sender, DeviceFlowInfoChangedEventArgs e)
    {
        // Filtering here avoids queueing dispatcher work for other devices.
        if (Volatile.Read(ref _disposed) != 0 ||
            !string.Equals(e.DeviceName, _deviceName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            // The device may have changed, or Dispose may have run, between queueing and running.
            if (Volatile.Read(ref _disposed) != 0 ||
                !string.Equals(e.DeviceName, _deviceName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplySnapshot(e.Snapshot);
        });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _routingService.DeviceFlowInfoChanged -= OnDeviceFlowInfoChanged;
        // Cancelling here makes a pending SetDeviceAsync return without applying its result.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
    }
}
