/*
 * Registers the core as singletons. The options are built and configured once, at registration
 * time. Each native API interface resolves to a proxy that wraps its concrete implementation
 * together with the shared dispatcher, and the runtime, sessions and services are registered on
 * top of these. Apart from the options and the request pool, nothing is constructed here; the host
 * startup code resolves and starts the services in order.
 */
using System;
using Dante.Core.Browsing;
using Dante.Core.Conmon;
using Dante.Core.DeviceInfo;
using Dante.Core.Interop;
using Dante.Core.Routing;
using Dante.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Dante.Core;

public static class DanteServiceCollectionExtensions
{
    public static IServiceCollection AddDanteCore(this IServiceCollection services, Action<DanteCoreOptions>? configure = null)
    {
        var options = new DanteCoreOptions();
        // configure runs once, here, so the RequestPoolLimit read below already holds the caller's
        // value; with no callback, the defaults stay, e.g. 1024.
        configure?.Invoke(options);

        services.AddSingleton(options);
        // Registers the nested rename options as the same instance, so resolving either type
        // yields shared values.
        services.AddSingleton(options.DeviceRename);

        // One dispatcher per container; all four proxies below and the runtime's dispatcher-taking
        // constructor can resolve it.
        services.AddSingleton<IDanteNativeDispatcher, DanteNativeDispatcher>();
        // Concrete implementations are registered so the proxy factories below can resolve them.
        services.AddSingleton<NativeDapiApiImpl>();
        services.AddSingleton<NativeBrowsingApiImpl>();
        services.AddSingleton<NativeConmonApiImpl>();
        services.AddSingleton<NativeRoutingApiImpl>();

        // Resolving the interface yields the proxy built over the implementation and the
        // dispatcher, not the implementation itself.
        services.AddSingleton<INativeDapiApi>(sp => DispatchedNativeApiProxy<INativeDapiApi>.Create(
            sp.GetRequiredService<NativeDapiApiImpl>(),
            sp.GetRequiredService<IDanteNativeDispatcher>()));
        services.AddSingleton<INativeBrowsingApi>(sp => DispatchedNativeApiProxy<INativeBrowsingApi>.Create(
            sp.GetRequiredService<NativeBrowsingApiImpl>(),
            sp.GetRequiredService<IDanteNativeDispatcher>()));
        services.AddSingleton<INativeConmonApi>(sp => DispatchedNativeApiProxy<INativeConmonApi>.Create(
            sp.GetRequiredService<NativeConmonApiImpl>(),
            sp.GetRequiredService<IDanteNativeDispatcher>()));
        services.AddSingleton<INativeRoutingApi>(sp => DispatchedNativeApiProxy<INativeRoutingApi>.Create(
            sp.GetRequiredService<NativeRoutingApiImpl>(),
            sp.GetRequiredService<IDanteNativeDispatcher>()));

        services.AddSingleton<DanteRuntime>();
        services.AddSingleton<DanteBrowseSession>();
        services.AddSingleton<ConmonListenerSession>();
        services.AddSingleton<DanteDeviceFactory>();
        // Built eagerly from the limit configured at this point, whereas MaxDeviceHandles is read
        // from the options later, at host startup.
        services.AddSingleton(new RoutingRequestPool(options.RequestPoolLimit));
        services.AddSingleton<IDanteDiscoveryService, DanteDiscoveryService>();
        services.AddSingleton<IDanteRoutingService, DanteRoutingService>();
        services.AddSingleton<IDanteDeviceRenameService, DanteDeviceRenameService>();
        services.AddSingleton<IConmonIdentityQueryClient, ConmonListenerIdentityQueryClient>();
        services.AddSingleton<IConmonDeviceIdentityService, ConmonDeviceIdentityService>();
        services.AddSingleton<IConmonInterfaceQueryClient, ConmonListenerInterfaceQueryClient>();
        services.AddSingleton<IConmonInterfaceStatusService, ConmonInterfaceStatusService>();
        services.AddSingleton<IConmonIfStatsQueryClient, ConmonListenerIfStatsQueryClient>();
        services.AddSingleton<IDeviceInfoService, DeviceInfoService>();
        services.AddSingleton<IDanteFacade, DanteFacade>();

        // Telemetry parser, transmit signal service and device catalog
        services.AddSingleton<IConmonTelemetryParser, ConmonTelemetryParser>();
        services.AddSingleton<ITransmitSignalService, TransmitSignalService>();
        services.AddSingleton<IDeviceCatalog, DeviceCatalog>();

        return services;
    }
}
