namespace Dante.Core.DeviceInfo.Models;

/// <summary>
/// What the device-info table shows for one device.
/// </summary>
public sealed record DeviceInfoSnapshot
{
    public required string DeviceName { get; init; }
    public string? ModelName { get; init; }
    public string? ProductVersion { get; init; }
    public string? DanteVersion { get; init; }
    public DeviceLockState Lock { get; init; }
    public string? PrimaryAddress { get; init; }
    public string? PrimaryLinkSpeed { get; init; }
    public string? SecondaryAddress { get; init; }
    public string? SecondaryLinkSpeed { get; init; }
    public int NumInterfaces { get; init; }
}

/// <summary>
/// Lock state of a device; Unknown until the device reports it.
/// </summary>
public enum DeviceLockState
{
    Unknown,
    Unlocked,
    Locked
}
