using Dante.Core.Browsing;

namespace Dante.Core.Services;

/// <summary>
/// Devices as they appear with their channels and subscriptions, and the changes that follow.
/// </summary>
public interface IDanteFacade : IDisposable
{
    event EventHandler<DeviceAppearedEventArgs>? DeviceAppeared;
    event EventHandler<DeviceChannelsChangedEventArgs>? DeviceChannelsChanged;
    event EventHandler<DeviceRenamedEventArgs>? DeviceRenamed;
    event EventHandler<DanteDevice>? DeviceRemoved;
    event EventHandler<DeviceSubscriptionChangedEventArgs>? SubscriptionChanged;
}

/// <summary>
/// Sorted device names that follow renames and removals.
/// </summary>
public interface IDeviceCatalog
{
    IReadOnlyList<string> DeviceNames { get; }
    event EventHandler? Changed;
    event EventHandler<DeviceRenamedEventArgs>? DeviceRenamed;
}

/// <summary>
/// Tx channel signal levels from ConMon telemetry, collected while at least one lease is held.
/// </summary>
public interface ITransmitSignalService
{
    IObservable<TransmitChannelSignal> SignalUpdates { get; }
    IDisposable Acquire();
}
