/*
 * Contract for refreshing one device's identity; the result is nullable, so callers must handle
 * null.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public interface IPresetDeviceIdentityRefreshService
{
    Task<NetworkDeviceInfo?> RefreshAsync(
        NetworkDeviceInfo device,
        CancellationToken cancellationToken = default);
}
