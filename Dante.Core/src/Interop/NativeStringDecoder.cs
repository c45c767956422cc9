using System;
using System.Runtime.InteropServices;

namespace Dante.Core.Interop;

/// <summary>
/// Safely decodes null-terminated C strings using ANSI decoding.
/// </summary>
internal static class NativeStringDecoder
{
    /// <summary>
    /// Decodes a null-terminated C string from an <see cref="IntPtr"/> using ANSI decoding.
    /// Returns <see cref="string.Empty"/> if the pointer is zero.
    /// </summary>
    public static unsafe string DecodeAnsi(IntPtr buffer, int bufferLength)
    {
        // A zero pointer is handled here before the cast, so the byte* overload only ever receives
        // a real address from this path.
        if (buffer == IntPtr.Zero)
        {
            return string.Empty;
        }

        return DecodeAnsi((byte*)buffer, bufferLength);
    }

    /// <summary>
    /// Decodes a null-terminated C string using ANSI decoding.
    /// Returns <see cref="string.Empty"/> if the pointer is null or <paramref name="bufferLength"/> is not positive.
    /// </summary>
    public static unsafe string DecodeAnsi(byte* buffer, int bufferLength)
    {
        if (buffer == null || bufferLength <= 0)
        {
            return string.Empty;
        }

        var length = 0;
        // The scan stops at the first zero byte or at bufferLength, whichever comes first, so at
        // most bufferLength bytes are read. For example, bytes 41 42 00 43 with length 4 give
        // length 2.
        while (length < bufferLength && buffer[length] != 0)
        {
            ++length;
        }

        // An empty string also covers a buffer whose first byte is zero.
        if (length == 0)
        {
            return string.Empty;
        }

        // The explicit length lets a buffer with no terminator still decode without reading past
        // bufferLength. The null fallback keeps the result non-null.
        return Marshal.PtrToStringAnsi((IntPtr)buffer, length) ?? string.Empty;
    }
}
