using System.Net;

namespace Dante.Core.Services;

/// <summary>
/// One address a device reports for Dante control: host and port.
/// </summary>
public sealed record DanteDeviceAddress(IPAddress Address, ushort Port);

/// <summary>
/// Device status flags as the native device reports them.
/// </summary>
[Flags]
public enum DeviceStatusFlags : uint
{
    None = 0,

    /// <summary>The device is locked: it refuses configuration changes such as a rename.</summary>
    Locked = 0x1
}

/// <summary>
/// Video signal state of a channel, from its extended status.
/// </summary>
public enum VideoSignalState
{
    None,
    Ok,
    Unknown,
    Problem
}
