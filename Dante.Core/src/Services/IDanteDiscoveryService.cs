using Dante.Core.Browsing;

namespace Dante.Core.Services;

/// <summary>
/// Reconciled view of the devices the browse session reports.
/// </summary>
public interface IDanteDiscoveryService
{
    IObservable<DanteDevice> DeviceDiscovered { get; }
    IObservable<DeviceRenamedEventArgs> DeviceRenamed { get; }
    IObservable<DanteDevice> DeviceRemoved { get; }
    IReadOnlyList<DanteDevice> Devices { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    void Stop();
}
