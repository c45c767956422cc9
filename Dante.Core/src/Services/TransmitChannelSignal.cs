/*
 * Positional record with value equality, grouping a device name, channel ID and signal level.
 */
namespace Dante.Core.Services;

public sealed record TransmitChannelSignal(
    string DeviceName,
    ushort ChannelId,
    AudioSignalLevel Level
);
