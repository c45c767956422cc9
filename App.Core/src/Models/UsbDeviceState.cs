namespace App.Core.Models;

/// <summary>
/// USB extender state of one TX or RX as polled from its inquiry.cgi; fields the device did not
/// report keep their defaults.
/// </summary>
public class UsbDeviceState
{
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// True when the device answered over HTTP, including a 401.
    /// </summary>
    public bool IsOnline { get; set; }

    /// <summary>
    /// Localisation key of the reason the USB extender is restricted, e.g. "Usb.Restricted.4KHdmi".
    /// </summary>
    public string? RestrictionReason { get; set; }

    public string? DeviceModel { get; set; }

    public string? OfflineReason { get; set; }

    /// <summary>
    /// Null while the device has never answered with a state page.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }

    public bool IsUsbExtenderEnabled { get; set; }

    public string? ConnectedReceiverIp { get; set; }

    public bool IsTx4KHdmiRestricted { get; set; }

    public bool HasTxNoUsbDeviceUiBlock { get; set; }

    public bool IsRxVirtualUsbRestricted { get; set; }
}
