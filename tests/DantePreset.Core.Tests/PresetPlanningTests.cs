/*
 * Tests for the preset planning services, run against in-memory device lists with no network:
 * automatic role assignment, per-role issues, load gating, preflight and rename planning, plus
 * device name validation. The helpers build roles, network devices and auto assignments whose
 * instance ids differ only by their device string.
 */
using DantePreset.Core.Models;
using DantePreset.Core.Services;

namespace DantePreset.Core.Tests;

/// <summary>
/// The jobs that work on a list of devices alone: role assignment, issues, load gating, preflight
/// and rename planning.
/// </summary>
public class PresetPlanningTests
{
    /// <summary>
    /// Every test uses index 0, so two ids are equal exactly when their device strings match in the
    /// way PresetInstanceId compares them.
    /// </summary>
    private static PresetInstanceId Id(string deviceId) => PresetInstanceId.Create(deviceId, 0);

    /// <summary>
    /// The third argument is set to 0x1234 only when a model is given, so a role without a model
    /// carries no identifier of that kind either.
    /// </summary>
    private static PresetDevice Role(string name, PresetInstanceId? id = null, string original = "", string model = "",
        string? desired = null, params PresetRxChannel[] rx) =>
        new(name, original, model == "" ? "" : "0x1234", "", model, "", rx, id) { DesiredDeviceName = desired };

    private static NetworkDeviceInfo Device(string name, PresetInstanceId? id = null, string model = "") =>
        new(name, model == "" ? "" : "0x1234", model, InstanceId: id);

    /// <summary>
    /// The role's name is the device's current name and its desired name is the rename target. The
    /// assigned name and the instance id both point at the same device.
    /// </summary>
    private static RoleAssignment Assign(string current, string id, string desired) =>
        new(Role(current, Id(id), desired: desired), current, AssignmentSource.Auto, Id(id));

    [Fact]
    public void AutoAssign_TakesInstanceIdThenNameThenOriginalNameThenModel()
    {
        var devices = new[] { Device("Console"), Device("Amp-X", Id("aa01")), Device("SB16-0a1b2c"), Device("Cam", model: "0x0042") };
        var roles = new[] { Role("Console", Id("AA01")), Role("console"), Role("Stage", original: "SB16-0a1b2c"), Role("Camera", model: "0x0042"), Role("Nobody") };

        var assignments = new RoleAssignmentService().AutoAssign(roles, devices);

        // Trace: Id("AA01") picks Amp-X (id "aa01") over the role's own name. "console" then gets
        // Console by name. Stage gets SB16-0a1b2c through its original name, and Camera gets Cam
        // by model. Nobody matches nothing.
        Assert.Equal(["Amp-X", "Console", "SB16-0a1b2c", "Cam", null], assignments.Select(a => a.AssignedDeviceName));
        Assert.Equal(Id("AA01"), assignments[0].AssignedInstanceId);
        Assert.Equal(AssignmentSource.None, assignments[4].Source);
    }

    [Fact]
    public void EvaluateIssue_OfflineAndOtherIdentityAreTerminal_TxSourcesWarnOrFail()
    {
        var role = Role("Amp", Id("AA01"), rx:
        [
            new(1, PresetMediaType.Audio, "", "Console", "Main L"),
            new(2, PresetMediaType.Audio, "", "Gone", "Out"),
            new(3, PresetMediaType.Audio, "", "Old-Tx", "Out"),
            new(4, PresetMediaType.Audio, "", null, null),
        ]);
        // The assignment's id BB02 differs from the role's AA01. Only "Amp" counts as online, and
        // Old-Tx is both a known transmitter and flagged as incompatible.
        IssueItem[] Issues(string device, AssignmentSource source) => new RoleAssignmentService().EvaluateIssue(
            new RoleAssignment(role, device, source, Id("BB02")), ["Amp"], ["Console", "Old-Tx"], new HashSet<string> { "Old-Tx" }).ToArray();

        // Amp-2 is not online, so offline is the only issue reported and no channel checks appear.
        Assert.Equal((IssueKind.Terminal, IssueCode.DeviceOffline), Issues("Amp-2", AssignmentSource.Auto).Select(i => (i.Kind, i.Code)).Single());
        // With an Auto source, the online device under a different id yields only the identity
        // mismatch.
        Assert.Equal((IssueKind.Terminal, IssueCode.DeviceIdentityMismatch), Issues("Amp", AssignmentSource.Auto).Select(i => (i.Kind, i.Code)).Single());
        // A Manual source gets past the identity check. Console is found and silent, Gone only
        // warns, Old-Tx is an error, and channel 4 has no subscription, so it adds nothing.
        Assert.Equal([(IssueKind.Warning, IssueCode.TxSourceNotFound, "Gone"), (IssueKind.Error, IssueCode.TxSourceIncompatible, "Old-Tx")],
            Issues("Amp", AssignmentSource.Manual).Select(i => (i.Kind, i.Code, i.Arg)));
    }

