using System.Net;
using System.Runtime.InteropServices;
using Dante.Core.Conmon;
using Dante.Core.Conmon.Models;
using Dante.Core.Interop;
using Dante.Core.Routing;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Services;

/// <summary>
/// Routing over the native dr_device API. Each discovered device is opened and monitored: its
/// change notices, and the subscription changes ConMon reports for it, refresh its channels and
/// subscriptions and raise the change events. The partial files hold the channels and labels, the
/// subscriptions, and the Tx flows.
/// </summary>
public sealed partial class DanteRoutingService : IDanteRoutingService, IDisposable
{
    /// <summary>
    /// How long a request waits for its reply, and a device for its active state.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ActivePollInterval = TimeSpan.FromMilliseconds(50);

    private readonly INativeRoutingApi _nativeApi;
    private readonly IDanteNativeDispatcher _dispatcher;
    private readonly DanteDeviceFactory _deviceFactory;
    private readonly RoutingRequestPool _requestPool;
    private readonly ConmonListenerSession _conmonSession;
    private readonly ILogger<DanteRoutingService> _logger;
    /// <summary>
    /// Monitored devices by name, compared without case; every access locks the dictionary.
    /// </summary>
    private readonly Dictionary<string, MonitoredDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    private IDisposable? _conmonSubscription;
    private volatile bool _shuttingDown;
    private int _disposed;

    public DanteRoutingService(
        INativeRoutingApi nativeApi,
        IDanteNativeDispatcher dispatcher,
        DanteDeviceFactory deviceFactory,
        RoutingRequestPool requestPool,
        ConmonListenerSession conmonSession,
        ILogger<DanteRoutingService> logger)
    {
        _nativeApi = nativeApi;
        _dispatcher = dispatcher;
        _deviceFactory = deviceFactory;
        _requestPool = requestPool;
        _conmonSession = conmonSession;
        _logger = logger;
    }

    /// <summary>
    /// Devices are opened in the native collection, so it must exist before discovery reports the
    /// first device. Starts the shared ConMon session on the status channel of every device, whose
    /// subscription changes (also those made by other controllers) refresh the device; without
    /// ConMon only the devices' own change notices do.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_deviceFactory.Handle == nint.Zero)
        {
            throw new InvalidOperationException("The device factory must be created before the routing service.");
        }

