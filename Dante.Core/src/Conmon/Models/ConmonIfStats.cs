using Dante.Core.Interop;

namespace Dante.Core.Conmon.Models;

/// <summary>
/// Full device interface-stats snapshot, marshalled from a
/// <c>DanteWrapperConmonIfStatsNative</c> payload.
/// </summary>
public sealed record ConmonIfStats(
    string DeviceName,
    int NumInterfaces,
    ConmonIfStatsCapability Capabilities,
    ConmonIfStatsLink? Primary,
    ConmonIfStatsLink? Secondary)
{
    /// <summary>True when the device reported at least two interface links.</summary>
    public bool HasSecondary => NumInterfaces >= 2 && Secondary is not null;

    /// <summary>
    /// Marshals a raw <c>DanteWrapperConmonIfStatsNative</c> payload into
    /// a managed <see cref="ConmonIfStats"/> record.
    /// </summary>
    internal static ConmonIfStats FromNative(
        in NativeDanteApi.DanteWrapperConmonIfStatsNative native)
    {
        string name;

        unsafe
        {
            // DeviceName is an inline fixed buffer. The pointer is valid only inside this block,
            // so decoding must finish here, reading at most 256 bytes.
            fixed (byte* namePtr = native.DeviceName)
            {
                name = NativeStringDecoder.DecodeAnsi(namePtr, NativeDanteApi.DanteWrapperConmonDeviceNameLength);
            }
        }

        ushort count = native.NumInterfaces;
        // Only slots below the reported count are read. A count of 0 leaves both links null, and a
        // count above 2 is kept as-is with only two links.
        var primary = count >= 1 ? MarshalLink(native.Interface0) : null;
        var secondary = count >= 2 ? MarshalLink(native.Interface1) : null;

        // The capability bits are cast unchecked, so unknown bits pass through.
        return new ConmonIfStats(
            name,
            count,
            (ConmonIfStatsCapability)native.Capabilities,
            primary,
            secondary);
    }

    /// <summary>Converts a raw interface-link entry into a managed <see cref="ConmonIfStatsLink"/>.</summary>
    internal static ConmonIfStatsLink MarshalLink(
        NativeDanteApi.DanteWrapperConmonIfStatsLinkNative raw) =>
        new ConmonIfStatsLink(
            raw.LinkSpeed,
            raw.TxUtil,
            raw.RxUtil,
            raw.TxErrors,
            raw.RxErrors,
            raw.Flags);
}
