/*
 * Contract that turns rename intents into a plan checked against the authoritative devices holding
 * names, with a second entry point that builds the plan for preflight.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

public interface IDeviceRenamePlanner
{
    DeviceRenamePlanningResult CreatePlan(
        IReadOnlyList<DeviceRenameIntent> intents,
        IReadOnlyList<DeviceNameOccupancy> authoritativeDevices);

    DeviceRenamePlanningResult CreatePreflightPlan(
        IReadOnlyList<DeviceRenameIntent> intents,
        IReadOnlyList<DeviceNameOccupancy> authoritativeDevices);
}
