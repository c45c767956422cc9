namespace Dante.Core.Services;

/// <summary>
/// Signal level of a transmit channel: Red = clip, Green = signal, Grey = no signal.
/// </summary>
public enum AudioSignalLevel
{
    Red,
    Green,
    Grey
}
