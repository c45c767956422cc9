/*
 * Works out an ordered list of device renames so every target device reaches its desired name
 * without two devices holding the same name at any moment. Validate gathers every problem first,
 * and any problem means no plan is returned. Otherwise, intents whose names already match become
 * no-ops. The rest are grouped into components, where one device wants a name another target
 * currently holds. Each component is ordered greedily, and a temporary name breaks a cycle when no
 * move is free. One set of reserved names is shared across all components, so no temporary name is
 * handed out twice in a plan.
 */
using DantePreset.Core.Models;
namespace DantePreset.Core.Services;
public sealed class DeviceRenamePlanner : IDeviceRenamePlanner
{
    /// <summary>
    /// Names are compared ignoring case everywhere, so "Amp-1" and "AMP-1" count as the same name
    /// for duplicate checks, occupancy and no-op detection.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;
    private static readonly IEqualityComparer<PresetInstanceId> IdentityComparer = PresetInstanceId.Comparer;
    private readonly DeviceRenamePlannerOptions _options;
    public DeviceRenamePlanner(DeviceRenamePlannerOptions? options = null)
    {
        // A null argument means default options are used; ValidateOptions then throws here, so a
        // bad prefix or a non-positive count fails at construction rather than during planning.
        _options = options ?? new DeviceRenamePlannerOptions();
        ValidateOptions(_options);
    }
    public DeviceRenamePlanningResult CreatePlan(IReadOnlyList<DeviceRenameIntent> intents, IReadOnlyList<DeviceNameOccupancy> authoritativeDevices)
        => CreatePlanCore(intents, authoritativeDevices, validateCapabilities: true);
    /// <summary>
    /// The preflight plan skips only the CanRename check; every other validation and the ordering
    /// run exactly as in CreatePlan.
    /// </summary>
    public DeviceRenamePlanningResult CreatePreflightPlan(IReadOnlyList<DeviceRenameIntent> intents, IReadOnlyList<DeviceNameOccupancy> authoritativeDevices)
        => CreatePlanCore(intents, authoritativeDevices, validateCapabilities: false);
    private DeviceRenamePlanningResult CreatePlanCore(
        IReadOnlyList<DeviceRenameIntent> intents,
        IReadOnlyList<DeviceNameOccupancy> authoritativeDevices,
        bool validateCapabilities)
    {
        ArgumentNullException.ThrowIfNull(intents);
        ArgumentNullException.ThrowIfNull(authoritativeDevices);
        // Copying to arrays means the whole run works on one snapshot of the caller's lists.
        var intentList = intents.ToArray();
        var authoritativeList = authoritativeDevices.ToArray();
        var issues = Validate(intentList, authoritativeList, validateCapabilities);
        // All validation issues are returned together with a null plan, rather than stopping at
        // the first one.
        if (issues.Count > 0)
        {
            return new DeviceRenamePlanningResult(null, issues);
        }
        // An intent such as "amp-1" to "AMP-1" is a no-op under the case-insensitive comparer and
        // gets no step.
        var noOps = intentList.Where(intent => NameComparer.Equals(intent.CurrentName, intent.DesiredName)).ToArray();
        var movers = intentList.Where(intent => !NameComparer.Equals(intent.CurrentName, intent.DesiredName)).ToArray();
        if (movers.Length == 0)
        {
            return new DeviceRenamePlanningResult(
                new DeviceRenamePlan(Array.Empty<DeviceRenameComponent>(), noOps),
                Array.Empty<DeviceRenamePlanningIssue>());
        }
        // All intents are passed so the name lookup can see every target's current name, but edges
        // are only built between movers.
        var components = FindComponents(movers, intentList);
        // Every network name plus every current and desired name is reserved, so a generated
        // temporary name can never equal any of them; TryCreateTemporaryName adds each name it
        // hands out to this set.
        var reservedNames = new HashSet<string>(NameComparer);
        foreach (var device in authoritativeList)
        {
            reservedNames.Add(device.Name);
        }
        foreach (var intent in intentList)
        {
            reservedNames.Add(intent.CurrentName);
            reservedNames.Add(intent.DesiredName);
        }
        var plannedComponents = new List<DeviceRenameComponent>(components.Count);
        for (var index = 0; index < components.Count; index++)
        {
            // Component ids start at 1.
            var component = PlanComponent(
                index + 1,
                components[index],
                intentList,
                authoritativeList,
                reservedNames,
                out var componentIssue);
            // The first component that fails aborts the whole plan, and steps already built for
            // earlier components are discarded.
            if (componentIssue is not null)
            {
                return new DeviceRenamePlanningResult(null, new[] { componentIssue });
            }
            plannedComponents.Add(component!);
        }
        return new DeviceRenamePlanningResult(new DeviceRenamePlan(plannedComponents, noOps), Array.Empty<DeviceRenamePlanningIssue>());
    }
    private static List<DeviceRenamePlanningIssue> Validate(
        IReadOnlyList<DeviceRenameIntent> intents,
        IReadOnlyList<DeviceNameOccupancy> authoritativeDevices,
        bool validateCapabilities)
    {
        var issues = new List<DeviceRenamePlanningIssue>();
        // Checks are independent, so one intent can produce several issues, for example offline
        // and with an invalid desired name.
        foreach (var intent in intents)
        {
            if (intent.InstanceId is null)
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.MissingIdentity,
                    $"Role '{intent.RoleName}' has no stable device identity.",
                    RoleName: intent.RoleName));
            }
            if (string.IsNullOrWhiteSpace(intent.CurrentName))
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.MissingCurrentName,
                    $"Role '{intent.RoleName}' has no authoritative current device name.",
                    intent.InstanceId,
                    RoleName: intent.RoleName));
            }
            if (!DanteDeviceNameValidator.IsValid(intent.DesiredName))
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.InvalidDesiredName,
                    $"'{intent.DesiredName}' is not a valid Dante device name.",
                    intent.InstanceId,
                    intent.DesiredName,
                    RoleName: intent.RoleName));
            }
            // The offline check applies to no-ops too, so an offline device blocks the plan even
            // when its name would not change.
            if (!intent.IsOnline)
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.DeviceOffline,
                    $"Device '{intent.CurrentName}' is offline.",
                    intent.InstanceId,
                    intent.CurrentName,
                    RoleName: intent.RoleName));
            }
            // A device that cannot rename is only an error if its name actually has to change.
            if (validateCapabilities
                && !intent.CanRename
                && !NameComparer.Equals(intent.CurrentName, intent.DesiredName))
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.DeviceCannotRename,
                    $"Device '{intent.CurrentName}' does not support rename.",
                    intent.InstanceId,
                    intent.CurrentName,
                    RoleName: intent.RoleName));
            }
        }
        // Each member of a duplicate group gets its own issue, so three intents sharing an
        // identity yield three issues.
        foreach (var duplicateIdentity in intents
                     .Where(intent => intent.InstanceId is not null)
                     .GroupBy(intent => intent.InstanceId!, IdentityComparer)
                     .Where(group => group.Count() > 1))
        {
            foreach (var intent in duplicateIdentity)
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.DuplicateTargetIdentity,
                    $"Stable identity '{FormatIdentity(duplicateIdentity.Key!)}' is assigned more than once.",
                    duplicateIdentity.Key,
                    RoleName: intent.RoleName));
            }
        }
        // Blank current names are left out here because they were already reported as
        // MissingCurrentName.
        foreach (var duplicateCurrent in intents.Where(intent => !string.IsNullOrWhiteSpace(intent.CurrentName))
                                                .GroupBy(intent => intent.CurrentName, NameComparer)
                                                .Where(group => group.Count() > 1))
        {
            foreach (var intent in duplicateCurrent)
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.DuplicateCurrentName,
                    $"Current device name '{duplicateCurrent.Key}' identifies more than one target.",
                    intent.InstanceId,
                    duplicateCurrent.Key,
                    RoleName: intent.RoleName));
            }
        }
        // Only null or empty desired names are left out; a whitespace-only name still takes part
        // in grouping.
        foreach (var duplicateDesired in intents.Where(intent => !string.IsNullOrEmpty(intent.DesiredName))
                                               .GroupBy(intent => intent.DesiredName, NameComparer)
                                               .Where(group => group.Count() > 1))
        {
            foreach (var intent in duplicateDesired)
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.DuplicateFinalName,
                    $"Final device name '{duplicateDesired.Key}' is requested more than once.",
                    intent.InstanceId,
                    duplicateDesired.Key,
                    RoleName: intent.RoleName));
            }
        }
        // A network device that is itself a target does not block another target's desired name,
        // since the ordering can move it out of the way first.
        var targetIdentities = new HashSet<PresetInstanceId>(
            intents.Where(intent => intent.InstanceId is not null)
                   .Select(intent => intent.InstanceId!),
            IdentityComparer);
        foreach (var intent in intents.Where(intent => DanteDeviceNameValidator.IsValid(intent.DesiredName)))
        {
            // An occupant counts as external when it has no identity or its identity is not among
            // the targets.
            var externalOccupant = authoritativeDevices.FirstOrDefault(device =>
                NameComparer.Equals(device.Name, intent.DesiredName)
                && (device.InstanceId is null || !targetIdentities.Contains(device.InstanceId)));
            if (externalOccupant is not null)
            {
                issues.Add(new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.FinalNameOccupiedByExternalDevice,
                    $"Final device name '{intent.DesiredName}' is occupied by a non-target device.",
                    intent.InstanceId,
                    intent.DesiredName,
                    externalOccupant.Name,
                    intent.RoleName));
            }
        }
        return issues;
    }
    private static List<DeviceRenameIntent[]> FindComponents(IReadOnlyList<DeviceRenameIntent> movers, IReadOnlyList<DeviceRenameIntent> allIntents)
    {
        // Validation has already rejected blank and duplicate current names, so this dictionary's
        // keys are unique.
        var currentNameToIntent = allIntents.ToDictionary(intent => intent.CurrentName, intent => intent, NameComparer);
        var graph = movers.ToDictionary(intent => intent, _ => new List<DeviceRenameIntent>());
        foreach (var intent in movers)
        {
            // An edge is added only when the holder of the desired name is also a mover, and it
            // goes both ways, so a chain where A wants B's name and B wants C's name becomes one
            // component {A, B, C}.
            if (currentNameToIntent.TryGetValue(intent.DesiredName, out var occupant)
                && graph.ContainsKey(occupant))
            {
                graph[intent].Add(occupant);
                graph[occupant].Add(intent);
            }
        }
        var result = new List<DeviceRenameIntent[]>();
        var visited = new HashSet<DeviceRenameIntent>();
        // Breadth-first search; visited is shared across starts, so each mover lands in exactly
        // one component.
        foreach (var start in movers)
        {
            if (!visited.Add(start))
            {
                continue;
            }
            var componentMembers = new HashSet<DeviceRenameIntent> { start };
            var queue = new Queue<DeviceRenameIntent>();
            queue.Enqueue(start);
            while (queue.TryDequeue(out var current))
            {
                foreach (var adjacent in graph[current])
                {
                    if (visited.Add(adjacent))
                    {
                        componentMembers.Add(adjacent);
                        queue.Enqueue(adjacent);
                    }
                }
            }
            // Members are emitted in the movers' input order, which fixes the order PlanComponent
            // tries them in.
            result.Add(movers.Where(componentMembers.Contains).ToArray());
        }
        return result;
    }
    private DeviceRenameComponent? PlanComponent(
        int componentId,
        IReadOnlyList<DeviceRenameIntent> component,
        IReadOnlyList<DeviceRenameIntent> allIntents,
        IReadOnlyList<DeviceNameOccupancy> authoritativeDevices,
        HashSet<string> reservedNames,
        out DeviceRenamePlanningIssue? issue)
    {
        issue = null;
        var steps = new List<DeviceRenameStep>();
        var remaining = component.ToList();
        // Tracks each member's name as steps are applied, so a device moved to a temporary name
        // later renames from that name.
        var currentNames = component.ToDictionary(intent => intent, intent => intent.CurrentName);
        // Occupancy is rebuilt for each component from the starting names of all targets and
        // network devices.
        var occupiedNames = BuildOccupiedNames(allIntents, authoritativeDevices);
        void Apply(DeviceRenameIntent intent, string destination, DeviceRenameStepKind kind)
        {
            var source = currentNames[intent];
            steps.Add(new DeviceRenameStep(intent.InstanceId!, source, destination, kind));
            // The source name is freed only if this device is its recorded holder, then the
            // destination is marked as held by this device.
            if (occupiedNames.TryGetValue(source, out var occupant) && IdentityComparer.Equals(occupant, intent.InstanceId))
            {
                occupiedNames.Remove(source);
            }
            occupiedNames[destination] = intent.InstanceId!;
            currentNames[intent] = destination;
        }
        while (remaining.Count > 0)
        {
            // A member is ready when its desired name is free or already recorded as its own. For
            // A "x"→"y" and B "y"→"z", B goes first because "z" is free, which frees "y" for A.
            var ready = remaining.FirstOrDefault(intent =>
            {
                if (!occupiedNames.TryGetValue(intent.DesiredName, out var occupant))
                {
                    return true;
                }
                return IdentityComparer.Equals(occupant, intent.InstanceId);
            });
            if (ready is not null)
            {
                Apply(ready, ready.DesiredName, DeviceRenameStepKind.Final);
                remaining.Remove(ready);
                continue;
            }
            // No member is ready, so the names form a cycle. For A "x"→"y" and B "y"→"x", A moves
            // to a temporary name, B then takes "x", and A, still in remaining, later takes "y".
            var invalidated = remaining[0];
            var temporaryName = TryCreateTemporaryName(invalidated.InstanceId!, reservedNames);
            if (temporaryName is null)
            {
                issue = new DeviceRenamePlanningIssue(
                    DeviceRenamePlanningIssueCode.TemporaryNameExhausted,
                    $"Could not reserve a temporary name for '{invalidated.CurrentName}'.",
                    invalidated.InstanceId,
                    invalidated.CurrentName,
                    RoleName: invalidated.RoleName);
                return null;
            }
            Apply(invalidated, temporaryName, DeviceRenameStepKind.CycleBreak);
        }
        return new DeviceRenameComponent(componentId, steps);
    }
    private static Dictionary<string, PresetInstanceId> BuildOccupiedNames(
        IReadOnlyList<DeviceRenameIntent> intents,
        IReadOnlyList<DeviceNameOccupancy> authoritativeDevices)
    {
        // The target loop runs second, so a target's identity overwrites any network entry for the
        // same name.
        var result = new Dictionary<string, PresetInstanceId>(NameComparer);
        foreach (var device in authoritativeDevices)
        {
            result[device.Name] = device.InstanceId!;
        }
        foreach (var intent in intents)
        {
            result[intent.CurrentName] = intent.InstanceId!;
        }
        return result;
    }
    private string? TryCreateTemporaryName(PresetInstanceId identity, HashSet<string> reservedNames)
    {
        // Keeps only ASCII letters and digits of DeviceId; if none remain, ProcessId in hex with
        // at least four digits is used instead.
        var safeIdentity = new string(identity.DeviceId.Where(char.IsAsciiLetterOrDigit).ToArray());
        if (safeIdentity.Length == 0)
        {
            safeIdentity = identity.ProcessId.ToString("X4");
        }
        // Takes the last characters, uppercased. DeviceId "00:1d:c1:0a:3f:7e" with a suffix length
        // of 4 gives "3F7E", and with prefix "TMP" the first candidate is "TMP-3F7E-1".
        var suffixLength = Math.Min(safeIdentity.Length, _options.TemporaryIdentitySuffixLength);
        var suffix = safeIdentity[^suffixLength..].ToUpperInvariant();
        for (var attempt = 1; attempt <= _options.MaxTemporaryNameAttempts; attempt++)
        {
            var candidate = $"{_options.TemporaryNamePrefix}-{suffix}-{attempt}";
            // Overlong candidates are shortened by dropping leading suffix characters; the trimmed
            // suffix is kept for later attempts. If the suffix is too short to absorb the
            // overflow, this attempt is skipped.
            if (candidate.Length > DanteDeviceNameValidator.MaximumLength)
            {
                var overflow = candidate.Length - DanteDeviceNameValidator.MaximumLength;
                if (suffix.Length <= overflow)
                {
                    continue;
                }
                suffix = suffix[overflow..];
                candidate = $"{_options.TemporaryNamePrefix}-{suffix}-{attempt}";
            }
            // Add both checks and reserves the name, so a candidate is returned at most once
            // across all components of a plan.
            if (DanteDeviceNameValidator.IsValid(candidate) && reservedNames.Add(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
    private static void ValidateOptions(DeviceRenamePlannerOptions options)
    {
        // The prefix must itself pass the device-name validator, since every temporary name starts
        // with it.
        if (!DanteDeviceNameValidator.IsValid(options.TemporaryNamePrefix))
        {
            throw new ArgumentException("The temporary-name prefix must be a valid Dante name fragment.", nameof(options));
        }
        if (options.TemporaryIdentitySuffixLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "TemporaryIdentitySuffixLength must be positive.");
        }
        if (options.MaxTemporaryNameAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxTemporaryNameAttempts must be positive.");
        }
    }
    private static string FormatIdentity(PresetInstanceId identity)
        => $"{identity.DeviceId}:{identity.ProcessId}";
}
