using Dante.Core.Browsing;
using Dante.Core.Services;
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

/// <summary>
/// Completes a device's identity from discovery (instance id, default name) and from the identity
/// the device reports over ConMon (manufacturer, model, type). What neither source knows keeps the
/// value the device came with, so the result is never null.
/// </summary>
public sealed class PresetDeviceIdentityRefreshService : IPresetDeviceIdentityRefreshService
{
    private readonly IDanteDiscoveryService _discoveryService;
    private readonly IConmonDeviceIdentityService _identityService;

    public PresetDeviceIdentityRefreshService(
        IDanteDiscoveryService discoveryService,
        IConmonDeviceIdentityService identityService)
    {
        _discoveryService = discoveryService;
        _identityService = identityService;
    }

    public async Task<NetworkDeviceInfo?> RefreshAsync(
        NetworkDeviceInfo device,
        CancellationToken cancellationToken = default)
    {
        var discovered = _discoveryService.Devices.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, device.Name, StringComparison.OrdinalIgnoreCase));
        if (discovered is not null && DanteDeviceIdentity.TryCreate(discovered, out var instance))
        {
            device = device with
            {
                InstanceId = PresetInstanceId.Create(instance.InstanceDeviceId, instance.InstanceProcessId),
                DefaultName = discovered.DefaultName
            };
        }

        var identity = await _identityService.GetIdentityAsync(device.Name, cancellationToken).ConfigureAwait(false);
        return identity is null
            ? device
            : device with
            {
                ManufacturerId = identity.ManufacturerId,
                ManufacturerName = identity.ManufacturerName,
                ModelId = identity.ModelId,
                ModelName = identity.ModelName,
                ModelVersion = identity.ModelVersion,
                DeviceType = identity.DeviceType,
                DeviceTypeString = identity.DeviceTypeString
            };
    }
}
