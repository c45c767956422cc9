using App.Core.Models;

namespace App.Core.Services.Usb;

/// <summary>
/// USB extender control of TX and RX devices over their CGI; see <see cref="UsbExtenderApiClient"/>.
/// </summary>
public interface IUsbExtenderApiClient
{
    Task<bool> EnableUsbExtenderAsync(string txIp, CancellationToken cancellationToken = default);

    Task<bool> DisableUsbExtenderAsync(string txIp, CancellationToken cancellationToken = default);

    Task<bool> ConnectRxToTxAsync(string rxIp, string txIp, CancellationToken cancellationToken = default);

    Task<bool> DisconnectRxAsync(string rxIp, CancellationToken cancellationToken = default);

    Task<UsbDeviceState> GetTxStateAsync(string txIp, CancellationToken cancellationToken = default);

    Task<UsbDeviceState> GetRxStateAsync(string rxIp, CancellationToken cancellationToken = default);
}
