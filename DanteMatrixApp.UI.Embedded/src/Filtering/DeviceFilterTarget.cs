using System.Collections.Generic;

namespace DanteMatrixApp.UI.Embedded.Filtering;

/// <summary>
/// Represents the minimal shape required to evaluate advanced filters against a discovered device.
/// </summary>
/// <param name="DeviceName">Device name exposed to users.</param>
/// <param name="ChannelNames">Collection of logical channel names.</param>
/// <param name="Capabilities">Media-type flags associated with the device.</param>
public sealed record DeviceFilterTarget(
    string DeviceName,
    IReadOnlyList<string> ChannelNames,
    DeviceMediaCapabilities Capabilities);

/// <summary>
/// Encapsulates media capability flags.
/// </summary>
/// <param name="HasAudio">Indicates whether audio flows are supported.</param>
/// <param name="HasVideo">Indicates whether video flows are supported.</param>
/// <param name="HasAncillary">Indicates whether ancillary data flows are supported.</param>
public sealed record DeviceMediaCapabilities(
    bool HasAudio,
    bool HasVideo,
    bool HasAncillary)
{
    /// <summary>
    /// Gets the empty capability definition.
    /// </summary>
    public static readonly DeviceMediaCapabilities Empty = new(false, false, false);
}
