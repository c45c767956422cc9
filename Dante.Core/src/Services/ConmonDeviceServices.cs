using System.Collections.Concurrent;
using System.Reactive.Linq;
using Dante.Core.Conmon;
using Dante.Core.Conmon.Models;

namespace Dante.Core.Services;

/// <summary>
/// The identity each device reports over ConMon.
/// </summary>
public interface IConmonDeviceIdentityService
{
    /// <summary>Returns null when the device is unknown or does not answer.</summary>
    Task<ConmonDeviceIdentity?> GetIdentityAsync(string deviceName, CancellationToken cancellationToken = default);
}

/// <summary>
/// The interface status (addresses, link speeds) each device reports over ConMon.
/// </summary>
public interface IConmonInterfaceStatusService
{
    /// <summary>Returns null when the device is unknown or does not answer.</summary>
    Task<ConmonInterfaceStatus?> GetStatusAsync(string deviceName, CancellationToken cancellationToken = default);
}

public sealed class ConmonDeviceIdentityService : IConmonDeviceIdentityService
{
    private readonly ConmonDeviceCache<ConmonDeviceIdentity> _identities;
    private readonly IConmonIdentityQueryClient _client;

    public ConmonDeviceIdentityService(ConmonListenerSession session, IDanteDiscoveryService discovery, IConmonIdentityQueryClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _identities = new ConmonDeviceCache<ConmonDeviceIdentity>(session.DeviceIdentityReceived, identity => identity.DeviceName, discovery);
    }

    public Task<ConmonDeviceIdentity?> GetIdentityAsync(string deviceName, CancellationToken cancellationToken = default) =>
        _identities.GetAsync(deviceName, _client.QueryAsync, cancellationToken);
}

public sealed class ConmonInterfaceStatusService : IConmonInterfaceStatusService
{
    private readonly ConmonDeviceCache<ConmonInterfaceStatus> _statuses;
    private readonly IConmonInterfaceQueryClient _client;

    public ConmonInterfaceStatusService(ConmonListenerSession session, IDanteDiscoveryService discovery, IConmonInterfaceQueryClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _statuses = new ConmonDeviceCache<ConmonInterfaceStatus>(session.InterfaceStatuses, status => status.DeviceName, discovery);
    }

    public Task<ConmonInterfaceStatus?> GetStatusAsync(string deviceName, CancellationToken cancellationToken = default) =>
        _statuses.GetAsync(deviceName, _client.QueryAsync, cancellationToken);
}

/// <summary>
/// The latest value each device reported, from every answer or change the session publishes; a
/// device is asked only while none is known, and forgotten when discovery reports it gone or
/// renamed, so a device that comes back under the name is asked again.
/// </summary>
internal sealed class ConmonDeviceCache<T> where T : class
{
    private readonly ConcurrentDictionary<string, T> _values = new(StringComparer.OrdinalIgnoreCase);

    public ConmonDeviceCache(IObservable<T> reports, Func<T, string> deviceNameOf, IDanteDiscoveryService discovery)
    {
        reports.Subscribe(value => _values[deviceNameOf(value)] = value);
        discovery.DeviceRemoved.Select(device => device.Name)
            .Merge(discovery.DeviceRenamed.Select(renamed => renamed.PreviousDevice.Name))
            .Subscribe(name => _values.TryRemove(name, out _));
    }

    public async Task<T?> GetAsync(string deviceName, Func<string, CancellationToken, Task<T?>> query, CancellationToken cancellationToken)
    {
        if (_values.TryGetValue(deviceName.Trim(), out var known))
        {
            return known;
        }

        var value = await query(deviceName, cancellationToken).ConfigureAwait(false);
        if (value is not null)
        {
            _values[deviceName.Trim()] = value;
        }

        return value;
    }
}
