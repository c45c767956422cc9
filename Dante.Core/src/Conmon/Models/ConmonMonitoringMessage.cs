/*
 * Converts a native Conmon monitoring message into an immutable managed record. Numeric codes are
 * cast to enums, the fixed-length ANSI name buffers are decoded into strings, and the body is
 * copied into a managed byte array, so the record no longer depends on native memory once it is
 * returned.
 */
using System;
using Dante.Core.Interop;

namespace Dante.Core.Conmon.Models;

/// <summary>Decoded Conmon/Audinate monitoring packet.</summary>
/// <param name="Payload">
/// At most the first 1448 bytes of the Audinate body, copied out of native memory;
/// never longer than <c>BodySize</c>.
/// </param>
public sealed record ConmonMonitoringMessage(
    ConmonChannelType ChannelType,
    ConmonChannelDirection ChannelDirection,
    ConmonMessageClass MessageClass,
    ushort BodySize,
    ushort AudinateVersion,
    ushort AudinateType,
    uint ProcessId,
    string InstanceId,
    string DeviceName,
    byte[] Payload)
{
    internal static unsafe ConmonMonitoringMessage FromNative(in NativeDanteApi.DanteWrapperConmonMessageNative native)
    {
        // The inline buffers are pinned so their pointers stay valid while the strings are decoded
        // and the payload is copied.
        fixed (byte* instancePtr = native.InstanceId)
        fixed (byte* deviceNamePtr = native.DeviceName)
        fixed (byte* payloadPtr = native.Payload)
        {
            // BodySize is capped at the native buffer size, so a reported size larger than the
            // buffer never reads past it.
            int copyLen = Math.Min((int)native.BodySize, NativeDanteApi.DanteWrapperConmonMaxBodySize);
            byte[] payload = new byte[copyLen];
            // A BodySize of zero yields an empty array and skips the copy.
            if (copyLen > 0)
                new ReadOnlySpan<byte>(payloadPtr, copyLen).CopyTo(payload);

            // Enum casts do not validate, so codes the enums do not define pass through unchanged.
            return new ConmonMonitoringMessage(
                ChannelType:        (ConmonChannelType)native.ChannelType,
                ChannelDirection:   (ConmonChannelDirection)native.ChannelDirection,
                MessageClass:       (ConmonMessageClass)native.MessageClass,
                BodySize:           native.BodySize,
                AudinateVersion:    native.AudinateVersion,
                AudinateType:       native.AudinateType,
                ProcessId:          native.ProcessId,
                InstanceId:         NativeStringDecoder.DecodeAnsi(instancePtr, NativeDanteApi.DanteWrapperConmonInstanceIdLength),
                DeviceName:         NativeStringDecoder.DecodeAnsi(deviceNamePtr, NativeDanteApi.DanteWrapperConmonDeviceNameLength),
                Payload:            payload);
        }
    }
}
