namespace Dante.Core.Services;

/// <summary>
/// Classifies the device's external-source status indicator.
///
///   0x0000         None
///   0x0001-0x00FF  Ok
///   0x0100-0x01FF  Unknown
///   0x0200 and up  Problem
/// </summary>
public static class ExtStatusClassifier
{
    public const ushort ReadyMin = 0x0001;
    public const ushort UnknownMin = 0x0100;
    public const ushort FailureMin = 0x0200;

    /// <summary>
    /// The checks go from the highest threshold down. For example, 0x0150 is Unknown and 0x0200 is
    /// Problem.
    /// </summary>
    public static VideoSignalState Classify(ushort extStatus)
    {
        if (extStatus == 0)
            return VideoSignalState.None;

        if (extStatus >= FailureMin)
            return VideoSignalState.Problem;

        if (extStatus >= UnknownMin)
            return VideoSignalState.Unknown;

        return VideoSignalState.Ok;
    }
}
