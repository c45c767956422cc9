/*
 * Round-trips a preset XML file through PresetService. Loading must map each element onto the
 * model, and saving must write back an XML tree equal to the input. The service gets null for its
 * routing and rename dependencies, so only loading and saving run here. The theory lists inputs
 * the loader must reject with PresetFormatException.
 */
using System.Xml.Linq;
using DantePreset.Core.Exceptions;
using DantePreset.Core.Models;
using DantePreset.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DantePreset.Core.Tests;

public class PresetFileTests
{
    /// <summary>
    /// The sample lists its captured elements under captureInfo, has a flow slot with channel 0,
    /// puts the video Rx channel first, and has one Rx channel without a subscription.
    /// </summary>
    private const string Sample = """
        <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
        <preset version="3.0.0">
          <name>My preset</name>
          <description>demo</description>
          <device>
            <captureInfo><device_name/><txchannel_names/><txflows/><rxchannel_names/><rxchannel_subscriptions/></captureInfo>
            <name>Stage-Box1</name>
            <default_name>DefaultBox-0a1b2c</default_name>
            <instance_id><device_id>001DC1FFFE0A1B2C</device_id><process_id>0</process_id></instance_id>
            <manufacturer_id>0x1234</manufacturer_id><manufacturer_name>Acme</manufacturer_name>
            <model_id>0x0042</model_id><model_name>StageBox 16</model_name><model_version>1.2.3</model_version>
            <device_type>0x0001</device_type><device_type_string>Acme Module</device_type_string>
            <friendly_name>Stage-Box-A</friendly_name>
            <txchannel danteId="1" mediaType="audio"><label>Mic 1</label></txchannel>
            <txflow danteId="3" mediaType="audio"><slot channelId="1"/><slot channelId="2"/><slot channelId="0"/></txflow>
            <rxchannel danteId="1" mediaType="video"><name>Cam</name><subscribed_channel>Video 1</subscribed_channel><subscribed_device>Cam-Tx</subscribed_device></rxchannel>
            <rxchannel danteId="1" mediaType="audio"><name>Vox 1</name></rxchannel>
            <rxchannel danteId="2" mediaType="audio"><name>Vox 2</name><subscribed_channel>Out 02</subscribed_channel><subscribed_device>Console</subscribed_device></rxchannel>
          </device>
        </preset>
        """;

    // Loading and saving use only the serializer, so the service needs no network here.
    private readonly PresetService _presets = new(null!, new DantePresetXmlSerializer(), null!, NullLogger<PresetService>.Instance);

    private static string Write(string xml)
    {
        // Each call writes into a fresh temporary directory, so tests never share a file.
        var path = Path.Combine(Directory.CreateTempSubdirectory("preset").FullName, "preset.xml");
        File.WriteAllText(path, xml);
        return path;
    }

    [Fact]
    public async Task LoadThenSave_KeepsEveryPartOfTheFormat()
    {
        var path = Write(Sample);

        var preset = await _presets.LoadFromFileAsync(path);
        var device = preset.Devices.Single();
        // The two rx entries in captureInfo together compare equal to RxChannelState.
        Assert.Equal(PresetCaptureElements.DeviceName | PresetCaptureElements.TxChannelLabels | PresetCaptureElements.TxFlows
            | PresetElementSets.RxChannelState, device.CapturedElements);
        // RoleName comes from name, and DesiredDeviceName comes from friendly_name.
        Assert.Equal(("Stage-Box1", "Stage-Box-A", "001DC1FFFE0A1B2C"), (device.RoleName, device.DesiredDeviceName, device.InstanceId!.DeviceId));
        // Slots keep file order, including the empty slot 0.
        Assert.Equal([1, 2, 0], device.TxFlows.Single().SlotChannelIds);
        // Rx channels keep file order, so the video channel is at index 0.
        Assert.Equal((PresetMediaType.Video, "Cam-Tx", "Video 1"), (device.RxChannels[0].MediaType, device.RxChannels[0].SubscribedDevice, device.RxChannels[0].SubscribedChannel));
        Assert.Null(device.RxChannels[1].SubscribedDevice);

        await _presets.SaveToFileAsync(preset, path);
        // Comparing the roots leaves out the XML declaration. Element order, attributes and text
        // must all match.
        Assert.True(XNode.DeepEquals(XDocument.Parse(Sample).Root, XDocument.Load(path).Root));
    }

    /// <summary>
    /// The cases are a wrong root, a version other than 3.0.0, and an Rx channel with only
    /// subscribed_device or only subscribed_channel.
    /// </summary>
    [Theory]
    [InlineData("""<presets version="3.0.0"/>""")]
    [InlineData("""<preset version="3.0"/>""")]
    [InlineData("""<preset version="3.0.0"><device><rxchannel danteId="1"><subscribed_device>Console</subscribed_device></rxchannel></device></preset>""")]
    [InlineData("""<preset version="3.0.0"><device><rxchannel danteId="1"><subscribed_channel>Main L</subscribed_channel></rxchannel></device></preset>""")]
    public async Task Load_RefusesAnotherRootOrVersionOrHalfASubscription(string xml)
        => await Assert.ThrowsAsync<PresetFormatException>(() => _presets.LoadFromFileAsync(Write(xml)));
}
