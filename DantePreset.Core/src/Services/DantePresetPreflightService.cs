/*
 * Matches each preset role to one device from a list of available network devices without changing
 * anything, and reports a result for every role. PreflightAsync first runs
 * RefreshMissingIdentityAsync, which asks an optional refresher to fill in devices lacking an
 * instance id, manufacturer id or model id, all in parallel under per-device and overall timeouts,
 * keeping the original device order. It then walks the roles in order, and FindPreflightMatch
 * tries the match priorities from lowest enum value up, skipping devices already claimed by
 * earlier roles. Assignments are handed back only when every role matched; otherwise they are
 * empty and a combined failure message is built.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

/// <summary>
/// Read-only preflight matcher. It intentionally has no XML, lock, alias, or Dante write dependencies.
/// </summary>
public sealed class DantePresetPreflightService : IDantePresetPreflightService
{
    /// <summary>
    /// Roles are matched in list order, so earlier roles get first pick. For example, if roles A
    /// and B both match only device 0 by name, A takes it and B ends Unmatched with
    /// CandidateAlreadyAssigned.
    /// </summary>
    public async Task<DantePresetPreflightResult> PreflightAsync(
        IReadOnlyList<PresetDevice> roles,
        IReadOnlyList<NetworkDeviceInfo> availableDevices,
        IPresetDeviceIdentityRefreshService? identityRefreshService = null,
        DantePresetPreflightOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(availableDevices);

        // Defaults stand in for missing options, and Validate runs before any refresh work starts.
        options ??= new DantePresetPreflightOptions();
        options.Validate();

        // From here on, matching uses the refreshed list, whose positions line up one to one with
        // availableDevices.
        var (inspectedDevices, identityDiagnostics) = await RefreshMissingIdentityAsync(
            availableDevices,
            identityRefreshService,
            options,
            cancellationToken).ConfigureAwait(false);

        // Holds positions in inspectedDevices rather than device objects, so each position can be
        // claimed by at most one role.
        var assignedDeviceIndexes = new HashSet<int>();
        var results = new List<DanteRolePreflightResult>(roles.Count);
        var candidateAssignments = new List<RoleAssignment>(roles.Count);

        foreach (var role in roles)
        {
            var match = FindPreflightMatch(role, inspectedDevices, assignedDeviceIndexes);
            if (match.Status == DanteRolePreflightStatus.Matched)
            {
                // Only the Matched factory produces this status, and it always sets DeviceIndex
                // and Assignment.
                assignedDeviceIndexes.Add(match.DeviceIndex!.Value);
                candidateAssignments.Add(match.Assignment!);
            }

            results.Add(match.Result);
        }

        // The outcome is all or nothing. With zero roles, All returns true, so the result succeeds
        // with an empty assignment list.
        var success = results.All(result => result.Status == DanteRolePreflightStatus.Matched);

        return new DantePresetPreflightResult(
            results,
            identityDiagnostics,
            applyAssignments: success ? candidateAssignments : Array.Empty<RoleAssignment>(),
            failureMessage: success ? null : BuildFailureMessage(results));
    }

    /// <summary>
    /// Starts one refresh task per device at once and waits for all of them, then orders the
    /// results by original index so that device i and diagnostic i both describe
    /// availableDevices[i].
    /// </summary>
    private static async Task<(
        IReadOnlyList<NetworkDeviceInfo> Devices,
        IReadOnlyList<PresetIdentityRefreshDiagnostic> Diagnostics)> RefreshMissingIdentityAsync(
        IReadOnlyList<NetworkDeviceInfo> availableDevices,
        IPresetDeviceIdentityRefreshService? identityRefreshService,
        DantePresetPreflightOptions options,
        CancellationToken cancellationToken)
    {
        // Links to the caller's token so that either caller cancellation or the overall time limit
        // stops every device refresh. The source is disposed only after WhenAll finishes.
        using var overallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overallCts.CancelAfter(options.OverallIdentityRefreshTimeout);

        var refreshTasks = availableDevices
            .Select((device, index) => RefreshDeviceAsync(
                index,
                device,
                identityRefreshService,
                options.PerDeviceIdentityRefreshTimeout,
                overallCts.Token,
                cancellationToken))
            .ToArray();

        var refreshed = await Task.WhenAll(refreshTasks).ConfigureAwait(false);
        return (
            refreshed.OrderBy(result => result.Index).Select(result => result.Device).ToArray(),
            refreshed.OrderBy(result => result.Index).Select(result => result.Diagnostic).ToArray());
    }

    /// <summary>
    /// Devices with complete identity, or with no refresher supplied, come back unchanged with a
    /// diagnostic. Otherwise the refreshed device is returned, or the original with TimedOut or
    /// Failed. Caller cancellation is not caught here and propagates out of WhenAll.
    /// </summary>
    private static async Task<RefreshedDevice> RefreshDeviceAsync(
        int index,
        NetworkDeviceInfo device,
        IPresetDeviceIdentityRefreshService? identityRefreshService,
        TimeSpan timeout,
        CancellationToken overallCancellationToken,
        CancellationToken callerCancellationToken)
    {
        if (!RequiresIdentityRefresh(device))
        {
            return new RefreshedDevice(
                index,
                device,
                new PresetIdentityRefreshDiagnostic(device.Name, PresetIdentityRefreshStatus.NotRequired));
        }

        if (identityRefreshService is null)
        {
            return new RefreshedDevice(
                index,
                device,
                new PresetIdentityRefreshDiagnostic(device.Name, PresetIdentityRefreshStatus.NotRequested,
                    "No identity refresher was supplied."));
        }

        // Each device gets its own timer on top of the overall and caller tokens, so whichever
        // limit fires first cancels the refresh.
        using var deviceCts = CancellationTokenSource.CreateLinkedTokenSource(
            overallCancellationToken,
            callerCancellationToken);
        deviceCts.CancelAfter(timeout);

        Task<NetworkDeviceInfo> refreshTask;
        // A separate try catches exceptions that RefreshAsync throws synchronously, before any
        // task exists; a synchronous OperationCanceledException still propagates.
        try
        {
            refreshTask = identityRefreshService.RefreshAsync(device, deviceCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return FailedRefresh(index, device, ex.Message);
        }

        try
        {
            // WaitAsync stops waiting when the token fires even if the refresher ignores it,
            // leaving the refresh task possibly still running.
            var refreshedDevice = await refreshTask.WaitAsync(deviceCts.Token).ConfigureAwait(false);
            return new RefreshedDevice(
                index,
                refreshedDevice,
                new PresetIdentityRefreshDiagnostic(device.Name, PresetIdentityRefreshStatus.Refreshed));
        }
        catch (OperationCanceledException) when (!callerCancellationToken.IsCancellationRequested)
        {
            // The timeout may come from either the per-device or the overall limit, but the
            // message cites the per-device value. The abandoned task may fault later, so its
            // exception is observed to keep it from surfacing as an unobserved task exception.
            ObserveRefreshFailure(refreshTask);
            return new RefreshedDevice(
                index,
                device,
                new PresetIdentityRefreshDiagnostic(
                    device.Name,
                    PresetIdentityRefreshStatus.TimedOut,
                    $"Identity refresh exceeded {timeout.TotalSeconds:0.###} second(s)."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Faults of the awaited refresh are reported as Failed, and the device keeps its
            // pre-refresh data for matching.
            return FailedRefresh(index, device, ex.Message);
        }
    }

    private static RefreshedDevice FailedRefresh(int index, NetworkDeviceInfo device, string message) =>
        new(index, device, new PresetIdentityRefreshDiagnostic(
            device.Name,
            PresetIdentityRefreshStatus.Failed,
            message));

    /// <summary>
    /// Example: a device with an instance id but a ModelId of only spaces still needs a refresh.
    /// </summary>
    private static bool RequiresIdentityRefresh(NetworkDeviceInfo device) =>
        device.InstanceId is null ||
        string.IsNullOrWhiteSpace(device.ManufacturerId) ||
        string.IsNullOrWhiteSpace(device.ModelId);

    /// <summary>
    /// Reading Exception in a continuation that runs only on fault marks the fault as observed.
    /// </summary>
    private static void ObserveRefreshFailure(Task<NetworkDeviceInfo> refreshTask)
    {
        _ = refreshTask.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// At each priority, a single unclaimed candidate wins and more than one is reported as
    /// ambiguous at once, without trying lower priorities. If every candidate at a priority is
    /// already claimed, the search falls through to the next priority. Example: if the role's
    /// instance id matches device 2, already taken, and its name matches free device 5, it matches
    /// device 5 at P1.
    /// </summary>
    private static PreflightMatch FindPreflightMatch(
        PresetDevice role,
        IReadOnlyList<NetworkDeviceInfo> devices,
        IReadOnlySet<int> assignedDeviceIndexes)
    {
        var hasAssignedCandidate = false;
        // Collects the candidates from every priority whose matches were all taken, without
        // removing duplicates, so a device matched at two priorities appears twice.
        var assignedCandidates = new List<NetworkDeviceInfo>();

        foreach (DantePresetMatchPriority priority in Enum.GetValues<DantePresetMatchPriority>())
        {
            if (priority == DantePresetMatchPriority.None)
            {
                continue;
            }

            var candidates = FindCandidates(role, devices, priority);
            if (candidates.Count == 0)
            {
                continue;
            }

            var unassignedCandidates = candidates
                .Where(candidate => !assignedDeviceIndexes.Contains(candidate.Index))
                .ToArray();

            if (unassignedCandidates.Length == 0)
            {
                hasAssignedCandidate = true;
                assignedCandidates.AddRange(candidates.Select(candidate => candidate.Device));
                continue;
            }

            if (unassignedCandidates.Length > 1)
            {
                return PreflightMatch.Ambiguous(
                    role,
                    priority,
                    unassignedCandidates.Select(candidate => candidate.Device).ToArray());
            }

            // A missing instance id stays null in the assignment; present ids are normalized
            // before they are stored.
            var selected = unassignedCandidates[0];
            var assignment = new RoleAssignment(
                role,
                selected.Device.Name,
                AssignmentSource.Auto,
                selected.Device.InstanceId is null
                    ? null
                    : PresetInstanceId.Normalize(selected.Device.InstanceId));

            return PreflightMatch.Matched(role, priority, selected, assignment);
        }

        // CandidateAlreadyAssigned is reported if any priority found only claimed devices;
        // otherwise the reason is NoCandidate.
        return PreflightMatch.Unmatched(
            role,
            hasAssignedCandidate
                ? DanteRolePreflightFailureReason.CandidateAlreadyAssigned
                : DanteRolePreflightFailureReason.NoCandidate,
            assignedCandidates);
    }

    /// <summary>
    /// Indexes refer to positions in the full device list, so they can be compared with the
    /// claimed-index set.
    /// </summary>
    private static IReadOnlyList<IndexedDevice> FindCandidates(
        PresetDevice role,
        IReadOnlyList<NetworkDeviceInfo> devices,
        DantePresetMatchPriority priority) =>
        devices
            .Select((device, index) => new IndexedDevice(index, device))
            .Where(candidate => Matches(role, candidate.Device, priority))
            .ToArray();

    /// <summary>
    /// P0 needs both instance ids present and compares them with PresetInstanceId.Comparer. P1 and
    /// P2 compare names case-insensitively, and a blank role name never matches. P3 needs all four
    /// ids non-blank. Any other priority never matches.
    /// </summary>
    private static bool Matches(
        PresetDevice role,
        NetworkDeviceInfo device,
        DantePresetMatchPriority priority) =>
        priority switch
        {
            DantePresetMatchPriority.P0StableInstanceId =>
                role.InstanceId is not null &&
                device.InstanceId is not null &&
                PresetInstanceId.Comparer.Equals(device.InstanceId, role.InstanceId),
            DantePresetMatchPriority.P1CurrentDeviceName =>
                !string.IsNullOrWhiteSpace(role.RoleName) &&
                string.Equals(device.Name, role.RoleName, StringComparison.OrdinalIgnoreCase),
            DantePresetMatchPriority.P2OriginalDeviceName =>
                !string.IsNullOrWhiteSpace(role.OriginalDeviceName) &&
                string.Equals(device.Name, role.OriginalDeviceName, StringComparison.OrdinalIgnoreCase),
            DantePresetMatchPriority.P3ManufacturerAndModel =>
                !string.IsNullOrWhiteSpace(role.ManufacturerId) &&
                !string.IsNullOrWhiteSpace(role.ModelId) &&
                !string.IsNullOrWhiteSpace(device.ManufacturerId) &&
                !string.IsNullOrWhiteSpace(device.ModelId) &&
                string.Equals(device.ManufacturerId, role.ManufacturerId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(device.ModelId, role.ModelId, StringComparison.OrdinalIgnoreCase),
            _ => false
        };

    /// <summary>
    /// Example: "Dante preflight failed for Stage: NoCandidate, FOH: AmbiguousCandidates." The enum
    /// reason prints by its name.
    /// </summary>
    private static string BuildFailureMessage(IReadOnlyList<DanteRolePreflightResult> results)
    {
        var failures = results
            .Where(result => result.Status != DanteRolePreflightStatus.Matched)
            .Select(result => $"{result.Role.RoleName}: {result.FailureReason}");
        return "Dante preflight failed for " + string.Join(", ", failures) + ".";
    }

    /// <summary>
    /// Pairs a device with its position so a claim can be recorded by index.
    /// </summary>
    private readonly record struct IndexedDevice(
        int Index,
        NetworkDeviceInfo Device);

    /// <summary>
    /// Carries the original index so that results can be put back in device order.
    /// </summary>
    private readonly record struct RefreshedDevice(
        int Index,
        NetworkDeviceInfo Device,
        PresetIdentityRefreshDiagnostic Diagnostic);

    /// <summary>
    /// Wraps the public per-role result together with what the caller needs to record a claim; only
    /// Matched fills DeviceIndex and Assignment.
    /// </summary>
    private sealed record PreflightMatch(
        DanteRolePreflightResult Result,
        int? DeviceIndex = null,
        RoleAssignment? Assignment = null)
    {
        public DanteRolePreflightStatus Status => Result.Status;

        public static PreflightMatch Matched(
            PresetDevice role,
            DantePresetMatchPriority priority,
            IndexedDevice selected,
            RoleAssignment assignment) =>
            new(
                new DanteRolePreflightResult(
                    role,
                    DanteRolePreflightStatus.Matched,
                    priority,
                    new[] { selected.Device },
                    assignment),
                selected.Index,
                assignment);

        public static PreflightMatch Ambiguous(
            PresetDevice role,
            DantePresetMatchPriority priority,
            IReadOnlyList<NetworkDeviceInfo> candidates) =>
            new(
                new DanteRolePreflightResult(
                    role,
                    DanteRolePreflightStatus.Ambiguous,
                    priority,
                    candidates,
                    FailureReason: DanteRolePreflightFailureReason.AmbiguousCandidates,
                    FailureMessage: $"Priority {priority} matched multiple available devices."));

        /// <summary>
        /// Unmatched results carry priority None, because no priority produced a usable device.
        /// </summary>
        public static PreflightMatch Unmatched(
            PresetDevice role,
            DanteRolePreflightFailureReason reason,
            IReadOnlyList<NetworkDeviceInfo> candidates) =>
            new(
                new DanteRolePreflightResult(
                    role,
                    DanteRolePreflightStatus.Unmatched,
                    DantePresetMatchPriority.None,
                    candidates,
                    FailureReason: reason,
                    FailureMessage: reason == DanteRolePreflightFailureReason.CandidateAlreadyAssigned
                        ? "All matching devices were already assigned to an earlier role."
                        : "No unique available device matched this role."));
    }
}
