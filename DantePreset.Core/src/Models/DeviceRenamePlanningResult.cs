/*
 * Holds a rename plan with the issues found while building it, and the options that bound how
 * temporary names are generated.
 */
using DantePreset.Core.Formatting;

namespace DantePreset.Core.Models;

public sealed class DeviceRenamePlanningResult
{
    internal DeviceRenamePlanningResult(
        DeviceRenamePlan plan,
        IEnumerable<DeviceRenamePlanningIssue> issues)
    {
        Plan = plan;
        // ToArray copies the sequence, so later changes to the caller's collection do not alter
        // this result.
        Issues = Array.AsReadOnly(issues.ToArray());
    }

    public DeviceRenamePlan Plan { get; }
    public IReadOnlyList<DeviceRenamePlanningIssue> Issues { get; }
    /// <summary>
    /// The result is valid only when a plan exists and no issue was recorded; a single issue makes
    /// it invalid.
    /// </summary>
    public bool IsValid => Plan is not null && Issues.Count == 0;
}

public sealed record DeviceRenamePlannerOptions
{
    public string TemporaryNamePrefix { get; init; } = DeviceNameFormatter.DefaultNamePrefix;
    public int TemporaryIdentitySuffixLength { get; init; } = 8;
    public int MaxTemporaryNameAttempts { get; init; } = 1000;
}
