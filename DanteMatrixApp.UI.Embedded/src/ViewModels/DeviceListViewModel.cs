using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// What the device view's Tx channel and multicast flow lists share: the device they show, a load
/// that a newer selection cancels, and routing events applied on the UI thread only while they
/// concern that device.
/// </summary>
public abstract class DeviceListViewModel : ObservableObject, IDisposable
{
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _loadCts;
    private int _disposed;

    protected DeviceListViewModel(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    protected string? DeviceName { get; private set; }

    protected bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>Makes the device current and cancels the load of the previous one.</summary>
    protected CancellationToken StartLoad(string deviceName)
    {
        DeviceName = deviceName;
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        return _loadCts.Token;
    }

    protected bool IsCurrentDevice(string deviceName) =>
        !IsDisposed && string.Equals(deviceName, DeviceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Events arrive on any thread; the device is checked again on the UI thread, since it may have
    /// changed while the call was queued.
    /// </summary>
    protected void ApplyForDevice(string deviceName, Action apply)
    {
        if (IsCurrentDevice(deviceName))
        {
            _dispatcher.BeginInvoke(() =>
            {
                if (IsCurrentDevice(deviceName))
                {
                    apply();
                }
            });
        }
    }

    /// <summary>Unsubscribes the derived list's events; runs once.</summary>
    protected abstract void OnDispose();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        OnDispose();
        _loadCts?.Cancel();
        _loadCts?.Dispose();
    }
}
