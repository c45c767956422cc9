using System;
using System.Collections.Concurrent;
using System.Reactive.Subjects;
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
    /// <summary>
    /// The configure callback runs immediately, before any registration, so the options it sets are
    /// the ones captured below.
    /// </summary>
    public static IServiceCollection AddDanteCore(this IServiceCollection services, Action<DanteCoreOptions>? configure = null)
    {
        var options = new DanteCoreOptions();
        configure?.Invoke(options);

        services.AddSingleton(options);
        services.AddSingleton(options.DeviceRename);

        // All four proxies share this single dispatcher, so every native call is marshalled onto
        // the same event-loop thread as DapiNew.
        services.AddSingleton<IDanteNativeDispatcher, DanteNativeDispatcher>();
        services.AddSingleton<NativeDapiApiImpl>();
        services.AddSingleton<NativeBrowsingApiImpl>();
        services.AddSingleton<NativeConmonApiImpl>();
        services.AddSingleton<NativeRoutingApiImpl>();

        // Callers receive a proxy rather than the raw implementation; the concrete Impl is
        // registered separately so the proxy can wrap it.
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
        services.AddSingleton<Dante.Core.Conmon.ConmonListenerSession>();
        services.AddSingleton<DanteDeviceFactory>();
        // The pool is created here with the limit read at registration time; it is not re-read
        // from the options afterwards.
        services.AddSingleton(new RoutingRequestPool(options.RequestPoolLimit));
        services.AddSingleton<IDanteDiscoveryService, DanteDiscoveryService>();
        // UseDanteCoreAsync only awaits InitializeAsync when this resolves to DanteRoutingService;
        // another implementation skips initialization.
        services.AddSingleton<IDanteRoutingService, DanteRoutingService>();
        services.AddSingleton<IDanteDeviceRenameService, DanteDeviceRenameService>();
        services.AddSingleton<Dante.Core.Services.IConmonIdentityQueryClient, Dante.Core.Services.ConmonListenerIdentityQueryClient>();
        services.AddSingleton<Dante.Core.Services.IConmonDeviceIdentityService, Dante.Core.Services.ConmonDeviceIdentityService>();
        services.AddSingleton<Dante.Core.Services.IConmonInterfaceQueryClient, Dante.Core.Services.ConmonListenerInterfaceQueryClient>();
        services.AddSingleton<Dante.Core.Services.IConmonInterfaceStatusService, Dante.Core.Services.ConmonInterfaceStatusService>();
        services.AddSingleton<Dante.Core.Services.IConmonIfStatsQueryClient, Dante.Core.Services.ConmonListenerIfStatsQueryClient>();
        services.AddSingleton<Dante.Core.DeviceInfo.IDeviceInfoService, Dante.Core.DeviceInfo.DeviceInfoService>();
        services.AddSingleton<IDanteFacade, DanteFacade>();

        // Telemetry parser, transmit signal service and device catalog
        services.AddSingleton<Dante.Core.Conmon.IConmonTelemetryParser, Dante.Core.Conmon.ConmonTelemetryParser>();
        services.AddSingleton<ITransmitSignalService, TransmitSignalService>();
        services.AddSingleton<IDeviceCatalog, DeviceCatalog>();

        return services;
    }
}
