/*
 * Runs IDanteDeviceRenameService on the host from DanteRoutingServiceTests.StartAsync, in one
 * sequence whose order matters. The sequence goes: a same-name no-op, two refusals, a capability
 * check, a real rename watched through DeviceRenamed, then a case-only rename. The case-only
 * rename must start from "Stage-2", the name the real rename left behind.
 */
using System.Collections.Concurrent;
using Dante.Core.Browsing;
using Dante.Core.Services;

namespace Dante.Core.Tests;

public class DanteDeviceRenameServiceTests
{
    private static readonly DanteDeviceIdentity Stage = new("001DC1FFFE000001", 0);

    [Fact]
    public async Task Rename_FollowsTheDeviceToItsNewName_RefusesBadNames_SameNameIsANoOp()
    {
        await using var host = await DanteRoutingServiceTests.StartAsync();
        var renames = new ConcurrentQueue<string>();
        host.Discovery.DeviceRenamed.Subscribe(e => renames.Enqueue(e.PreviousDevice.Name + ">" + e.CurrentDevice.Name));
        var service = host.Get<IDanteDeviceRenameService>();

        // Renaming to the current name succeeds and is flagged as a no-op.
        var same = await service.RenameAsync(new(Stage, "Stage", "Stage"));
        Assert.True(same.Success && same.WasNoOp);

        // A name with a space is refused at the Callback stage with code 22 and needs no recovery.
        // "console", which differs only in case from an existing name, is refused there with no
        // code.
        var invalid = await service.RenameAsync(new(Stage, "Stage", "Stage 2"));
        Assert.Equal((false, DeviceRenameStage.Callback, 22, false), (invalid.Success, invalid.Stage, invalid.CallbackResultCode, invalid.RecoveryRequired));
        var taken = await service.RenameAsync(new(Stage, "Stage", "console"));
        Assert.Equal((false, DeviceRenameStage.Callback, null), (taken.Success, taken.Stage, taken.CallbackResultCode));
        // Even with its identity confirmed and a routing device active, Console cannot be renamed.
        var locked = await service.GetRenameCapabilityAsync(new("001DC1FFFE000002", 0), "Console");
        Assert.Equal((true, true, false), (locked.IsIdentityConfirmed, locked.IsRoutingDeviceActive, locked.CanRename));

        var renamed = await service.RenameAsync(new(Stage, "Stage", "Stage-2"));

        Assert.True(renamed.Success, renamed.ErrorMessage);
        Assert.Equal(("Stage-2", true, true, true, true, false), (renamed.ObservedName, renamed.CallbackAccepted,
            renamed.SameIdentityRediscovered, renamed.OldNameRetired, renamed.NewRoutingDeviceActive, renamed.RecoveryRequired));
        // The DeviceRenamed event can arrive after RenameAsync returns, so the test waits for it.
        await DanteTestHost.Until(() => !renames.IsEmpty);
        Assert.Equal(["Stage>Stage-2"], renames);

        // A change of case only succeeds, and the observed name keeps the new case.
        var caseOnly = await service.RenameAsync(new(Stage, "Stage-2", "STAGE-2"));
        Assert.Equal((true, "STAGE-2", false), (caseOnly.Success, caseOnly.ObservedName, caseOnly.RecoveryRequired));
    }
}
