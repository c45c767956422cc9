using Dante.Core.Routing;

namespace Dante.Core.Services;

/// <summary>
/// One Rx channel of a batch subscribe. Empty device and channel names unsubscribe the channel.
/// </summary>
public sealed record BatchSubscriptionEntry(
    ushort RxChannelId,
    MediaType MediaType,
    string TxDeviceName,
    string TxChannelName);

/// <summary>
/// One Tx channel label of a batch rename.
/// </summary>
public sealed record BatchTxRenameEntry(
    ushort TxChannelId,
    MediaType MediaType,
    string Name);

/// <summary>
/// One Rx channel name of a batch rename.
/// </summary>
public sealed record BatchRxRenameEntry(
    ushort RxChannelId,
    MediaType MediaType,
    string Name);
