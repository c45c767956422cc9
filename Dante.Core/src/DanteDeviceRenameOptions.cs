/*
 * Timeout and poll-interval settings for device renames, reached through
 * DanteCoreOptions.DeviceRename and registered as its own singleton so it can be resolved
 * directly.
 */
namespace Dante.Core;

public sealed class DanteDeviceRenameOptions
{
    public TimeSpan CurrentDeviceActiveTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan CallbackTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan RediscoveryTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ReopenTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(100);
}
