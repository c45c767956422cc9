/*
 * Contract for checking preset roles against the available devices before applying; the identity
 * refresh service and the options are optional and default to null.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public interface IDantePresetPreflightService
{
    Task<DantePresetPreflightResult> PreflightAsync(
        IReadOnlyList<PresetDevice> roles,
        IReadOnlyList<NetworkDeviceInfo> availableDevices,
        IPresetDeviceIdentityRefreshService? identityRefreshService = null,
        DantePresetPreflightOptions? options = null,
        CancellationToken cancellationToken = default);
}
