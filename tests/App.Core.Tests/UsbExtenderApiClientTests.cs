/*
 * Tests the clients from UsbExtenderApiClientFactory against an OipDeviceStub on a free loopback
 * port. Each test gets its own stub and factory, because xUnit creates a new class instance per
 * test. Writes are checked by reading back through GetTxStateAsync or GetRxStateAsync, or through
 * the stub's State dictionary. Derived flags are checked by setting State values before a read.
 * Failures are checked with a wrong password and with the stub's listener closed.
 */
using App.Core.Models;
using App.Core.Services.Usb;
using OipDevice;

namespace App.Core.Tests;

/// <summary>
/// The USB extender jobs through clients of UsbExtenderApiClientFactory, against the OipDevice
/// stand-in.
/// </summary>
public sealed class UsbExtenderApiClientTests : IDisposable
{
    /// <summary>
    /// The ":0" port makes the stub pick a free port; Address holds the real one, so every call
    /// uses _device.Address.
    /// </summary>
    private readonly OipDeviceStub _device = new("127.0.0.1:0", "admin", "secret");
    private readonly UsbExtenderApiClientFactory _factory = new();

    /// <summary>
    /// GetOrCreate is called on every access; the caching test shows that repeated calls with the
    /// same address and credentials return one instance.
    /// </summary>
    private IUsbExtenderApiClient Client => _factory.GetOrCreate(_device.Address, new DeviceCredentials("admin", "secret"));

    public void Dispose()
    {
        // The factory is disposed before the stub it talks to.
        _factory.Dispose();
        _device.Dispose();
    }

    [Fact]
    public async Task EnableAndDisable_TxExtender()
    {
        Assert.True(await Client.EnableUsbExtenderAsync(_device.Address));
        Assert.True((await Client.GetTxStateAsync(_device.Address)).IsUsbExtenderEnabled);

        Assert.True(await Client.DisableUsbExtenderAsync(_device.Address));
        Assert.False((await Client.GetTxStateAsync(_device.Address)).IsUsbExtenderEnabled);
    }

    [Fact]
    public async Task ConnectRxToTx_ThenDisconnect()
    {
        Assert.True(await Client.ConnectRxToTxAsync(_device.Address, "127.0.0.2"));
        Assert.True((await Client.GetRxStateAsync(_device.Address)).IsUsbExtenderEnabled);
        // UsbExtRequestIp is the name under which the stub reports the requested RX address, so
        // this shows the address reached the device.
        Assert.Equal("127.0.0.2", _device.State["UsbExtRequestIp"]);

        Assert.True(await Client.DisconnectRxAsync(_device.Address));
        Assert.False((await Client.GetRxStateAsync(_device.Address)).IsUsbExtenderEnabled);
    }

    /// <summary>
    /// Rows: p60 with the extender on and count 2 gives a 4K restriction and no block; p30 with
    /// count 1 gives a block and no restriction; p50 with the extender off and count 0 is still
    /// restricted and not blocked.
    /// </summary>
    [Theory]
    [InlineData("3840x2160p60", "1", "2", true, false)]
    [InlineData("3840x2160p30", "1", "1", false, true)]
    [InlineData("3840x2160p50", "0", "0", true, false)]
    public async Task GetTxState_Derives4KAndNoUsbDeviceFlags(string hdmi, string extender, string uacCount, bool is4K, bool noUsbDevice)
    {
        (_device.State["HDMIOutRes"], _device.State["VdoUsbExtCamCtrl"], _device.State["VdoUsbExtUACSrcCnt"]) = (hdmi, extender, uacCount);

        var state = await Client.GetTxStateAsync(_device.Address);

        Assert.Equal((true, is4K, noUsbDevice, is4K ? "Usb.Restricted.4KHdmi" : null),
            (state.IsOnline, state.IsTx4KHdmiRestricted, state.HasTxNoUsbDeviceUiBlock, state.RestrictionReason));
    }

    [Theory]
    [InlineData("on", true)]
    [InlineData("off", false)]
    public async Task GetRxState_VirtualUsbRestriction(string uvc, bool restricted)
    {
        _device.State["UVCCamOnOff"] = uvc;

        var state = await Client.GetRxStateAsync(_device.Address);

        Assert.Equal((restricted, restricted ? "Usb.Restricted.VirtualUsbActive" : null), (state.IsRxVirtualUsbRestricted, state.RestrictionReason));
    }

    /// <summary>
    /// One client with a wrong password is used for both halves. The stub answers it with 401,
    /// which keeps the device online with an auth reason. Once the stub is disposed, the request
    /// itself fails and the device reads as offline.
    /// </summary>
    [Fact]
    public async Task GetState_AuthFailureIsOnlineRestricted_UnreachableIsOfflineWithReason()
    {
        var wrong = _factory.GetOrCreate(_device.Address, new DeviceCredentials("admin", "wrong"));
        var auth = await wrong.GetTxStateAsync(_device.Address);
        Assert.Equal((true, "Usb.Restricted.AuthFailed"), (auth.IsOnline, auth.RestrictionReason));

        _device.Dispose();
        var offline = await wrong.GetRxStateAsync(_device.Address);
        Assert.False(offline.IsOnline);
        Assert.StartsWith("Request failed", offline.OfflineReason);
    }

    /// <summary>
    /// A different port, or the same address with another password, yields a new instance.
    /// </summary>
    [Fact]
    public void Factory_CachesPerDevice_ReplacesOnNewCredentials()
    {
        var first = Client;

        Assert.Same(first, Client);
        Assert.NotSame(first, _factory.GetOrCreate("127.0.0.1:1", new DeviceCredentials("admin", "secret")));
        Assert.NotSame(first, _factory.GetOrCreate(_device.Address, new DeviceCredentials("admin", "other")));
    }
}
