/*
 * Declares the managed entry points into the native DanteWrapper library through P/Invoke, with no
 * managed logic of its own. Every import uses the Cdecl convention, passes native objects as nint
 * handles, and sends strings as ANSI text. Results come back as int codes, out parameters or raw
 * pointers. Handles chain into one another: a browse yields a network and its devices, a DR
 * devices set opens device handles, and a device yields channels, flows and media devices. Flow
 * configs are created, filled, then committed or discarded, and asynchronous calls take a response
 * function pointer and write a request id. The Pack=1 structs at the end mirror native layouts
 * byte for byte.
 */
using System.Runtime.InteropServices;

namespace Dante.Core.Interop;

/// <summary>
/// Every signature here must match the native export exactly. A wrong parameter type, width or
/// order is not caught by the compiler; it shows up only at run time as bad values or a crash.
/// Being internal, the class is reachable only from inside this assembly.
/// </summary>
internal static class NativeDanteApi
{
    /// <summary>
    /// Every DllImport below uses this name, so renaming the library needs only this change. The
    /// .NET runtime resolves it with its native library probing, trying platform forms such as
    /// DanteWrapper.dll or libDanteWrapper.so. The library is loaded on the first call that reaches
    /// any import.
    /// </summary>
    private const string DllName = "DanteWrapper";

    // Constants
    public const int DanteWrapperConmonInstanceIdLength = 64;
    /// <summary>
    /// Sizes the fixed DeviceName buffer in the interface status, ifstats, message and subscription
    /// change structs. Every later field offset in those structs depends on it, so it must equal
    /// the native array length. In DanteWrapperConmonInterfaceStatusNative, for example,
    /// NumInterfaces starts at byte 256 because of this value.
    /// </summary>
    public const int DanteWrapperConmonDeviceNameLength = 256;
    public const int DanteWrapperConmonDnsDomainNameLength = 256;
    /// <summary>
    /// Sizes the Payload buffer, the last field of DanteWrapperConmonMessageNative. With Pack=1
    /// that struct is 12 bytes of ushorts, 8 of uints, 64 + 256 of names and 1448 of payload, 1788
    /// bytes in all.
    /// </summary>
    public const int DanteWrapperConmonMaxBodySize = 1448;
    /// <summary>
    /// Sizes the ManufacturerId, ModelId and DeviceType buffers of the device identity struct.
    /// Being odd, it pushes every later field off four-byte boundaries, and Pack=1 keeps them
    /// exactly there instead of padding.
    /// </summary>
    public const int DanteWrapperConmonId64Length = 17;
    /// <summary>
    /// Sizes the four name buffers of the identity struct: DeviceName, ManufacturerName, ModelName
    /// and DeviceTypeString. Together with the other buffers that is 4 × 256 + 3 × 17 + 64 = 1139
    /// bytes before the first uint field.
    /// </summary>
    public const int DanteWrapperConmonIdentityNameLength = 256;
    /// <summary>
    /// Sizes only ModelVersion in the identity struct. Changing it shifts DeviceType,
    /// DeviceTypeString and all five trailing uints.
    /// </summary>
    public const int DanteWrapperConmonVersionLength = 64;

    // Callback delegates
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ConmonInterfaceStatusCallback(nint client, DanteWrapperConmonInterfaceStatusNative* status);

    /// <summary>
    /// Like the interface status delegate above, it is Cdecl so a pointer made from it with
    /// Marshal.GetFunctionPointerForDelegate matches the native convention. The stats arrive as a
    /// raw struct pointer, so the handler must be compiled unsafe. Setters take the function
    /// pointer as nint, so the managed delegate instance must stay referenced for as long as native
    /// code may call it; otherwise the garbage collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ConmonIfStatsCallback(nint client, DanteWrapperConmonIfStatsNative* stats);

    // ---- DAPI lifecycle ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dapi_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DapiNew();

    /// <summary>
    /// Takes no arguments and returns void, so a failure here cannot be seen by the caller.
    /// DapiNew, by contrast, reports an int.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dapi_delete", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DapiDelete();

    /// <summary>
    /// The timeout is a signed int of milliseconds. The call returns nothing, so a loop that calls
    /// it repeatedly has no result to test and must decide when to stop from its own state.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dapi_utils_step", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DapiUtilsStep(int timeoutMs);

    // ---- DNS-SD browse ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseNew(uint browseTypes, out nint outBrowse);

    /// <summary>
    /// The handle comes from the out parameter of DbBrowseNew. This call returns void, unlike
    /// DbBrowseStop, so any failure to release it is not visible here.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_delete", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DbBrowseDelete(nint browse);

    /// <summary>
    /// Separate from DbBrowseDelete, so a browse handle can be stopped and still exist. Its int
    /// result is the native status, passed back unchanged.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_stop", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseStop(nint browse);

    /// <summary>
    /// The config goes by ref, so the marshaller passes the address of the caller's struct and the
    /// native side fills it in place. DbBrowseStartConfig takes the same struct by ref, which
    /// allows filling defaults, adjusting fields, then starting.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_config_init_defaults", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseConfigInitDefaults(nint browse, ref DanteWrapperBrowseConfig cfg);

    /// <summary>
    /// Takes the browse handle and the same config by ref, so any values the native side writes
    /// back land in the caller's copy.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_start_config", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseStartConfig(nint browse, ref DanteWrapperBrowseConfig cfg);

    /// <summary>
    /// Needs only the browse handle; the int result is returned unchanged.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_rediscover", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseRediscover(nint browse);

    /// <summary>
    /// The fn argument is a raw function pointer. The delegate it was made from has to stay
    /// referenced by managed code while the browse can still call it. The node, network and SDP
    /// setters all share this shape and return nothing.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_set_node_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DbBrowseSetNodeChangedCallback(nint browse, nint fn);

