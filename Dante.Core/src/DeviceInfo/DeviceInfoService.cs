using Dante.Core.DeviceInfo.Models;
using Dante.Core.Services;

namespace Dante.Core.DeviceInfo;

/// <summary>
/// What the device-info table shows for a device.
/// </summary>
public interface IDeviceInfoService
{
    /// <summary>
    /// Fields a device does not report stay null, and its lock state Unknown.
    /// </summary>
    Task<DeviceInfoSnapshot> GetSnapshotAsync(string deviceName, CancellationToken cancellationToken = default);
}

/// <summary>
/// Joins the ConMon identity (model, versions) and interface status (addresses, link speeds) of a
/// device with its routing status flags (lock); the routing addresses stand in for the interface
/// addresses when ConMon gives none.
/// </summary>
public sealed class DeviceInfoService : IDeviceInfoService
{
    private readonly IConmonDeviceIdentityService _identities;
    private readonly IConmonInterfaceStatusService _interfaces;
    private readonly IDanteRoutingService _routing;

    public DeviceInfoService(
        IConmonDeviceIdentityService identities,
        IConmonInterfaceStatusService interfaces,
        IDanteRoutingService routing)
    {
        _identities = identities ?? throw new ArgumentNullException(nameof(identities));
        _interfaces = interfaces ?? throw new ArgumentNullException(nameof(interfaces));
        _routing = routing ?? throw new ArgumentNullException(nameof(routing));
    }

    public async Task<DeviceInfoSnapshot> GetSnapshotAsync(string deviceName, CancellationToken cancellationToken = default)
    {
        var identityTask = _identities.GetIdentityAsync(deviceName, cancellationToken);
        var interfacesTask = _interfaces.GetStatusAsync(deviceName, cancellationToken);
        var flags = await _routing.GetDeviceStatusFlagsAsync(deviceName, cancellationToken).ConfigureAwait(false);
        var addresses = await _routing.GetDeviceAddressesAsync(deviceName, cancellationToken).ConfigureAwait(false);
        var identity = await identityTask.ConfigureAwait(false);
        var interfaces = await interfacesTask.ConfigureAwait(false);

        return new DeviceInfoSnapshot
        {
            DeviceName = deviceName,
            ModelName = identity?.ModelName,
            ProductVersion = identity?.ModelVersion,
            DanteVersion = identity?.DanteVersion,
            Lock = flags is not { } reported ? DeviceLockState.Unknown
                : reported.HasFlag(DeviceStatusFlags.Locked) ? DeviceLockState.Locked : DeviceLockState.Unlocked,
            PrimaryAddress = interfaces?.Primary?.IpAddress ?? addresses.ElementAtOrDefault(0)?.Address.ToString(),
            PrimaryLinkSpeed = interfaces?.Primary?.FormatLinkSpeed(),
            SecondaryAddress = interfaces?.Secondary?.IpAddress ?? addresses.ElementAtOrDefault(1)?.Address.ToString(),
            SecondaryLinkSpeed = interfaces?.Secondary?.FormatLinkSpeed(),
            NumInterfaces = interfaces?.NumInterfaces ?? addresses.Count,
        };
    }
}
