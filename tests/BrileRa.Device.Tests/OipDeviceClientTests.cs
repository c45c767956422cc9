/*
 * Tests OipDeviceClient, created through the Func registered by AddOipDevice, against an
 * OipDeviceStub on a free loopback port. Each job writes through the client and reads back through
 * the client's Get methods, or checks which exception type a failure raises. The stub applies
 * video.cgi writes at once, but holds dante, rtsp and ndi writes until apply.cgi. The Source 1
 * test therefore depends on the stub switching the other Source 1 inputs off when one is applied
 * as "on".
 */
using BrileRa.Device.Abstractions;
using BrileRa.Device.Authentication;
using BrileRa.Device.Exceptions;
using BrileRa.Device.Extensions;
using BrileRa.Device.Models;
using Microsoft.Extensions.DependencyInjection;
using OipDevice;

namespace BrileRa.Device.Tests;

/// <summary>
/// The jobs of OipDeviceClient, created through the Func that AddOipDevice registers, against the
/// OipDevice stand-in.
/// </summary>
public sealed class OipDeviceClientTests : IDisposable
{
    private readonly OipDeviceStub _device = new("127.0.0.1:0", "admin", "secret");
    private readonly ServiceProvider _services = new ServiceCollection().AddOipDevice().BuildServiceProvider();

    /// <summary>
    /// The default password matches the one the stub was built with; any other gets a 401
    /// challenge.
    /// </summary>
    private IOipDeviceClient Client(string password = "secret") =>
        _services.GetRequiredService<Func<string, OipCredential, IOipDeviceClient>>()(_device.Address, new OipCredential("admin", password));

    public void Dispose()
    {
        _services.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// The first row expects dashes turned into colons and hex letters lowered. The null row
    /// removes MacAddress so inquiry.cgi no longer reports it, and the identity read must throw.
    /// </summary>
    [Theory]
    [InlineData("00-1A-2B-3C-4D-5E", "00:1a:2b:3c:4d:5e")]
    [InlineData(null, null)]
    public async Task GetDeviceIdentity_NormalisesMac_OrFailsWithoutIt(string? mac, string? expected)
    {
        if (mac == null) _device.State.Remove("MacAddress"); else _device.State["MacAddress"] = mac;
        using var client = Client();

        if (expected == null)
            await Assert.ThrowsAsync<OipDeviceException>(() => client.GetDeviceIdentityAsync());
        else
            Assert.Equal(expected, (await client.GetDeviceIdentityAsync()).MacAddress);
    }

    [Fact]
    public async Task Source1_SwitchesBetweenDanteRtspAndNdi()
    {
        using var client = Client();

        await client.SetDanteModeAsync(true);
        Assert.Equal(Source1Kind.Dante, (await client.GetSource1StatusAsync()).ActiveSource);
        // The stub queues a write only when it differs from State, so the repeated "on" leaves
        // nothing pending.
        await client.SetDanteModeAsync(true); // nothing pending: apply's 400 NG/2 counts as done

        // Applying RTSP as "on" turns Dante off in the stub. The config sets no port, yet 8554 is
        // expected back.
        await client.SetRtspSourceAsync(new RtspConfig { RtspAddr = "rtsp://cam/live", AuthEnabled = false });
        var rtsp = await client.GetSource1StatusAsync();
        Assert.Equal((Source1Kind.Rtsp, "rtsp://cam/live", 8554), (rtsp.ActiveSource, rtsp.RtspAddr, rtsp.RtspPort));

        // The stub reports the written group name as NdiGroups. Commas inside values must survive
        // the round trip unchanged.
        await client.SetNdiSourceAsync(new NdiConfig { NdiDevName = "CAM", NdiChName = "Cam 1,Main", NdiGrpName = "a,b" });
        var ndi = await client.GetSource1StatusAsync();
        Assert.Equal((Source1Kind.Ndi, "Cam 1,Main", "a,b"), (ndi.ActiveSource, ndi.NdiChName, ndi.NdiGroups));
    }

    [Fact]
    public async Task UsbExtender_OnConnectDisconnectOff_ShowInUsbStatus()
    {
        using var client = Client();

        await client.SetUsbExtenderEnabledAsync(true);
        await client.ConnectUsbExtenderAsync("127.0.0.2");
        var connected = await client.GetUsbStatusAsync();
        Assert.Equal((true, "127.0.0.2"), (connected.IsUsbExtenderEnabled, connected.ConnectedRxIp));

        // Disconnecting alone must leave the extender reported as off.
        await client.DisconnectUsbExtenderAsync();
        Assert.False((await client.GetUsbStatusAsync()).IsUsbExtenderEnabled);
        await client.SetUsbExtenderEnabledAsync(true);
        await client.SetUsbExtenderEnabledAsync(false);
        Assert.False((await client.GetUsbStatusAsync()).IsUsbExtenderEnabled);
    }

    [Fact]
    public async Task VirtualUsbAndUacSource_ReadBack_InvalidSourceIsDeviceError()
    {
        using var client = Client();

        await client.SetVirtualUsbEnabledAsync(true);
        await client.SetUacAudioSourceAsync(3);
        var usb = await client.GetUsbStatusAsync();
        Assert.Equal((true, 3), (usb.IsVirtualUsbEnabled, usb.UacAudioSource));

        // 9 is outside the stub's accepted UVCCamAudioSrc values "1" to "3", so it answers 400
        // with an NG body. The client must surface that as OipDeviceException carrying that
        // status.
        var error = await Assert.ThrowsAsync<OipDeviceException>(() => client.SetUacAudioSourceAsync(9));
        Assert.Equal(400, error.HttpStatusCode);
    }

    [Fact]
    public async Task ImportConfiguration_UploadsTheFile()
    {
        var path = Path.GetTempFileName();
        // The stub's import reads the multipart file part, one Name=Value per line, and sets each
        // name in State as given.
        await File.WriteAllTextAsync(path, "HDMIOutRes=3840x2160p60\n");
        using var client = Client();

        var result = await client.ImportConfigurationAsync(path);
        File.Delete(path);

        Assert.True(result.IsSuccess);
        Assert.Equal("3840x2160p60", (await client.GetUsbStatusAsync()).HdmiOutputResolution);
    }

    [Fact]
    public async Task WrongCredentials_AreAuthFailure_UnreachableDevice_IsDeviceError()
    {
        using var wrong = Client(password: "wrong");
        // A 401 must map to OipAuthenticationException, while an unreachable device maps to the
        // more general OipDeviceException.
        await Assert.ThrowsAsync<OipAuthenticationException>(() => wrong.GetUsbStatusAsync());

        _device.Dispose();
        using var client = Client();
        await Assert.ThrowsAsync<OipDeviceException>(() => client.GetUsbStatusAsync());
    }
}