    [Fact]
    public void Gating_BlocksTerminalIssuesAndAnEmptySelection_WarnsWhenASwapNeedsATemporaryName()
    {
        var gating = new PresetLoadGatingService(new RoleAssignmentService());
        var devices = new[] { Device("Amp-A", Id("A1")), Device("Amp-B", Id("B2")), Device("Other", Id("C3")) };
        var online = devices.Select(d => d.Name).ToList();
        var swap = new[] { Assign("Amp-A", "A1", "Amp-B"), Assign("Amp-B", "B2", "Amp-A") };

        // Each device wants the other's name, so the first one needs a temporary name. That is a
        // warning, and applying is still allowed.
        var result = gating.Evaluate(swap, online, [], devices, PresetCaptureElements.DeviceName);
        Assert.True(result.CanApply);
        Assert.Equal((IssueKind.Warning, IssueCode.DeviceNameCycleBreak), result.Roles[0].Issues.Select(i => (i.Kind, i.Code)).Single());
        Assert.Empty(result.Roles[1].Issues);

        // Other keeps its name, so the target is occupied and applying is blocked.
        var taken = gating.Evaluate([Assign("Amp-A", "A1", "Other")], online, [], devices, PresetCaptureElements.DeviceName);
        Assert.False(taken.CanApply);
        Assert.Equal((IssueCode.DeviceNameOccupied, "Other"), taken.Roles[0].Issues.Select(i => (i.Code, i.Arg)).Single());
        // With Amp-B offline, applying is blocked even though the selected element is not the
        // name.
        Assert.False(gating.Evaluate(swap, ["Amp-A"], [], devices, PresetCaptureElements.RxChannelSubscriptions).CanApply);
        Assert.False(gating.Evaluate(swap, online, [], devices, PresetCaptureElements.None).CanApply);
    }

    [Fact]
    public async Task Preflight_AnAmbiguousRoleWithholdsEveryAssignment()
    {
        // All three devices share model 0x0042, so Camera matches both Cam devices by model while
        // Amp matches by name.
        var devices = new[] { Device("Amp", Id("A1"), "0x0042"), Device("Cam-1", Id("C1"), "0x0042"), Device("Cam-2", Id("C2"), "0x0042") };

        var result = await new DantePresetPreflightService().PreflightAsync([Role("Amp"), Role("Camera", model: "0x0042")], devices);

        Assert.False(result.CanApply);
        Assert.Empty(result.ApplyAssignments);
        Assert.Equal([DanteRolePreflightStatus.Matched, DanteRolePreflightStatus.Ambiguous], result.Roles.Select(r => r.Status));
    }

    [Fact]
    public void CreatePlan_SwapGoesThroughATemporaryName_RefusesADeviceThatCannotRename()
    {
        var planner = new DeviceRenamePlanner();
        // Each intent lists a label, an instance id, the current name and the desired name.
        var plan = planner.CreatePlan(
        [
            new("A", Id("001DC1FFFE0A1B2C"), "Amp-A", "Amp-B"),
            new("B", Id("001DC1FFFE3D4E5F"), "Amp-B", "Amp-A"),
            new("C", Id("C3"), "Same", "same"),
        ], []);

        Assert.True(plan.IsValid);
        // The temporary name takes the first device's id suffix FE0A1B2C plus -1. The cycle is
        // broken before either final rename.
        Assert.Equal(["Amp-A>TMP-FE0A1B2C-1 CycleBreak", "Amp-B>Amp-A Final", "TMP-FE0A1B2C-1>Amp-B Final"],
            plan.Plan!.Steps.Select(s => $"{s.FromName}>{s.ToName} {s.Kind}"));
        // Same to same differs only in letter case, so it is kept as a no-op rather than made into
        // a step.
        Assert.Equal("Same", plan.Plan.NoOpIntents.Single().CurrentName);
        Assert.Equal(DeviceRenamePlanningIssueCode.DeviceCannotRename,
            planner.CreatePlan([new("A", Id("A1"), "Amp-A", "Amp-B", CanRename: false)], []).Issues.Single().Code);
    }

    [Theory]
    [InlineData("Stage-Box1", true)]
    [InlineData("A123456789012345678901234567890", true)]
    [InlineData("A1234567890123456789012345678901", false)]
    [InlineData("-Box", false)]
    [InlineData("Box-", false)]
    [InlineData("Box_1", false)]
    [InlineData("", false)]
    public void DeviceNameValidator_AllowsLettersDigitsAndInnerDashesUpTo31(string name, bool valid)
        => Assert.Equal(valid, DanteDeviceNameValidator.IsValid(name));
}