    /// <summary>
    /// Same shape as the node callback setter. The native side decides the signature it calls, so
    /// the delegate behind fn must match it exactly.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_set_network_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DbBrowseSetNetworkChangedCallback(nint browse, nint fn);

    /// <summary>
    /// Returns void, so nothing here reports whether the pointer was accepted.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_set_sdp_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DbBrowseSetSdpChangedCallback(nint browse, nint fn);

    /// <summary>
    /// Returns a handle rather than a status code. DbBrowseNetworkGetNumDevices and
    /// DbBrowseNetworkDeviceAtIndex take this network handle, not the browse.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_get_network", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DbBrowseGetNetwork(nint browse);

    /// <summary>
    /// The device count comes back as a signed int, the same type DbBrowseNetworkDeviceAtIndex
    /// takes for its index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_network_get_num_devices", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseNetworkGetNumDevices(nint network);

    /// <summary>
    /// Returns the device handle directly rather than through an out parameter and status, so the
    /// returned value is the only signal of a bad index.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_network_device_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DbBrowseNetworkDeviceAtIndex(nint network, int index);

    /// <summary>
    /// The info struct is an out parameter, so the marshaller passes the address of the caller's
    /// storage and the caller gets whatever the native side wrote. The call returns void, so there
    /// is no status to check first.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_device_get_info", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DbBrowseDeviceGetInfo(nint device, out DanteDeviceInfoNative info);

    /// <summary>
    /// The name is marshalled as a null-terminated string. On Windows it is converted with the
    /// system ANSI code page and on other platforms as UTF-8, so on Windows characters outside that
    /// code page do not survive. DbBrowseDeviceReconfirmByHandle takes a device handle instead.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_device_reconfirm", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DbBrowseDeviceReconfirm(nint browse, string name);

    /// <summary>
    /// Takes a device handle alone, without the browse or a name.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_device_reconfirm_handle", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseDeviceReconfirmByHandle(nint device);

    /// <summary>
    /// Has the same browse-and-name shape as reconfirm and relookup; the three differ only in the
    /// native entry point they reach.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_device_reresolve", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DbBrowseDeviceReresolve(nint browse, string name);

    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_device_relookup", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DbBrowseDeviceRelookup(nint browse, string name);

    /// <summary>
    /// The seconds value is unsigned, so a negative count cannot be passed. Zero goes through as
    /// is, and its meaning rests with the native side.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_db_browse_set_allow_disappear_seconds", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DbBrowseSetAllowDisappearSeconds(nint browse, uint seconds);

    // ---- Conmon Client ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_new", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ConmonClientNew(string clientName, out nint client);

    /// <summary>
    /// Releases the handle written by ConmonClientNew's out parameter. It returns an int status,
    /// unlike DbBrowseDelete and DrDeviceClose, which return void.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_delete", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientDelete(nint client);

    /// <summary>
    /// Stores an opaque pointer-sized value on the client that ConmonClientGetContext reads back. A
    /// GCHandle converted with GCHandle.ToIntPtr is a common value, so that a callback receiving
    /// only the client handle can find its managed owner. Such a GCHandle must be freed from
    /// managed code, since native code cannot free it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_context", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetContext(nint client, nint context);

    /// <summary>
    /// Returns the value last stored by ConmonClientSetContext, which is the route from a client
    /// handle inside a callback back to managed state.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_get_context", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ConmonClientGetContext(nint client);

    /// <summary>
    /// The state comes back as a raw int with no managed enum applied here, so the meaning of each
    /// value is defined natively.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_get_state", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientGetState(nint client);

    /// <summary>
    /// Returns a C int rather than a marshalled bool, so no bool conversion happens at the
    /// boundary. The caller compares the value itself, as with the other is_ and has_ imports in
    /// this class.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_is_local_ready", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientIsLocalReady(nint client);

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_is_remote_ready", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientIsRemoteReady(nint client);

    /// <summary>
    /// Declared as nint rather than string on purpose. A string return would make the marshaller
    /// free the native buffer with CoTaskMemFree. As declared, nothing is copied or freed;
    /// Marshal.PtrToStringAnsi reads the text and returns null for a zero pointer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_get_dante_device_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ConmonClientGetDanteDeviceName(nint client);

    /// <summary>
    /// Uses the same pointer-return pattern as the device name getter, with the same reading rules.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_get_dns_domain_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ConmonClientGetDnsDomainName(nint client);

    /// <summary>
    /// Fills the 46-byte Pack=1 networks struct declared below, which has room for exactly two
    /// network records next to its NumNetworks count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_get_networks", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientGetNetworks(nint client, out DanteWrapperConmonNetworksNative networks);

    /// <summary>
    /// Connect and disconnect each take only the client handle and return an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_auto_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientAutoConnect(nint client);

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_disconnect", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientDisconnect(nint client);

    /// <summary>
    /// Like every nint callback setter in this class, the pointer usually comes from
    /// Marshal.GetFunctionPointerForDelegate. That delegate must be kept in a field for as long as
    /// the client can call it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_connection_state_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetConnectionStateChangedCallback(nint client, nint fnPtr);

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_event_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetEventCallback(nint client, nint fnPtr);

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_subscriptions_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetSubscriptionsChangedCallback(nint client, nint fnPtr);

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_device_identity_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetDeviceIdentityCallback(nint client, nint fnPtr);

