/*
 * Immutable record holding one device's primary and secondary transmit and receive bandwidth
 * texts, each paired with a nullable number, plus its packet error state.
 */
namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// As a record, two updates with equal fields compare equal.
/// </summary>
public sealed record NetworkStatusLiveUpdate(
    string DeviceName,
    string PrimaryTxBandwidth,
    double? PrimaryTxBandwidthSort,
    string SecondaryTxBandwidth,
    double? SecondaryTxBandwidthSort,
    string PrimaryRxBandwidth,
    double? PrimaryRxBandwidthSort,
    string SecondaryRxBandwidth,
    double? SecondaryRxBandwidthSort,
    NetworkPacketErrorState PacketErrors);
