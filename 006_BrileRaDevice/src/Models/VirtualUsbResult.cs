namespace BrileRa.Device.Models;

/// <summary>
/// Result of a VirtualUsbServerApp command.
/// </summary>
public sealed class VirtualUsbResult
{
    /// <summary>True when the command was sent successfully; false on transport/send failure.</summary>
    public bool IsSuccess { get; init; } = true;
}
