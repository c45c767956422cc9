namespace Dante.Core;

/// <summary>
/// Timeouts and poll interval bound the stages of a device rename; registered as its own singleton
/// alongside the parent options.
/// </summary>
public sealed class DanteDeviceRenameOptions
{
    public System.TimeSpan CurrentDeviceActiveTimeout { get; set; } = System.TimeSpan.FromSeconds(10);
    public System.TimeSpan CallbackTimeout { get; set; } = System.TimeSpan.FromSeconds(10);
    public System.TimeSpan RediscoveryTimeout { get; set; } = System.TimeSpan.FromSeconds(30);
    public System.TimeSpan ReopenTimeout { get; set; } = System.TimeSpan.FromSeconds(30);
    public System.TimeSpan PollInterval { get; set; } = System.TimeSpan.FromMilliseconds(100);
}
