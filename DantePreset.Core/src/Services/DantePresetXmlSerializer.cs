/*
 * Converts a preset between its object model and an XML document in both directions, with every
 * element and attribute name kept in one nested constant class. Deserialize checks the root name
 * and an exact version, then walks each device element and builds channels, flows, an optional
 * instance id and a set of capture flags from direct child elements. On that side, missing text
 * becomes an empty string and unparsable numbers become 0. Serialize goes the other way: it writes
 * a capture-info block of empty marker elements, and those same flags decide whether the friendly
 * name and rx channel names are written. Both sides share two rules: an rx subscription needs both
 * its device and its channel, and a blank device id means there is no instance id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DantePreset.Core.Exceptions;
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public sealed class DantePresetXmlSerializer : IPresetXmlSerializer
{
    /// <summary>
    /// Holds every element and attribute name used for both reading and writing, so a rename here
    /// changes both sides together. PresetVersion is both the version written and the only version
    /// accepted when reading.
    /// </summary>
    private static class XmlNames
    {
        public const string Preset = "preset";
        public const string Version = "version";
        public const string PresetVersion = "3.0.0";
        public const string Device = "device";
        public const string CaptureInfo = "captureInfo";
        public const string Name = "name";
        public const string Description = "description";
        public const string DefaultName = "default_name";
        public const string InstanceId = "instance_id";
        public const string DeviceId = "device_id";
        public const string ProcessId = "process_id";
        public const string ManufacturerId = "manufacturer_id";
        public const string ManufacturerName = "manufacturer_name";
        public const string ModelId = "model_id";
        public const string ModelName = "model_name";
        public const string ModelVersion = "model_version";
        public const string DeviceType = "device_type";
        public const string DeviceTypeString = "device_type_string";
        public const string FriendlyName = "friendly_name";
        public const string RxChannel = "rxchannel";
        public const string TxChannel = "txchannel";
        public const string TxFlow = "txflow";
        public const string Slot = "slot";
        public const string ChannelId = "channelId";
        public const string Label = "label";
        public const string DanteId = "danteId";
        public const string MediaType = "mediaType";
        public const string SubscribedChannel = "subscribed_channel";
        public const string SubscribedDevice = "subscribed_device";
        public const string MediaTypeAudio = "audio";
        public const string MediaTypeVideo = "video";
        public const string DeviceNameInfo = "device_name";
        public const string RxChannelNamesInfo = "rxchannel_names";
        public const string RxChannelSubscriptionsInfo = "rxchannel_subscriptions";
        public const string TxChannelNamesInfo = "txchannel_names";
        public const string TxFlowsInfo = "txflows";
    }

    /// <summary>
    /// Reads a whole preset. It throws PresetFormatException on a wrong root or version, and,
    /// through DeserializeRxChannel, on a subscription that has only one of its two parts.
    /// </summary>
    public DantePreset.Core.Models.DantePreset Deserialize(XDocument document)
    {
        var root = document.Root;
        // A document with no root yields null here, which fails the comparison and throws just
        // like a wrong root name. Only the local name is compared, so any namespace on the root is
        // not checked.
        if (root?.Name.LocalName != XmlNames.Preset)
        {
            throw new PresetFormatException("不是有效的 Dante Preset 檔案");
        }

        var version = root.Attribute(XmlNames.Version)?.Value;
        // The match is exact and ordinal. A missing attribute gives null, and a value such as
        // "3.0" is rejected; the raw value is put in the message.
        if (version != XmlNames.PresetVersion)
        {
            throw new PresetFormatException($"不支援的 Preset 版本: {version}");
        }

        var presetName = root.Element(XmlNames.Name)?.Value ?? string.Empty;
        var presetDescription = root.Element(XmlNames.Description)?.Value ?? string.Empty;

        // Only direct device children of the root are read, in document order. ToList runs every
        // device conversion now, so a format error in any channel surfaces from this call rather
        // than later.
        var devices = root.Elements(XmlNames.Device)
            .Select(DeserializeDevice)
            .ToList();

        return new DantePreset.Core.Models.DantePreset(presetName, presetDescription, devices);
    }

    /// <summary>
    /// Builds one device from its direct children. Each text field falls back to an empty string
    /// when its element is missing, except friendly_name, which stays null so an absent name can be
    /// told apart from an empty one.
    /// </summary>
    private static PresetDevice DeserializeDevice(XElement element)
    {
        var roleName = element.Element(XmlNames.Name)?.Value ?? string.Empty;
        var originalName = element.Element(XmlNames.DefaultName)?.Value ?? string.Empty;
        var instanceId = DeserializeInstanceId(element.Element(XmlNames.InstanceId));
        var manufacturerId = element.Element(XmlNames.ManufacturerId)?.Value ?? string.Empty;
        var manufacturerName = element.Element(XmlNames.ManufacturerName)?.Value ?? string.Empty;
        var modelId = element.Element(XmlNames.ModelId)?.Value ?? string.Empty;
        var modelName = element.Element(XmlNames.ModelName)?.Value ?? string.Empty;
        var modelVersion = element.Element(XmlNames.ModelVersion)?.Value ?? string.Empty;
        var deviceType = element.Element(XmlNames.DeviceType)?.Value ?? string.Empty;
        var deviceTypeString = element.Element(XmlNames.DeviceTypeString)?.Value ?? string.Empty;
        var friendlyName = element.Element(XmlNames.FriendlyName)?.Value;
        var rxChannels = element.Elements(XmlNames.RxChannel).Select(DeserializeRxChannel).ToList();
        var txChannels = element.Elements(XmlNames.TxChannel).Select(DeserializeTxChannel).ToList();
        var txFlows = element.Elements(XmlNames.TxFlow).Select(DeserializeTxFlow).ToList();
        // A missing captureInfo element gives no flags at all, the same result as an empty one.
        var capturedElements = DeserializeCapturedElements(element.Element(XmlNames.CaptureInfo));

        return new PresetDevice(
            RoleName: roleName,
            OriginalDeviceName: originalName,
            ManufacturerId: manufacturerId,
            ManufacturerName: manufacturerName,
            ModelId: modelId,
            ModelName: modelName,
            RxChannels: rxChannels,
            InstanceId: instanceId,
            ModelVersion: modelVersion,
            DeviceType: deviceType,
            DeviceTypeString: deviceTypeString,
            TxChannels: txChannels,
            CapturedElements: capturedElements,
            TxFlows: txFlows)
        {
            DesiredDeviceName = friendlyName
        };
    }

    /// <summary>
    /// Turns the presence of empty marker elements into flags; their content and order are ignored.
    /// For example, captureInfo holding device_name and txflows yields DeviceName | TxFlows. The
    /// txchannel_names marker maps to the TxChannelLabels flag.
    /// </summary>
    private static PresetCaptureElements DeserializeCapturedElements(XElement? captureInfo)
    {
        if (captureInfo is null)
        {
            return PresetCaptureElements.None;
        }

        var elements = PresetCaptureElements.None;
        if (captureInfo.Element(XmlNames.DeviceNameInfo) is not null) { elements |= PresetCaptureElements.DeviceName; }
        if (captureInfo.Element(XmlNames.RxChannelNamesInfo) is not null) { elements |= PresetCaptureElements.RxChannelNames; }
        if (captureInfo.Element(XmlNames.RxChannelSubscriptionsInfo) is not null) { elements |= PresetCaptureElements.RxChannelSubscriptions; }
        if (captureInfo.Element(XmlNames.TxChannelNamesInfo) is not null) { elements |= PresetCaptureElements.TxChannelLabels; }
        if (captureInfo.Element(XmlNames.TxFlowsInfo) is not null) { elements |= PresetCaptureElements.TxFlows; }
        return elements;
    }

    /// <summary>
    /// Returns null rather than an id with an empty device part, which matches the HasInstanceId
    /// test on the write side.
    /// </summary>
    private static PresetInstanceId? DeserializeInstanceId(XElement? element)
    {
        if (element is null)
        {
            return null;
        }

        var deviceId = element.Element(XmlNames.DeviceId)?.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        var processId = element.Element(XmlNames.ProcessId)?.Value;
        // A missing, non-numeric or out-of-range process id becomes 0. For example, "70000" and
        // "-1" both fail to parse as ushort, so the id is still created, with process 0.
        var parsedProcessId = ushort.TryParse(processId, out var value) ? value : (ushort)0;
        return PresetInstanceId.Create(deviceId, parsedProcessId);
    }

    /// <summary>
    /// Reads one rx channel. A missing or unparsable danteId becomes 0, so several such channels
    /// can share id 0.
    /// </summary>
    private static PresetRxChannel DeserializeRxChannel(XElement element)
    {
        var danteId = ushort.TryParse(element.Attribute(XmlNames.DanteId)?.Value, out var parsedId) ? parsedId : (ushort)0;
        // Only the text video, in any letter case, selects Video; a missing attribute or any other
        // value falls back to Audio. The same rule is repeated for tx channels and tx flows.
        var mediaType = element.Attribute(XmlNames.MediaType)?.Value switch
        {
            var s when s?.Equals(XmlNames.MediaTypeVideo, StringComparison.OrdinalIgnoreCase) == true => PresetMediaType.Video,
            _ => PresetMediaType.Audio,
        };
        var name = element.Element(XmlNames.Name)?.Value ?? string.Empty;
        var subscribedDevice = element.Element(XmlNames.SubscribedDevice)?.Value;
        var subscribedChannel = element.Element(XmlNames.SubscribedChannel)?.Value;

        // The subscribed device and channel must come together. An empty element still counts as
        // present, since its value is an empty string rather than null; only a missing element
        // triggers these exceptions.
        if (subscribedDevice is not null && subscribedChannel is null)
        {
            throw new PresetFormatException($"Rx channel 訂閱資料不完整 (device={subscribedDevice}, channel=<missing>)");
        }
        if (subscribedChannel is not null && subscribedDevice is null)
        {
            throw new PresetFormatException($"Rx channel 訂閱資料不完整 (device=<missing>, channel={subscribedChannel})");
        }

        return new PresetRxChannel(danteId, mediaType, name, subscribedDevice, subscribedChannel);
    }

    /// <summary>
    /// Reads one tx channel with the same id and media type fallbacks as rx channels; a missing
    /// label becomes an empty string.
    /// </summary>
    private static PresetTxChannel DeserializeTxChannel(XElement element)
    {
        var danteId = ushort.TryParse(element.Attribute(XmlNames.DanteId)?.Value, out var parsedId) ? parsedId : (ushort)0;
        var mediaType = element.Attribute(XmlNames.MediaType)?.Value switch
        {
            var s when s?.Equals(XmlNames.MediaTypeVideo, StringComparison.OrdinalIgnoreCase) == true => PresetMediaType.Video,
            _ => PresetMediaType.Audio,
        };
        var label = element.Element(XmlNames.Label)?.Value ?? string.Empty;
        return new PresetTxChannel(danteId, mediaType, label);
    }

    /// <summary>
    /// Reads one tx flow. Its slot list keeps document order, and each slot whose channelId is
    /// missing or not a ushort is stored as 0 rather than dropped, so the list length always equals
    /// the number of slot elements.
    /// </summary>
    private static PresetTxFlow DeserializeTxFlow(XElement element)
    {
        var danteId = ushort.TryParse(element.Attribute(XmlNames.DanteId)?.Value, out var parsedId) ? parsedId : (ushort)0;
        var mediaType = element.Attribute(XmlNames.MediaType)?.Value switch
        {
            var s when s?.Equals(XmlNames.MediaTypeVideo, StringComparison.OrdinalIgnoreCase) == true => PresetMediaType.Video,
            _ => PresetMediaType.Audio,
        };
        var slotChannelIds = element.Elements(XmlNames.Slot)
            .Select(slot =>
            {
                var channelId = slot.Attribute(XmlNames.ChannelId)?.Value;
                return ushort.TryParse(channelId, out var v) ? v : (ushort)0;
            })
            .ToList();

        return new PresetTxFlow(danteId, mediaType, slotChannelIds);
    }

    /// <summary>
    /// Builds a new document with a UTF-8, standalone declaration. It writes the preset name and
    /// description first, then the devices in the preset's own order.
    /// </summary>
    public XDocument Serialize(DantePreset.Core.Models.DantePreset preset)
    {
        var declaration = new XDeclaration("1.0", "UTF-8", "yes");
        var root = new XElement(XmlNames.Preset, new XAttribute(XmlNames.Version, XmlNames.PresetVersion));
        root.Add(new XElement(XmlNames.Name, preset.Name));
        root.Add(new XElement(XmlNames.Description, preset.Description));

        foreach (var device in preset.Devices)
        {
            root.Add(SerializeDevice(device));
        }

        return new XDocument(declaration, root);
    }

    /// <summary>
    /// Element order within a device is fixed: captureInfo, name, default_name, optional
    /// instance_id, the model fields, optional friendly_name, then tx channels, tx flows and rx
    /// channels.
    /// </summary>
    private static XElement SerializeDevice(PresetDevice device)
    {
        var element = new XElement(XmlNames.Device);
        // captureInfo is always written, even when no flags are set; it is then empty and reads
        // back as no flags.
        element.Add(new XElement(XmlNames.CaptureInfo, SerializeCaptureInfoChildren(device.CapturedElements)));
        element.Add(new XElement(XmlNames.Name, device.RoleName));
        element.Add(new XElement(XmlNames.DefaultName, device.OriginalDeviceName));
        // The instance id block is skipped when its device id is null or blank, so reading the
        // file back yields a null InstanceId.
        if (HasInstanceId(device.InstanceId))
        {
            element.Add(new XElement(XmlNames.InstanceId,
                new XElement(XmlNames.DeviceId, PresetInstanceId.NormalizeDeviceId(device.InstanceId!.DeviceId)),
                new XElement(XmlNames.ProcessId, device.InstanceId.ProcessId)));
        }

        element.Add(new XElement(XmlNames.ManufacturerId, device.ManufacturerId));
        element.Add(new XElement(XmlNames.ManufacturerName, device.ManufacturerName));
        element.Add(new XElement(XmlNames.ModelId, device.ModelId));
        element.Add(new XElement(XmlNames.ModelName, device.ModelName));
        element.Add(new XElement(XmlNames.ModelVersion, device.ModelVersion));
        element.Add(new XElement(XmlNames.DeviceType, device.DeviceType));
        element.Add(new XElement(XmlNames.DeviceTypeString, device.DeviceTypeString));

        // friendly_name is written only when the DeviceName flag is set. A null DesiredDeviceName
        // is written as an empty element, so it reads back as an empty string, not null.
        if (device.CapturedElements.HasFlag(PresetCaptureElements.DeviceName))
        {
            element.Add(new XElement(XmlNames.FriendlyName, device.DesiredDeviceName ?? ""));
        }

        // Without the RxChannelNames flag, rx channels carry no name element and read back with
        // empty names.
        var includeRxChannelNames = device.CapturedElements.HasFlag(PresetCaptureElements.RxChannelNames);
        // Each collection is sorted by DanteId, and within one id video comes before audio because
        // video maps to key 0. For example, tx channels (2, audio), (1, audio), (1, video) are
        // written as (1, video), (1, audio), (2, audio).
        foreach (var tx in device.TxChannels.OrderBy(c => c.DanteId).ThenBy(c => c.MediaType == PresetMediaType.Video ? 0 : 1))
        {
            element.Add(SerializeTxChannel(tx));
        }

        foreach (var flow in device.TxFlows.OrderBy(f => f.DanteId).ThenBy(f => f.MediaType == PresetMediaType.Video ? 0 : 1))
        {
            element.Add(SerializeTxFlow(flow));
        }

        foreach (var rx in device.RxChannels.OrderBy(c => c.DanteId).ThenBy(c => c.MediaType == PresetMediaType.Video ? 0 : 1))
        {
            element.Add(SerializeRxChannel(rx, includeRxChannelNames));
        }

        return element;
    }

    /// <summary>
    /// Yields one empty marker per set flag, in a fixed order that differs from the order of the
    /// read checks. Reading ignores order, so both sides agree on the resulting flags.
    /// </summary>
    private static IEnumerable<XElement> SerializeCaptureInfoChildren(PresetCaptureElements capturedElements)
    {
        if (capturedElements.HasFlag(PresetCaptureElements.DeviceName))
        {
            yield return new XElement(XmlNames.DeviceNameInfo);
        }

        if (capturedElements.HasFlag(PresetCaptureElements.TxChannelLabels))
        {
            yield return new XElement(XmlNames.TxChannelNamesInfo);
        }

        if (capturedElements.HasFlag(PresetCaptureElements.TxFlows))
        {
            yield return new XElement(XmlNames.TxFlowsInfo);
        }

        if (capturedElements.HasFlag(PresetCaptureElements.RxChannelNames))
        {
            yield return new XElement(XmlNames.RxChannelNamesInfo);
        }

        if (capturedElements.HasFlag(PresetCaptureElements.RxChannelSubscriptions))
        {
            yield return new XElement(XmlNames.RxChannelSubscriptionsInfo);
        }
    }

    /// <summary>
    /// Writes the id and a lowercase media type as attributes; any media type other than Audio is
    /// written as video.
    /// </summary>
    private static XElement SerializeRxChannel(PresetRxChannel channel, bool includeName)
    {
        var element = new XElement(XmlNames.RxChannel,
            new XAttribute(XmlNames.DanteId, channel.DanteId),
            new XAttribute(XmlNames.MediaType, channel.MediaType == PresetMediaType.Audio ? XmlNames.MediaTypeAudio : XmlNames.MediaTypeVideo));

        if (includeName)
        {
            element.Add(new XElement(XmlNames.Name, channel.ChannelName));
        }

        // Subscription elements are written only as a pair. This keeps the output acceptable to
        // DeserializeRxChannel, which throws when either one appears alone.
        if (channel.SubscribedChannel is not null && channel.SubscribedDevice is not null)
        {
            element.Add(new XElement(XmlNames.SubscribedChannel, channel.SubscribedChannel));
            element.Add(new XElement(XmlNames.SubscribedDevice, channel.SubscribedDevice));
        }

        return element;
    }

    private static XElement SerializeTxChannel(PresetTxChannel channel)
    {
        var element = new XElement(XmlNames.TxChannel,
            new XAttribute(XmlNames.DanteId, channel.DanteId),
            new XAttribute(XmlNames.MediaType, channel.MediaType == PresetMediaType.Audio ? XmlNames.MediaTypeAudio : XmlNames.MediaTypeVideo));

        // The label is always written, unlike rx names, which depend on a capture flag.
        element.Add(new XElement(XmlNames.Label, channel.Label));
        return element;
    }

    private static XElement SerializeTxFlow(PresetTxFlow flow)
    {
        var element = new XElement(XmlNames.TxFlow,
            new XAttribute(XmlNames.DanteId, flow.DanteId),
            new XAttribute(XmlNames.MediaType, flow.MediaType == PresetMediaType.Audio ? XmlNames.MediaTypeAudio : XmlNames.MediaTypeVideo));

        // Slots are written in list order, one element per id, including ids of 0.
        foreach (var slotChannelId in flow.SlotChannelIds)
        {
            element.Add(new XElement(XmlNames.Slot, new XAttribute(XmlNames.ChannelId, slotChannelId)));
        }

        return element;
    }

    /// <summary>
    /// Uses the same blank test as DeserializeInstanceId, so an id that would be dropped on reading
    /// is not written.
    /// </summary>
    private static bool HasInstanceId(PresetInstanceId? instanceId) => instanceId is not null && !string.IsNullOrWhiteSpace(instanceId.DeviceId);
}
