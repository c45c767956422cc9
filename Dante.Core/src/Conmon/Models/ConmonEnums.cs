namespace Dante.Core.Conmon.Models;

/// <summary>
/// ConMon channel; the numbers are the native channel codes.
/// </summary>
public enum ConmonChannelType : ushort
{
    Status = 2,
    Monitoring = 8
}

public enum ConmonChannelDirection : ushort
{
    Rx = 1
}

/// <summary>
/// Message class of a monitoring message; the native code is passed through unnamed.
/// </summary>
public enum ConmonMessageClass : ushort
{
}

/// <summary>
/// Receive status reported in a subscription change; native codes are passed through.
/// </summary>
public enum ConmonRxStatus : ushort
{
    Unknown = 0
}

/// <summary>
/// Connection state of the ConMon client; the native code is passed through.
/// </summary>
public enum ConmonClientState
{
}

/// <summary>
/// Event bits of the native event callback.
/// </summary>
[Flags]
public enum ConmonClientEventFlags : uint
{
    RemoteReadyChanged = 0x20
}

/// <summary>
/// Interface statistics capability bits; the native bits are passed through.
/// </summary>
[Flags]
public enum ConmonIfStatsCapability : uint
{
}

/// <summary>
/// The ConMon request an operation result answers.
/// </summary>
public enum ConmonOperationKind
{
    RegisterMonitoring,
    SubscribeGlobal,
    Subscribe,
    SendAudinateQuery
}

/// <summary>
/// Audinate message types of the queries sent through ConmonListenerSession.SendAudinateQuery;
/// the native library answers each through its identity, interface-status or if-stats callback.
/// </summary>
public enum ConmonQueryMessageType : ushort
{
    InterfaceStatus = 0x13,
    DeviceIdentity = 0x20,
    IfStats = 0x40
}
