// Usage: DANTE_WRAPPER_NETWORK=<network file, e.g. stubs/DanteWrapper/network.txt> DanteExample
// Starts Dante.Core on the network the DanteWrapper stand-in reads, prints every device with its
// channels and subscriptions, subscribes one Rx channel to a Tx channel of another device, prints
// that subscription, applies back a preset file captured before it, then stops.
using Dante.Core;
using Dante.Core.Services;
using DantePreset.Core.Models;
using DantePreset.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddDanteCore();
using var host = builder.Build();
await host.UseDanteCoreAsync();

var discovery = host.Services.GetRequiredService<IDanteDiscoveryService>();
var catalog = host.Services.GetRequiredService<IDeviceCatalog>();
var routing = host.Services.GetRequiredService<IDanteRoutingService>();
// The catalog lists a device once the facade has read its channels.
for (var waited = 0; (discovery.Devices.Count == 0 || catalog.DeviceNames.Count < discovery.Devices.Count) && waited < 200; waited++)
{
    await Task.Delay(50);
}

var channels = new Dictionary<string, (List<PeerChannelInfo> Rx, List<PeerChannelInfo> Tx)>();
foreach (var name in catalog.DeviceNames)
{
    channels[name] = await routing.GetDeviceChannelsAsync(name);
    Console.WriteLine(name);
    foreach (var tx in channels[name].Tx)
    {
        Console.WriteLine($"  Tx {tx.MediaType} {tx.Id} {tx.Name}");
    }

    foreach (var rx in channels[name].Rx)
    {
        var subscription = routing.GetDeviceSubscriptions(name).First(s => s.MediaType == rx.MediaType && s.RxChannelId == rx.Id);
        Console.WriteLine($"  Rx {rx.MediaType} {rx.Id} {rx.Name}{Describe(subscription)}");
    }
}

// Capture every device into a preset file before the change below.
var presets = new PresetService(routing, new DantePresetXmlSerializer(),
    host.Services.GetRequiredService<IDanteDeviceRenameService>(), host.Services.GetRequiredService<ILogger<PresetService>>());
var presetFile = Path.Combine(Path.GetTempPath(), "DanteExample-preset.xml");
await presets.SaveToFileAsync(await presets.CaptureAsync(catalog.DeviceNames, "DanteExample", PresetElementSets.RxChannelState), presetFile);

var (rxDevice, rxChannel) = channels.SelectMany(d => d.Value.Rx.Select(c => (d.Key, c))).First();
var (txDevice, txChannel) = channels.Where(d => d.Key != rxDevice)
    .SelectMany(d => d.Value.Tx.Where(c => c.MediaType == rxChannel.MediaType).Select(c => (d.Key, c))).First();
var result = await routing.SubscribeAsync(rxDevice, rxChannel.MediaType, rxChannel.Id, txDevice, txChannel.Name);
var state = routing.GetDeviceSubscriptions(rxDevice).First(s => s.MediaType == rxChannel.MediaType && s.RxChannelId == rxChannel.Id);
Console.WriteLine($"Subscribe {rxDevice} Rx {rxChannel.Name} to {txDevice} {txChannel.Name}: " +
                  $"{(result.Success ? "done" : result.ErrorMessage)}; now{Describe(state)}");

// Apply the preset file back, each role to the device of its name: this undoes that subscription.
var preset = await presets.LoadFromFileAsync(presetFile);
var applied = await presets.ApplyAsync(preset, new RoleAssignmentService().AutoAssign(preset.Devices,
    catalog.DeviceNames.Select(NetworkDeviceInfo.NameOnly).ToList()), elements: PresetElementSets.RxChannelState,
    options: new(PresetApplyMode.ThirdPartyRxSequence));
state = routing.GetDeviceSubscriptions(rxDevice).First(s => s.MediaType == rxChannel.MediaType && s.RxChannelId == rxChannel.Id);
Console.WriteLine($"Apply {presetFile}: {applied.Status}; now{Describe(state)}");

await host.StopDanteCoreAsync();

static string Describe(RxChannelSubscriptionState s) =>
    s.SubscribedDeviceName is null ? string.Empty : $" <- {s.SubscribedDeviceName}/{s.SubscribedChannelName} ({s.StatusText})";
