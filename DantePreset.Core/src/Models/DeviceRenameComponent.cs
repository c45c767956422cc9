/*
 * Bundles rename steps into numbered components and gathers them into a single plan, which also
 * keeps the intents that need no rename.
 */
namespace DantePreset.Core.Models;

/// <summary>把 Dante rename 的跨 component 约束建模为独立 component。</summary>
public sealed class DeviceRenameComponent
{
    internal DeviceRenameComponent(int id, IEnumerable<DeviceRenameStep> steps)
    {
        Id = id;
        Steps = Array.AsReadOnly(steps.ToArray());
    }

    public int Id { get; }

    public IReadOnlyList<DeviceRenameStep> Steps { get; }
}

/// <summary>
/// 预览后可反复应用的一次性 rename 计划；Components 可用于调度，Steps 保留单体设备顺序。
/// </summary>
public sealed class DeviceRenamePlan
{
    internal DeviceRenamePlan(IEnumerable<DeviceRenameComponent> components, IEnumerable<DeviceRenameIntent> noOpIntents)
    {
        Components = Array.AsReadOnly(components.ToArray());
        NoOpIntents = Array.AsReadOnly(noOpIntents.ToArray());
        // Concatenates the steps in component order and keeps each component's own order;
        // components with two steps and one step give three steps, the first two from the first
        // component.
        Steps = Array.AsReadOnly(Components.SelectMany(component => component.Steps).ToArray());
    }

    public IReadOnlyList<DeviceRenameComponent> Components { get; }

    public IReadOnlyList<DeviceRenameStep> Steps { get; }

    /// <summary>
    /// These intents add no entries to Steps.
    /// </summary>
    public IReadOnlyList<DeviceRenameIntent> NoOpIntents { get; }
}
