// Usage: DeviceExample <host[:port]> <user> <password>
// Reads the device's identity, Source 1 and USB status through BrileRa.Device, then toggles its
// USB extender through App.Core and polls it back.
using App.Core.Models;
using App.Core.Services.Usb;
using BrileRa.Device.Abstractions;
using BrileRa.Device.Authentication;
using BrileRa.Device.Extensions;
using Microsoft.Extensions.DependencyInjection;

// Indexing args directly means fewer than three arguments throws IndexOutOfRangeException before
// any connection is made.
var (address, user, password) = (args[0], args[1], args[2]);

using var services = new ServiceCollection().AddOipDevice().BuildServiceProvider();
// The client is built by calling the factory Func that AddOipDevice registers, and it is disposed
// at the end of the program.
using var device = services.GetRequiredService<Func<string, OipCredential, IOipDeviceClient>>()(address, new OipCredential(user, password));

var identity = await device.GetDeviceIdentityAsync();
var source1 = await device.GetSource1StatusAsync();
var usb = await device.GetUsbStatusAsync();
Console.WriteLine($"MAC {identity.MacAddress}; Source 1 {source1.ActiveSource}; USB extender {(usb.IsUsbExtenderEnabled ? "on" : "off")}, HDMI {usb.HdmiOutputResolution}, Virtual USB {(usb.IsVirtualUsbEnabled ? "on" : "off")}");

// The USB extender is then driven through App.Core's own factory and DeviceCredentials, separate
// from the BrileRa.Device client above.
using var factory = new UsbExtenderApiClientFactory();
var extender = factory.GetOrCreate(address, new DeviceCredentials(user, password));
// The direction of the toggle is chosen from the USB status read at the start, so the first
// printed line shows the state before the change.
var toggled = usb.IsUsbExtenderEnabled
    ? await extender.DisableUsbExtenderAsync(address)
    : await extender.EnableUsbExtenderAsync(address);
var state = await extender.GetTxStateAsync(address);
// A null RestrictionReason prints as "none".
Console.WriteLine($"Toggle {(toggled ? "accepted" : "failed")}; USB extender now {(state.IsUsbExtenderEnabled ? "on" : "off")}; restriction {state.RestrictionReason ?? "none"}");
