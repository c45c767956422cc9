namespace Dante.Core.Services;

/// <summary>
/// The stages of a device rename, in order. A result's stage is the one it stopped at, or
/// Completed when every stage passed.
/// </summary>
public enum DeviceRenameStage
{
    /// <summary>Discovery shows the device's identity under its current name.</summary>
    IdentityConfirmation,

    /// <summary>The routing device under the current name is active and may be renamed.</summary>
    RoutingDeviceActivation,

    /// <summary>The device answers the rename request.</summary>
    Callback,

    /// <summary>Discovery shows the same identity under the new name and no longer the old name.</summary>
    Rediscovery,

    /// <summary>The routing device reopened under the new name is active.</summary>
    Reopen,

    Completed
}