    /// <summary>
    /// Takes two separate function pointers, resultFnPtr and monitoringFnPtr, plus a request id
    /// written to an out parameter. channelType and channelDirection are ushorts, the same width as
    /// the ChannelType and ChannelDirection fields of DanteWrapperConmonMessageNative.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_register_monitoring_messages", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientRegisterMonitoringMessages(nint client, nint resultFnPtr, out nint requestId,
        ushort channelType, ushort channelDirection, nint monitoringFnPtr);

    /// <summary>
    /// Adds a device name to the request shape of the registration call, marshalled as ANSI.
    /// channelType is the same ushort width as ChannelType in the subscription change struct.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_subscribe", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ConmonClientSubscribe(nint client, nint resultFnPtr, out nint requestId,
        ushort channelType, string deviceName);

    /// <summary>
    /// The variant without a device name; otherwise the same result pointer, request id and channel
    /// type.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_subscribe_global", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonClientSubscribeGlobal(nint client, nint resultFnPtr, out nint requestId, ushort channelType);

    /// <summary>
    /// messageType is a ushort like the AudinateType field of the message struct. Note that the
    /// device name comes before the message type here.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_send_audinate_query", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ConmonClientSendAudinateQuery(nint client, nint resultFnPtr, out nint requestId,
        string deviceName, ushort messageType);

    /// <summary>
    /// ConmonInterfaceStatusCallback above has the matching shape, a client handle and a pointer to
    /// DanteWrapperConmonInterfaceStatusNative. A pointer made from that delegate fits this setter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_interface_status_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetInterfaceStatusCallback(nint client, nint fnPtr);

    /// <summary>
    /// ConmonIfStatsCallback above has the matching shape, with a pointer to
    /// DanteWrapperConmonIfStatsNative.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_client_set_ifstats_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ConmonClientSetIfStatsCallback(nint client, nint fnPtr);

    // ---- Conmon Telemetry ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_conmon_telemetry_get_signal_presence", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ConmonTelemetryGetSignalPresence(byte[] body, ushort bodyLen,
        out ushort seqNum, ref ushort ntx, byte[] tx, ref ushort nrx, byte[] rx);

    // ---- DR Devices ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_new_dapi", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDevicesNewDapi(out nint devices);

    /// <summary>
    /// Releases the set written by DrDevicesNewDapi's out parameter and returns an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_delete", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDevicesDelete(nint devices);

    /// <summary>
    /// Applies to the whole devices set rather than to one device. The count is unsigned.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_set_num_handles", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDevicesSetNumHandles(nint devices, uint num);

    /// <summary>
    /// Returns a uint rather than an int status like its neighbours, so its result is a number from
    /// the native side, not a success code.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_set_request_limit", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DrDevicesSetRequestLimit(nint devices, uint limit);

    /// <summary>
    /// Takes no value and returns nothing, so nothing reports whether it took effect.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_set_media_aware", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDevicesSetMediaAware(nint devices);

    /// <summary>
    /// Registered on the devices set rather than on a single device, unlike
    /// DrDeviceSetChangedCallback.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_set_sockets_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDevicesSetSocketsChangedCallback(nint devices, nint fn);

    /// <summary>
    /// Also set on the devices set; the same rule about keeping the source delegate alive applies.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_devices_set_event_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDevicesSetEventCallback(nint devices, nint fn);

    // ---- DR Device Open ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_config_new", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint DrDeviceOpenConfigNew(string name);

    /// <summary>
    /// Frees a config made by DrDeviceOpenConfigNew. DrDeviceOpenWithConfig takes that config by
    /// handle, so the config has to be opened with before it is freed.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_config_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceOpenConfigFree(nint config);

    /// <summary>
    /// This and the next two calls share danteIdx as their first value after the config. They
    /// differ only in how the interface is picked: an OS index, a name, or an address and port.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_config_enable_interface_by_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceOpenConfigEnableInterfaceByIndex(nint config, uint danteIdx, uint osIdx);

    /// <summary>
    /// The interface name is marshalled as ANSI, like every string parameter in this class.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_config_enable_interface_by_name", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void DrDeviceOpenConfigEnableInterfaceByName(nint config, uint danteIdx, string name);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_config_enable_address", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceOpenConfigEnableAddress(nint config, uint danteIdx, uint addr, ushort port);

    /// <summary>
    /// Takes an int flag rather than a bool, so the caller passes the integer itself.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_config_force_local", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceOpenConfigForceLocal(nint config, int isLocal);

    /// <summary>
    /// Opens a device from a config built with the calls above. The device handle comes back
    /// through the out parameter, and the int return is the status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_with_config", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceOpenWithConfig(nint devices, nint config, out nint device);

    /// <summary>
    /// Takes only the devices set, with no name, address or port.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_local", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceOpenLocal(nint devices, out nint device);

    /// <summary>
    /// Same as DrDeviceOpenLocal but with an explicit 16-bit port.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_local_on_port", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceOpenLocalOnPort(nint devices, ushort port, out nint device);

    /// <summary>
    /// Opens by device name, marshalled as ANSI.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_remote", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DrDeviceOpenRemote(nint devices, string name, out nint device);

    /// <summary>
    /// The uint array is blittable, so it is pinned and passed as a pointer to its first element,
    /// and count travels separately. count must not exceed addrs.Length, or the native side reads
    /// past the array. For new uint[2], count is 2.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_addresses", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceOpenAddresses(nint devices, uint[] addrs, int count, out nint device);

    /// <summary>
    /// Opens by a 32-bit unsigned domain id rather than by name or address.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_open_domain_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceOpenDomainId(nint devices, uint domainId, out nint device);

    // ---- DR Device Handle ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_close", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceClose(nint device);

    /// <summary>
    /// Takes a device handle and a request id of the kind written by the out requestId parameters
    /// of the control calls below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_cancel_request", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceCancelRequest(nint device, nint requestId);

    /// <summary>
    /// Uses the same device-and-request-id pair as cancel but returns void, so it reports no
    /// result.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_clear_request_context", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceClearRequestContext(nint device, nint requestId);

    /// <summary>
    /// Returns the state as a raw int with no enum mapping here.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_state", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceGetState(nint device);

    /// <summary>
    /// The five name getters here share one shape: each returns a pointer to native text, read with
    /// Marshal.PtrToStringAnsi, which gives null for a zero pointer. The marshaller neither copies
    /// nor frees it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetName(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_actual_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetActualName(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_advertised_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetAdvertisedName(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_default_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetDefaultName(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_connect_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetConnectName(nint device);

    /// <summary>
    /// Returns an int flag rather than a marshalled bool.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_is_local", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceIsLocal(nint device);

    /// <summary>
    /// The error comes back as an int, while the matching action getter below returns a pointer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_error_state_error", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceGetErrorStateError(nint device);

    /// <summary>
    /// Returns a pointer, not a number, so it is read like the name getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_error_state_action", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetErrorStateAction(nint device);

    /// <summary>
    /// Reports success separately from the value: the int return is a status and the flags arrive
    /// through the out parameter, so both need reading.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_status_flags", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceGetStatusFlags(nint device, out uint flags);

    /// <summary>
    /// The interface, TX channel and RX channel counts are ushorts, matching the ushort index taken
    /// by DrDeviceTxChannelAtIndex and DrDeviceRxChannelAtIndex.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_num_interfaces", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceNumInterfaces(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_num_tx_channels", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceNumTxChannels(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_num_rx_channels", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceNumRxChannels(nint device);

    /// <summary>
    /// Unlike the count getters, the maximum comes through an out ushort with an int status, as do
    /// the RX flow and TX label maxima below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_max_tx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceMaxTxFlows(nint device, out ushort outMax);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_max_rx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceMaxRxFlows(nint device, out ushort outMax);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_max_tx_labels", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceMaxTxLabels(nint device, out ushort outMax);

    /// <summary>
    /// Latency is a uint and the matching fpp getter returns a ushort. DrDeviceSetTxPerformanceUs
    /// takes the same two widths together.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_tx_latency_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DrDeviceGetTxLatencyUs(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_tx_fpp", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceGetTxFpp(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_rx_latency_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DrDeviceGetRxLatencyUs(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_rx_fpp", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceGetRxFpp(nint device);

    /// <summary>
    /// Both this and the getter below return int flags rather than bools.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_has_network_loopback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceHasNetworkLoopback(nint device);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_network_loopback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceGetNetworkLoopback(nint device);

    /// <summary>
    /// mediaType has the same uint width used by the channel media type getters and
    /// DrMediaDeviceForMediaType.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_is_media_type_supported", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceIsMediaTypeSupported(nint device, uint mediaType);

    /// <summary>
    /// Returns a status as the int result and the answer as an out int flag.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_can_rename", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceCanRename(nint device, out int outCanRename);

    /// <summary>
    /// Both arrays are pinned and passed as raw pointers with one shared count sent by reference,
    /// so native code can read the value given and overwrite it. hosts and ports each need at least
    /// count elements; with count = 2 that is two of each.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_addresses", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceGetAddresses(nint device, uint[] hosts, ushort[] ports, ref uint count);

    /// <summary>
    /// Registered per device, unlike the sockets and event callbacks on the devices set.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_changed_callback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceSetChangedCallback(nint device, nint fn);

    /// <summary>
    /// Works like the client context: an opaque pointer-sized value, often a GCHandle converted
    /// with GCHandle.ToIntPtr, that DrDeviceGetContext returns.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_context", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceSetContext(nint device, nint context);

    /// <summary>
    /// Returns the value last stored with DrDeviceSetContext.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_context", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceGetContext(nint device);

    // ---- DR Device Control ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_ping", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDevicePing(nint device, nint responseFn, out nint requestId);

    /// <summary>
    /// The control calls from here on share one shape: a response function pointer in, an int
    /// status back, and a request id written to an out nint. RoutingResponseCallback below takes a
    /// device, a request id and an int result, which fits that shape.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_query_capabilities", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceQueryCapabilities(nint device, nint responseFn, out nint requestId);

    /// <summary>
    /// component is a plain int, the same type used by the stale checks and marks below.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_update_component", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceUpdateComponent(nint device, nint responseFn, int component, out nint requestId);

    /// <summary>
    /// Parameter order varies between these calls: here the response function comes before the
    /// name, while in DrDeviceSetLockdown it follows the value. Each call site must follow its own
    /// declaration.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_rename", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DrDeviceRename(nint device, nint responseFn, string name, out nint requestId);

    /// <summary>
    /// Takes no value besides the response function; the clear call below has the same shape.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_store_config", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceStoreConfig(nint device, nint responseFn, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_clear_config", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceClearConfig(nint device, nint responseFn, out nint requestId);

    /// <summary>
    /// The lockdown value is an int flag placed before the response function.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_lockdown", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetLockdown(nint device, int lockdown, nint responseFn, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_network_loopback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetNetworkLoopback(nint device, int loopback, nint responseFn, out nint requestId);

    /// <summary>
    /// The TX, RX and unicast performance setters all take a uint latency and a ushort fpp, in that
    /// order, before the response function.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_tx_performance_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetTxPerformanceUs(nint device, uint latency, ushort fpp, nint responseFn, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_rx_performance_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetRxPerformanceUs(nint device, uint latency, ushort fpp, nint responseFn, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_unicast_performance_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetUnicastPerformanceUs(nint device, uint latency, ushort fpp, nint responseFn, out nint requestId);

    /// <summary>
    /// Takes a uint delay placed before the response function.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_tx_audio_delay", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetTxAudioDelay(nint device, uint delay, nint responseFn, out nint requestId);

    /// <summary>
    /// The prefix is a 32-bit unsigned value passed as is.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_set_aes67_prefix", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceSetAes67Prefix(nint device, uint prefix, nint responseFn, out nint requestId);

    /// <summary>
    /// Returns an int flag for one component; the two mark calls below return nothing.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_is_component_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceIsComponentStale(nint device, int component);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_mark_component_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceMarkComponentStale(nint device, int component);

    /// <summary>
    /// Takes only the device and marks every component at once, with no result.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_mark_all_components_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrDeviceMarkAllComponentsStale(nint device);

    // ---- TX Channel ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_tx_channel_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceTxChannelAtIndex(nint device, ushort index);

    /// <summary>
    /// The id is read from the channel handle itself and is a separate value from the ushort index
    /// used to fetch that handle; nothing here states that the two are equal.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrTxChannelGetId(nint tx);

    /// <summary>
    /// The name and default name both come back as native text pointers, read as with the device
    /// name getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrTxChannelGetName(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_default_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrTxChannelGetDefaultName(nint tx);

    /// <summary>
    /// The stale, muted and enabled checks all return int flags.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_is_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelIsStale(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_is_muted", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelIsMuted(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_is_enabled", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelIsEnabled(nint tx);

    /// <summary>
    /// A signed 16-bit value, so negative levels fit. DrTxChannelSetSignalReflevel takes the same
    /// short width.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_signal_reflevel", CallingConvention = CallingConvention.Cdecl)]
    public static extern short DrTxChannelGetSignalReflevel(nint tx);

    /// <summary>
    /// The media type comes back as a uint, while the abbreviation below comes back as a text
    /// pointer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_media_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DrTxChannelGetMediaType(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_media_type_abbrev", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrTxChannelGetMediaTypeAbbrev(nint tx);

    /// <summary>
    /// The format string, ext status string and encryption string are all native text pointers read
    /// like the name getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_format_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrTxChannelGetFormatString(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_display_group_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrTxChannelGetDisplayGroupId(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_ext_status_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrTxChannelGetExtStatusString(nint tx);

    /// <summary>
    /// The numeric ext status is a ushort, separate from its string form above.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_ext_status", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrTxChannelGetExtStatus(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_is_read_only", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelIsReadOnly(nint tx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_get_encryption_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrTxChannelGetEncryptionString(nint tx);

    /// <summary>
    /// The name is marshalled as ANSI. As with the device control calls, the response function
    /// precedes the value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_set_name", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DrTxChannelSetName(nint tx, nint responseFn, string name, out nint requestId);

    /// <summary>
    /// The flag is an int placed after the response function, unlike DrDeviceSetLockdown, where it
    /// comes before it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_set_muted", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelSetMuted(nint tx, nint responseFn, int muted, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_set_enabled", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelSetEnabled(nint tx, nint responseFn, int enabled, out nint requestId);

    /// <summary>
    /// The level is a short in the same signed width the getter returns.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_channel_set_signal_reflevel", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxChannelSetSignalReflevel(nint tx, nint responseFn, short dbu, out nint requestId);

    // ---- RX Channel ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_rx_channel_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrDeviceRxChannelAtIndex(nint device, ushort index);

    /// <summary>
    /// The RX channel getters mirror the TX ones: a ushort id, text pointers for names and strings,
    /// and int flags.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrRxChannelGetId(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetName(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_default_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetDefaultName(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_is_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxChannelIsStale(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_is_muted", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxChannelIsMuted(nint rx);

    /// <summary>
    /// The subscription, its channel and its device are three separate pointers, each fetched with
    /// its own call.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_subscription", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetSubscription(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_subscription_channel", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetSubscriptionChannel(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_subscription_device", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetSubscriptionDevice(nint rx);

    /// <summary>
    /// Status comes back as a single byte, while the status string below is a separate text
    /// pointer.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_status", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte DrRxChannelGetStatus(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_media_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DrRxChannelGetMediaType(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_media_type_abbrev", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetMediaTypeAbbrev(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_format_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetFormatString(nint rx);

    /// <summary>
    /// The subscription latency is a uint, the same width as the device latency getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_subscription_latency_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DrRxChannelGetSubscriptionLatencyUs(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_signal_reflevel", CallingConvention = CallingConvention.Cdecl)]
    public static extern short DrRxChannelGetSignalReflevel(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_display_group_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrRxChannelGetDisplayGroupId(nint rx);

    /// <summary>
    /// Returned as a byte here, while ConnectionsAvailable and ConnectionsActive in
    /// DanteWrapperConmonSubscriptionChangeNative are ushorts. Values from the two sources need
    /// widening before they are compared.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_connections_available", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte DrRxChannelGetConnectionsAvailable(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_connections_active", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte DrRxChannelGetConnectionsActive(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_status_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetStatusString(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_ext_status_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetExtStatusString(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_proc_status_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetProcStatusString(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_is_read_only", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxChannelIsReadOnly(nint rx);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_get_encryption_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrRxChannelGetEncryptionString(nint rx);

    /// <summary>
    /// Needs both the device handle and the RX channel handle. The flow id comes through an out
    /// ushort, with an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_get_rx_flow_id_for_channel", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceGetRxFlowIdForChannel(nint device, nint rx, out ushort outFlowId);

    /// <summary>
    /// Both the device name and the channel name are marshalled as ANSI, and the request id comes
    /// last.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_subscribe", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DrRxChannelSubscribe(nint rx, nint responseFn,
        string deviceName, string channelName, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_set_name", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DrRxChannelSetName(nint rx, nint responseFn, string name, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_channel_set_muted", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxChannelSetMuted(nint rx, nint responseFn, int muted, out nint requestId);

    // ---- TX Flow ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_num_tx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceNumTxFlows(nint device);

    /// <summary>
    /// Unlike channels, a flow comes back through an out parameter with an int status.
    /// DrTxFlowRelease takes a flow handle of this kind.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_tx_flow_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceTxFlowAtIndex(nint device, ushort index, out nint outFlow);

    /// <summary>
    /// Each TX flow getter returns an int status with its value in an out parameter, so the value
    /// is read only when the status allows.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_get_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowGetId(nint flow, out ushort outId);

    /// <summary>
    /// The name arrives as an out text pointer, read like the other native strings.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_get_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowGetName(nint flow, out nint outName);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_get_latency_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowGetLatencyUs(nint flow, out uint outLatency);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_get_fpp", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowGetFpp(nint flow, out ushort outFpp);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_num_slots", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowNumSlots(nint flow, out ushort outSlots);

    /// <summary>
    /// Takes a ushort slot, the same width DrTxFlowNumSlots reports.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_channel_at_slot", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowChannelAtSlot(nint flow, ushort slot, out nint outChannel);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_num_interfaces", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowNumInterfaces(nint flow, out ushort outCount);

    /// <summary>
    /// Takes a ushort index, the same width DrTxFlowNumInterfaces reports. It returns a 32-bit host
    /// and a 16-bit port, like DrDeviceOpenConfigEnableAddress.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_address_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowAddressAtIndex(nint flow, ushort idx, out uint outHost, out ushort outPort);

    /// <summary>
    /// Takes only the flow handle and returns an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_release", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowRelease(nint flow);

    /// <summary>
    /// Starts an edit. The config is filled with AddChannel, SetName, SetLatencyUs, SetFpp and
    /// SetEncoding, then finished by DrTxFlowConfigCommit, which takes the device again with a
    /// response function, or by DrTxFlowConfigDiscard.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigNew(nint device, ushort id, ushort numSlots, out nint outConfig);

    /// <summary>
    /// Produces a config from an existing flow rather than from a device and id, for the same
    /// commit-or-discard path.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_replace_channels", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowReplaceChannels(nint flow, out nint outConfig);

    /// <summary>
    /// Takes a TX channel handle and a ushort slot, the same width as numSlots given when the
    /// config was created.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_add_channel", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigAddChannel(nint config, nint txChannel, ushort slot);

    /// <summary>
    /// The name is marshalled as ANSI; each config setter returns an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_set_name", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int DrTxFlowConfigSetName(nint config, string name);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_set_latency_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigSetLatencyUs(nint config, uint latency);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_set_fpp", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigSetFpp(nint config, ushort fpp);

    /// <summary>
    /// The encoding is a uint passed through unchanged.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_set_encoding", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigSetEncoding(nint config, uint encoding);

    /// <summary>
    /// Needs the device as well as the config, plus a response function and request id like the
    /// other control calls.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_commit", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigCommit(nint device, nint config, nint responseFn, out nint requestId);

    /// <summary>
    /// Takes only the config and returns an int status, with no response function.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_config_discard", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowConfigDiscard(nint config);

    /// <summary>
    /// Takes the device, the flow and a response function, so deletion is a request with an id.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_delete", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowDelete(nint device, nint flow, nint responseFn, out nint requestId);

    /// <summary>
    /// Clears every TX flow on the device in one request.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_delete_all_tx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceDeleteAllTxFlows(nint device, nint responseFn, out nint requestId);

    // ---- RX Flow ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_num_rx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrDeviceNumRxFlows(nint device);

    /// <summary>
    /// Mirrors the TX side: the flow comes through an out parameter with an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_rx_flow_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceRxFlowAtIndex(nint device, ushort index, out nint outFlow);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_get_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowGetId(nint flow, out ushort outId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_get_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowGetName(nint flow, out nint outName);

    /// <summary>
    /// Multicast is reported as an out int flag next to the int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_is_multicast", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowIsMulticast(nint flow, out int outMulticast);

    /// <summary>
    /// The TX device name and TX flow name come back as out text pointers.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_get_tx_device_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowGetTxDeviceName(nint flow, out nint outName);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_get_tx_flow_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowGetTxFlowName(nint flow, out nint outName);

    /// <summary>
    /// The slot count is a ushort, like the TX flow slot count.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_num_slots", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowNumSlots(nint flow, out ushort outSlots);

    /// <summary>
    /// Takes the flow handle and returns an int status, like DrTxFlowRelease.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_release", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowRelease(nint flow);

    /// <summary>
    /// Takes a device, a ushort id and a slot count, and writes the config to an out parameter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_config_new_manual", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowConfigNewManual(nint device, ushort id, ushort numSlots, out nint outConfig);

    /// <summary>
    /// Latency is the only RX config setter declared here, a uint like the TX one.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_config_set_latency_us", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowConfigSetLatencyUs(nint config, uint latency);

    /// <summary>
    /// Commit needs the device again, a response function and a request id.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_config_commit", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowConfigCommit(nint device, nint config, nint responseFn, out nint requestId);

    /// <summary>
    /// Drops the config without a request and returns an int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_config_discard", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowConfigDiscard(nint config);

    /// <summary>
    /// Deletion is a request with a response function and id, as on the TX side.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_rx_flow_delete", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrRxFlowDelete(nint device, nint flow, nint responseFn, out nint requestId);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_delete_all_rx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceDeleteAllRxFlows(nint device, nint responseFn, out nint requestId);

    // ---- Batch operations ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_batch_config_subscribe", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceBatchConfigSubscribe(nint device, nint responseFn,
        ushort count, nint entries, out nint requestId);

    /// <summary>
    /// count is a ushort and the entries or labels are a raw nint. The caller therefore lays out
    /// the array in unmanaged memory, for example with Marshal.AllocHGlobal and
    /// Marshal.StructureToPtr, keeps it valid for the call, and frees it with Marshal.FreeHGlobal
    /// afterwards.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_batch_tx_label", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceBatchTxLabel(nint device, nint responseFn,
        ushort count, nint labels, out nint requestId);

    /// <summary>
    /// Uses the same count-and-pointer shape as the TX label batch.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_batch_rx_label", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceBatchRxLabel(nint device, nint responseFn,
        ushort count, nint labels, out nint requestId);

    /// <summary>
    /// The caller also owns the memory behind entries here.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_batch_config_txchannel_rename", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceBatchConfigTxChannelRename(nint device, nint responseFn,
        ushort count, nint entries, out nint requestId);

    /// <summary>
    /// Same shape as the TX channel rename batch.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_device_batch_config_rxchannel_rename", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrDeviceBatchConfigRxChannelRename(nint device, nint responseFn,
        ushort count, nint entries, out nint requestId);

    // ---- Media devices ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_for_media_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DrMediaDeviceForMediaType(nint device, uint mediaType);

    /// <summary>
    /// Takes the media device handle from DrMediaDeviceForMediaType and the same int component type
    /// as the device-level stale calls.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_is_component_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrMediaDeviceIsComponentStale(nint mediaDevice, int component);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_mark_component_stale", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DrMediaDeviceMarkComponentStale(nint mediaDevice, int component);

    /// <summary>
    /// TX and RX channel counts come back as ushorts directly, with no status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_num_tx_channels", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceNumTxChannels(nint mediaDevice);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_num_rx_channels", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceNumRxChannels(nint mediaDevice);

    /// <summary>
    /// Fetches by id rather than by index and returns an int status with the channel in an out
    /// parameter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_rx_channel_by_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrMediaDeviceRxChannelById(nint mediaDevice, ushort id, out nint channel);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_num_tx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceNumTxFlows(nint mediaDevice);

    /// <summary>
    /// Returns the maximum directly as a ushort, unlike DrDeviceMaxTxFlows, which uses an int
    /// status and an out value.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_max_tx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceMaxTxFlows(nint mediaDevice);

    /// <summary>
    /// Also returned directly as a ushort.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_max_tx_flow_slots", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceMaxTxFlowSlots(nint mediaDevice);

    /// <summary>
    /// The flow comes through an out parameter with an int status, as with DrDeviceTxFlowAtIndex.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_tx_flow_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrMediaDeviceTxFlowAtIndex(nint mediaDevice, ushort index, out nint outFlow);

    /// <summary>
    /// Looks a flow up by id rather than index, with the same status-and-out shape.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_tx_flow_by_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrMediaDeviceTxFlowById(nint mediaDevice, ushort id, out nint outFlow);

    /// <summary>
    /// Reports the flow's media type as an out uint, the width used for media types throughout.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_get_media_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowGetMediaType(nint flow, out uint outMediaType);

    /// <summary>
    /// Reports an out int flag next to the int status.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_tx_flow_is_manual", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrTxFlowIsManual(nint flow, out int outManual);

    /// <summary>
    /// Takes the media device rather than the device, with the same id, slot count and out config
    /// as DrTxFlowConfigNew.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_txflow_config_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DrMediaTxFlowConfigNew(nint mediaDevice, ushort id, ushort numSlots, out nint outConfig);

    /// <summary>
    /// The RX flow count and maximum are both returned directly as ushorts.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_num_rx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceNumRxFlows(nint mediaDevice);

    [DllImport(DllName, EntryPoint = "dante_wrapper_dr_media_device_max_rx_flows", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort DrMediaDeviceMaxRxFlows(nint mediaDevice);

    // ---- DDH (domain handler) ----

    [DllImport(DllName, EntryPoint = "dante_wrapper_dapi_get_domain_handler", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DapiGetDomainHandler();

    /// <summary>
    /// The handler comes from DapiGetDomainHandler, which takes no arguments. The count is a uint,
    /// matching the uint index of the name getter.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_ddh_num_available_domains", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint DdhNumAvailableDomains(nint handler);

    /// <summary>
    /// Returns a native text pointer, read like the other name getters.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_ddh_get_domain_name_at_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DdhGetDomainNameAtIndex(nint handler, uint index);

    /// <summary>
    /// LPStr marshals the name as a null-terminated ANSI string, the same treatment as the
    /// CharSet.Ansi parameters elsewhere.
    /// </summary>
    [DllImport(DllName, EntryPoint = "dante_wrapper_ddh_set_current_domain_by_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DdhSetCurrentDomainByName(nint handler,
        [MarshalAs(UnmanagedType.LPStr)] string name);

    /// <summary>
    /// Cdecl delegate with a device handle, a request id and an int result. A pointer made from it
    /// must keep the delegate instance referenced in a long-lived field, since native code can call
    /// it at any time after it was handed over.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RoutingResponseCallback(nint device, nint requestId, int result);

    /// <summary>
    /// mediaType and changeFlags are both uints; mediaType has the same width as the media type
    /// values elsewhere.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RoutingMediaChangedCallback(nint device,
        uint mediaType, uint changeFlags);

    // ---- Native struct definitions ----

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DanteWrapperConmonInterfaceInfoNative
    {
        /// <summary>
        /// Three uints and nothing else, so this struct is 12 bytes with or without packing.
        /// </summary>
        public uint IpAddress;
        public uint LinkSpeed;
        public uint Flags;
    }

    /// <summary>
    /// With Pack=1, DeviceName covers bytes 0 to 255, NumInterfaces starts at 256, Interface0 at
    /// 258 and Interface1 at 270, for 282 bytes in all. Default packing would move Interface0 to
    /// 260.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct DanteWrapperConmonInterfaceStatusNative
    {
        /// <summary>
        /// Fixed buffers need an unsafe struct. The bytes are raw, so reading text from them means
        /// stopping at a zero byte or at 256, whichever comes first.
        /// </summary>
        public fixed byte DeviceName[DanteWrapperConmonDeviceNameLength];
        public ushort NumInterfaces;
        /// <summary>
        /// The two records are separate fields because C# fixed buffers may only hold primitive
        /// types, not structs.
        /// </summary>
        public DanteWrapperConmonInterfaceInfoNative Interface0;
        public DanteWrapperConmonInterfaceInfoNative Interface1;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DanteWrapperConmonIfStatsLinkNative
    {
        /// <summary>
        /// Six uints, 24 bytes per link record.
        /// </summary>
        public uint LinkSpeed;
        public uint TxUtil;
        public uint RxUtil;
        public uint TxErrors;
        public uint RxErrors;
        public uint Flags;
    }

    /// <summary>
    /// With Pack=1, NumInterfaces starts at 256, Capabilities at 258, Interface0 at 262 and
    /// Interface1 at 286, for 310 bytes. Natural alignment would put Capabilities at 260 and make
    /// the struct 312 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct DanteWrapperConmonIfStatsNative
    {
        public fixed byte DeviceName[DanteWrapperConmonDeviceNameLength];
        public ushort NumInterfaces;
        public uint Capabilities;
        public DanteWrapperConmonIfStatsLinkNative Interface0;
        public DanteWrapperConmonIfStatsLinkNative Interface1;
    }

    /// <summary>
    /// With Pack=1 the eight byte buffers end at 1139, the five uints sit at 1139 to 1158, and the
    /// struct is 1159 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct DanteWrapperConmonDeviceIdentityNative
    {
        public fixed byte DeviceName[DanteWrapperConmonIdentityNameLength];
        public fixed byte ManufacturerId[DanteWrapperConmonId64Length];
        public fixed byte ManufacturerName[DanteWrapperConmonIdentityNameLength];
        public fixed byte ModelId[DanteWrapperConmonId64Length];
        public fixed byte ModelName[DanteWrapperConmonIdentityNameLength];
        public fixed byte ModelVersion[DanteWrapperConmonVersionLength];
        public fixed byte DeviceType[DanteWrapperConmonId64Length];
        public fixed byte DeviceTypeString[DanteWrapperConmonIdentityNameLength];
        /// <summary>
        /// Starts at byte 1139, not on a four-byte boundary, which is why Pack=1 matters here.
        /// </summary>
        public uint DanteFirmwareVersion;
        public uint DanteFirmwareVersionBuild;
        public uint PreferredLinkSpeed;
        public uint DanteSoftwareVersion;
        public uint DanteSoftwareVersionBuild;
    }

    /// <summary>
    /// The ushorts fill bytes 0 to 11 and the uints 12 to 19, so every field already falls on its
    /// natural boundary. The struct is 1788 bytes under either packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct DanteWrapperConmonMessageNative
    {
        public ushort ChannelType;
        public ushort ChannelDirection;
        public ushort MessageClass;
        /// <summary>
        /// A ushort can hold up to 65535 while Payload holds 1448 bytes, so a copy out of Payload
        /// is bounded by both numbers.
        /// </summary>
        public ushort BodySize;
        public ushort AudinateVersion;
        public ushort AudinateType;
        public uint EventFlags;
        public uint ProcessId;
        /// <summary>
        /// InstanceId starts at byte 20, DeviceName at 84 and Payload at 340.
        /// </summary>
        public fixed byte InstanceId[DanteWrapperConmonInstanceIdLength];
        public fixed byte DeviceName[DanteWrapperConmonDeviceNameLength];
        public fixed byte Payload[DanteWrapperConmonMaxBodySize];
    }

    /// <summary>
    /// With Pack=1, Flags is at 0, IsUp at 4, MacAddress at 8 to 13, LinkSpeed at 14 and IpAddress
    /// at 18, for 22 bytes. Natural alignment would move LinkSpeed to 16 and make the struct 24
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct DanteWrapperConmonNetworkNative
    {
        public uint Flags;
        public uint IsUp;
        public fixed byte MacAddress[6];
        public uint LinkSpeed;
        public uint IpAddress;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DanteWrapperConmonNetworksNative
    {
        /// <summary>
        /// NumNetworks is at 0, Network0 at 2 and Network1 at 24, for 46 bytes in all.
        /// </summary>
        public ushort NumNetworks;
        public DanteWrapperConmonNetworkNative Network0;
        public DanteWrapperConmonNetworkNative Network1;
    }

    /// <summary>
    /// Four ushorts take bytes 0 to 7, DeviceName 8 to 263 and InstanceId 264 to 327, for 328
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct DanteWrapperConmonSubscriptionChangeNative
    {
        public ushort ChannelType;
        public ushort RxStatus;
        /// <summary>
        /// These two counts are ushorts here but bytes in the RX channel getters.
        /// </summary>
        public ushort ConnectionsAvailable;
        public ushort ConnectionsActive;
        public fixed byte DeviceName[DanteWrapperConmonDeviceNameLength];
        public fixed byte InstanceId[DanteWrapperConmonInstanceIdLength];
    }
}
