using System.Runtime.InteropServices;
using Dante.Core.Interop;

namespace Dante.Core.Conmon;

// Native ConMon client callbacks. All are Cdecl and, like the browse callbacks, are fired only
// from the native event-loop step. Structs arrive by pointer (in); the change array as a pointer.

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConmonConnectionStateChangedCallback(nint client);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConmonEventCallback(nint client, uint flags);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConmonResponseCallback(nint client, nint requestId, int result);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConmonMonitoringMessageCallback(nint client, in NativeDanteApi.DanteWrapperConmonMessageNative message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConmonSubscriptionsChangedCallback(nint client, uint count, nint changes);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConmonDeviceIdentityCallback(nint client, in NativeDanteApi.DanteWrapperConmonDeviceIdentityNative identity);
