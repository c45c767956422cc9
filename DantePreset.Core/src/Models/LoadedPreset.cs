/*
 * Records describing network devices, the pool of devices a preset is loaded against, and reported
 * issue items.
 */
namespace DantePreset.Core.Models;

public sealed record LoadPresetDevicePool(
    IReadOnlyList<NetworkDeviceInfo> AllDevices,
    IReadOnlyList<string> TxSourceNames,
    IReadOnlyList<NetworkDeviceInfo> AuthoritativeDevices);

public sealed record NetworkDeviceInfo(
    string Name,
    string ManufacturerId,
    string ModelId,
    string DefaultName = "",
    PresetInstanceId? InstanceId = null,
    string ManufacturerName = "",
    string ModelName = "",
    string ModelVersion = "",
    string DeviceType = "",
    string DeviceTypeString = "")
{
    /// <summary>
    /// Builds an entry known only by name: the manufacturer and model ids are empty, and the
    /// default name equals the given name.
    /// </summary>
    public static NetworkDeviceInfo NameOnly(string name) =>
        new(name, string.Empty, string.Empty, name);
}

public sealed record IssueItem(
    IssueKind Kind,
    IssueCode Code,
    string Arg,
    string? SecondaryArg = null);
