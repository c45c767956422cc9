/*
 * Tunable settings for the core; AddDanteCore creates one instance, runs the caller's configure
 * callback on it, and registers it as a singleton.
 */
using System.Collections.Generic;

namespace Dante.Core;

public sealed class DanteCoreOptions
{
    public const int DefaultMaxDeviceHandles = 128;
    public const int DefaultRequestPoolLimit = 1024;

    public int MaxDeviceHandles { get; set; } = DefaultMaxDeviceHandles;

    public int RequestPoolLimit { get; set; } = DefaultRequestPoolLimit;

    /// <summary>
    /// Get-only, so rename timeouts are changed in place on this same instance, which is also
    /// registered on its own.
    /// </summary>
    public DanteDeviceRenameOptions DeviceRename { get; } = new();

    public TimeSpan DeviceRenameReconciliationWindow { get; set; } = TimeSpan.FromSeconds(10);

    public IReadOnlyList<uint> InterfaceIndices { get; set; } = Array.Empty<uint>();
}
