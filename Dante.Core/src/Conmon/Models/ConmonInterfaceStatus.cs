using System.Net;
using Dante.Core.Interop;

namespace Dante.Core.Conmon.Models;

/// <summary>
/// Single interface entry inside a <c>DanteWrapperConmonInterfaceStatusNative</c> payload:
/// IP address, link speed (Mbps) and flags.
/// </summary>
public sealed record ConmonInterfaceInfo(
    string IpAddress,
    uint   LinkSpeedMbps,
    uint   Flags)
{
    /// <summary>True when the link-up flag bit is set.</summary>
    public bool IsUp => (Flags & 1u) != 0;

    /// <summary>Human-readable rendering of link speed (e.g. "1Gbps", "100Mbps", "N/A").</summary>
    public string FormatLinkSpeed() => LinkSpeedMbps switch
    {
        0     => "N/A",
        1000u => "1Gbps",
        100u  => "100Mbps",
        10u   => "10Mbps",
        _     => $"{LinkSpeedMbps}Mbps",
    };
}

/// <summary>
/// High-level interface status marshalled from a
/// <c>DanteWrapperConmonInterfaceStatusNative</c> payload.
/// </summary>
public sealed record ConmonInterfaceStatus(
    string              DeviceName,
    int                  NumInterfaces,
    ConmonInterfaceInfo? Primary,
    ConmonInterfaceInfo? Secondary)
{
    /// <summary>True when the device reported at least two interface entries.</summary>
    public bool HasSecondary => NumInterfaces >= 2 && Secondary is not null;

    /// <summary>Marshals a raw native payload into the managed record.</summary>
    internal static ConmonInterfaceStatus FromNative(
        in NativeDanteApi.DanteWrapperConmonInterfaceStatusNative native)
    {
        string name;

        unsafe
        {
            // The buffer stays pinned only while DecodeAnsi reads it, up to 256 bytes.
            fixed (byte* namePtr = native.DeviceName)
            {
                name = NativeStringDecoder.DecodeAnsi(namePtr, NativeDanteApi.DanteWrapperConmonDeviceNameLength);
            }
        }

        ushort count = native.NumInterfaces;
        var primary   = count >= 1 ? MarshalInfo(native.Interface0) : null;
        var secondary = count >= 2 ? MarshalInfo(native.Interface1) : null;

        // NumInterfaces keeps the raw count even when it exceeds two.
        return new ConmonInterfaceStatus(
            name,
            count,
            primary,
            secondary);
    }

    /// <summary>Converts a raw interface entry; a zero address becomes an empty string.</summary>
    internal static ConmonInterfaceInfo MarshalInfo(
        NativeDanteApi.DanteWrapperConmonInterfaceInfoNative raw) =>
        new ConmonInterfaceInfo(
            raw.IpAddress == 0u ? string.Empty : new IPAddress(raw.IpAddress).ToString(),
            raw.LinkSpeed,
            raw.Flags);
}
