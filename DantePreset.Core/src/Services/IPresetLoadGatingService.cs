/*
 * Contract that judges whether assignments can load, given the online device names, the available
 * Tx source names, the authoritative devices and the selected capture elements.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public interface IPresetLoadGatingService
{
    PresetLoadGatingResult Evaluate(
        IReadOnlyList<RoleAssignment> assignments,
        IReadOnlyList<string> onlineDeviceNames,
        IReadOnlyList<string> availableTxSourceNames,
        IReadOnlyList<NetworkDeviceInfo> authoritativeDevices,
        PresetCaptureElements selectedElements);
}
