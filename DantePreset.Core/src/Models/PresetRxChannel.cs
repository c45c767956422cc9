namespace DantePreset.Core.Models
{
    /// <summary>
    /// Represents an RX (receive) channel.
    /// </summary>
    /// <param name="DanteId">The current Dante ID for the channel.</param>
    /// <param name="MediaType">The media type.</param>
    /// <param name="ChannelName">The name of the RX channel.</param>
    /// <param name="SubscribedDevice">The name of the subscribed device.</param>
    /// <param name="SubscribedChannel">The name of the subscribed channel.</param>
    public sealed record PresetRxChannel(
        ushort DanteId,
        PresetMediaType MediaType,
        string ChannelName,
        string? SubscribedDevice,
        string? SubscribedChannel);
}
