using App.Core.Models;

namespace App.Core.Services.Usb;

/// <summary>
/// Hands out one <see cref="IUsbExtenderApiClient"/> per device address; see
/// <see cref="UsbExtenderApiClientFactory"/>.
/// </summary>
public interface IUsbExtenderApiClientFactory
{
    IUsbExtenderApiClient GetOrCreate(string deviceIp, DeviceCredentials? credentials = null);

    void DisposeForDevice(string deviceIp);

    void DisposeAll();
}