        _conmonSubscription = _conmonSession.SubscriptionChanges.Subscribe(change =>
        {
            if (ExternalSubscriptionSignal.TryCreate(change, out var signal) && TryGetDevice(signal.DeviceName) is { } device)
            {
                RefreshInBackground(device, SubscriptionHydrationSource.ExternalSignal);
            }
        });
        try
        {
            await _conmonSession.StartAsync(new ConmonListenerOptions { SubscribeAll = true }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (DanteException ex)
        {
            _logger.LogWarning(ex, "ConMon is unavailable; routing follows the devices' own change notices only.");
        }
    }

    /// <summary>
    /// Opens the device and reads its channels and subscriptions in the background; a device
    /// already monitored is left as it is.
    /// </summary>
    public void NotifyDeviceDiscovered(string deviceName)
    {
        if (_shuttingDown || TryGetDevice(deviceName) is not null)
        {
            return;
        }

        // Opened outside the lock, since the open waits for the dispatcher thread.
        var device = new DanteRoutingDevice(_nativeApi, _dispatcher, _requestPool, _deviceFactory.Handle, deviceName);
        device.Changed += () => RefreshInBackground(device, SubscriptionHydrationSource.DeviceChange);
        bool added;
        lock (_devices)
        {
            added = _devices.TryAdd(deviceName, new MonitoredDevice(device));
        }

        if (!added)
        {
            device.Dispose();
            return;
        }

        _logger.LogInformation("Monitoring routing device {DeviceName}", deviceName);
        RefreshInBackground(device, SubscriptionHydrationSource.Discovery);
    }

    public void RemoveMonitoredDevice(string deviceName)
    {
        MonitoredDevice? monitored;
        lock (_devices)
        {
            _devices.Remove(deviceName, out monitored);
        }

        _noDataDebouncer.Reset(deviceName);
        // Closed under the refresh gate, so no refresh is reading the device meanwhile.
        lock (_refreshGate)
        {
            monitored?.Device.Dispose();
        }
    }

    /// <summary>
    /// From here on discoveries and change notices are ignored.
    /// </summary>
    public void PrepareForShutdown()
    {
        _shuttingDown = true;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        PrepareForShutdown();
        _conmonSubscription?.Dispose();
        string[] names;
        lock (_devices)
        {
            names = _devices.Keys.ToArray();
        }

        foreach (var name in names)
        {
            RemoveMonitoredDevice(name);
        }
    }

    public Task<string?> GetDeviceDefaultNameAsync(string deviceName, CancellationToken cancellationToken = default) =>
        Task.FromResult(Read(deviceName, handle => NullIfEmpty(Text(_nativeApi.DrDeviceGetDefaultName(handle)))));

    public Task<IReadOnlyList<DanteDeviceAddress>> GetDeviceAddressesAsync(string deviceName, CancellationToken cancellationToken = default) =>
        Task.FromResult(Read<IReadOnlyList<DanteDeviceAddress>>(deviceName, ReadAddresses) ?? []);

    public Task<DeviceStatusFlags?> GetDeviceStatusFlagsAsync(string deviceName, CancellationToken cancellationToken = default) =>
        Task.FromResult(Read<DeviceStatusFlags?>(deviceName, handle =>
            _nativeApi.DrDeviceGetStatusFlags(handle, out var flags) == 0 ? (DeviceStatusFlags)flags : null));

    /// <summary>
    /// A latency of 0 means the device reports none.
    /// </summary>
    public Task<uint?> GetRxLatencyUsAsync(string deviceName, CancellationToken cancellationToken = default) =>
        Task.FromResult(Read<uint?>(deviceName, handle =>
            _nativeApi.DrDeviceGetRxLatencyUs(handle) is var latency and > 0 ? latency : null));

    private IReadOnlyList<DanteDeviceAddress>? ReadAddresses(nint handle)
    {
        // A device has at most a primary and a secondary interface; hosts come in network order.
        var hosts = new uint[2];
        var ports = new ushort[2];
        uint count = 2;
        if (_nativeApi.DrDeviceGetAddresses(handle, hosts, ports, ref count) != 0)
        {
            return null;
        }

        return Enumerable.Range(0, (int)Math.Min(count, 2u))
            .Select(i => new DanteDeviceAddress(new IPAddress(hosts[i]), ports[i]))
            .ToList();
    }

    /// <summary>
    /// Runs a read on the dispatcher for an active monitored device; default for any other name.
    /// </summary>
    private T? Read<T>(string deviceName, Func<nint, T?> read)
    {
        var device = TryGetDevice(deviceName);
        return device is { IsActive: true } ? _dispatcher.Invoke(() => read(device.Handle)) : default;
    }

    private DanteRoutingDevice? TryGetDevice(string deviceName)
    {
        lock (_devices)
        {
            return _devices.TryGetValue(deviceName, out var monitored) ? monitored.Device : null;
        }
    }

    private async Task<DanteRoutingDevice> GetActiveDeviceAsync(string deviceName, CancellationToken cancellationToken)
    {
        var device = TryGetDevice(deviceName)
            ?? throw new InvalidOperationException($"Device {deviceName} is not monitored.");
        if (!await device.WaitUntilActiveAsync(ResponseTimeout, ActivePollInterval, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException($"Device {deviceName} did not become active.");
        }

        return device;
    }

    private delegate int BatchCall(nint device, nint responseFn, ushort count, nint entries, out nint requestId);

    /// <summary>
    /// Sends one native batch request with the entries laid out as the native side reads them,
    /// and refreshes the device once it is accepted. Returns the failure, or null on success.
    /// </summary>
    private async Task<RoutingOperationResult?> SendBatchAsync<T>(
        string deviceName,
        string request,
        T[] entries,
        BatchCall call,
        CancellationToken cancellationToken)
        where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var buffer = Marshal.AllocHGlobal(size * Math.Max(entries.Length, 1));
        try
        {
            for (var i = 0; i < entries.Length; i++)
            {
                Marshal.StructureToPtr(entries[i], buffer + i * size, false);
            }

            return await SendAsync(
                deviceName,
                request,
                (nint handle, nint responseFn, out nint requestId) =>
                    call(handle, responseFn, (ushort)entries.Length, buffer, out requestId),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Sends one native request and refreshes the device once it is accepted. Returns the
    /// failure, or null on success.
    /// </summary>
    private async Task<RoutingOperationResult?> SendAsync(
        string deviceName,
        string request,
        DanteRoutingDevice.RequestStarter start,
        CancellationToken cancellationToken)
    {
        var device = TryGetDevice(deviceName);
        if (device is null)
        {
            return RoutingOperationResult.Fail($"Device {deviceName} is not monitored.");
        }

        try
        {
            var result = await device.RequestAsync(start, ResponseTimeout, cancellationToken).ConfigureAwait(false);
            if (result != 0)
            {
                return RoutingOperationResult.Fail($"{deviceName} refused the {request} (error {result}).", result);
            }
        }
        catch (TimeoutException)
        {
            return RoutingOperationResult.Fail($"{deviceName} did not answer the {request} in time.");
        }

        Refresh(device, SubscriptionHydrationSource.Routing);
        return null;
    }

    private static string Text(nint value) => NativeStringDecoder.DecodeAnsi(value, 256);

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// One monitored device and what was last read from it; the values are null until the
    /// first read and are written under the refresh gate.
    /// </summary>
    private sealed class MonitoredDevice(DanteRoutingDevice device)
    {
        public DanteRoutingDevice Device { get; } = device;
        public string? ChannelSignature { get; set; }
        public DeviceSubscriptionSnapshot? Subscriptions { get; set; }
        public (string TxFlows, string Info)? FlowSignatures { get; set; }
    }
}
