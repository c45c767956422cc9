namespace Dante.Core;

/// <summary>
/// Lifecycle state of <see cref="DanteRuntime"/>; the default is Uninitialized.
/// </summary>
public enum RuntimeState
{
    Uninitialized,
    Running,
    Stopping,
    Stopped
}
