using Dante.Core.Browsing;

namespace Dante.Core.Services;

/// <summary>
/// Renames a Dante device and follows it through discovery and routing to its new name.
/// </summary>
public interface IDanteDeviceRenameService
{
    /// <summary>
    /// Whether the device with this identity, seen under <paramref name="currentName"/>, can be
    /// renamed now.
    /// </summary>
    Task<DeviceRenameCapabilityResult> GetRenameCapabilityAsync(
        DanteDeviceIdentity identity,
        string currentName,
        CancellationToken cancellationToken = default);

    Task<DeviceRenameResult> RenameAsync(DeviceRenameRequest request, CancellationToken cancellationToken = default);
}
