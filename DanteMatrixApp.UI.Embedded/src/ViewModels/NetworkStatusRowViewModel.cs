/*
 * Holds one device's row of the network status table as observable fields, which the toolkit's
 * source generator turns into public properties that raise change notifications. Most display
 * texts have a numeric partner so sorting can compare numbers rather than strings. Text fields
 * start empty, their numeric partners start null, and DeviceNameKey returns the current
 * DeviceName.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CrosspointMatrix.UI.Models;
using DanteMatrixApp.UI.Embedded.Filtering;
using DanteMatrixApp.UI.Embedded.Sorting;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// One device of the network status table. Each displayed metric text pairs with a nullable sort
/// value; null marks the value as blank.
/// </summary>
public partial class NetworkStatusRowViewModel : ObservableObject, ISortableRow
{
    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private SubscriptionStatus _subscriptionStatus = SubscriptionStatus.Unknown;

    [ObservableProperty]
    private int _numInterfaces;

    /// <summary>
    /// Unlike the latency and bandwidth texts, the link speed texts start as null rather than as an
    /// empty string.
    /// </summary>
    [ObservableProperty]
    private string? _primaryLinkSpeed;

    [ObservableProperty]
    private uint? _primaryLinkSpeedSort;

    [ObservableProperty]
    private string? _secondaryLinkSpeed;

    [ObservableProperty]
    private uint? _secondaryLinkSpeedSort;

    [ObservableProperty]
    private string _latencySetting = string.Empty;

    [ObservableProperty]
    private int? _latencySettingSort;

    [ObservableProperty]
    private string _primaryTxBandwidth = string.Empty;

    [ObservableProperty]
    private double? _primaryTxBandwidthSort;

    [ObservableProperty]
    private string _secondaryTxBandwidth = string.Empty;

    [ObservableProperty]
    private double? _secondaryTxBandwidthSort;

    [ObservableProperty]
    private string _primaryRxBandwidth = string.Empty;

    [ObservableProperty]
    private double? _primaryRxBandwidthSort;

    [ObservableProperty]
    private string _secondaryRxBandwidth = string.Empty;

    [ObservableProperty]
    private double? _secondaryRxBandwidthSort;

    /// <summary>
    /// Starts at the enum's first member, Unknown, until statistics set it.
    /// </summary>
    [ObservableProperty]
    private NetworkPacketErrorState _packetErrors;

    [ObservableProperty]
    private IReadOnlyList<string> _channelNames = Array.Empty<string>();

    [ObservableProperty]
    private DeviceMediaCapabilities _capabilities = DeviceMediaCapabilities.Empty;

    /// <summary>
    /// Read on every access, so the key follows DeviceName changes; it raises no change
    /// notification of its own.
    /// </summary>
    public string DeviceNameKey => DeviceName;
}
