/*
 * Converts a native subscription-change struct into a managed record. The channel type and receive
 * status are cast to enums, and the two fixed-length ANSI buffers are decoded into strings.
 */
using Dante.Core.Interop;

namespace Dante.Core.Conmon.Models;

public sealed record ConmonSubscriptionChange(
    ConmonChannelType ChannelType,
    ConmonRxStatus RxStatus,
    ushort ConnectionsAvailable,
    ushort ConnectionsActive,
    string DeviceName,
    string InstanceId)
{
    internal static unsafe ConmonSubscriptionChange FromNative(in NativeDanteApi.DanteWrapperConmonSubscriptionChangeNative native)
    {
        // Both buffers stay pinned only while they are decoded, and the returned record holds
        // managed strings.
        fixed (byte* deviceNamePtr = native.DeviceName)
        fixed (byte* instancePtr = native.InstanceId)
        {
            return new ConmonSubscriptionChange(
                ChannelType:          (ConmonChannelType)native.ChannelType,
                RxStatus:             (ConmonRxStatus)native.RxStatus,
                ConnectionsAvailable: native.ConnectionsAvailable,
                ConnectionsActive:    native.ConnectionsActive,
                DeviceName:           NativeStringDecoder.DecodeAnsi(deviceNamePtr, NativeDanteApi.DanteWrapperConmonDeviceNameLength),
                InstanceId:           NativeStringDecoder.DecodeAnsi(instancePtr, NativeDanteApi.DanteWrapperConmonInstanceIdLength));
        }
    }
}
