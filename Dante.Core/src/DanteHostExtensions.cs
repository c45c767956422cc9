using System;
using System.Threading.Tasks;
using Dante.Core.Services;
using Dante.Core.Routing;
using Dante.Core.Browsing;
using Dante.Core.Conmon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dante.Core;

public static class DanteHostExtensions
{
    /// <summary>Start Dante runtime and warm up services and resources.</summary>
    public static async Task UseDanteCoreAsync(this IHost host)
    {
        // Resolved first so the handle and pool limits passed to the device factory come from the
        // configured options.
        var options = host.Services.GetRequiredService<DanteCoreOptions>();

        // Start runtime first and ensure it is warm before instantiating services that depend on it.
        host.Services.GetRequiredService<DanteRuntime>().Start();

        // Ensure device factory is warmed so handles exist before routing service references endpoints.
        host.Services.GetRequiredService<DanteDeviceFactory>().Create(options.MaxDeviceHandles, options.RequestPoolLimit);

        // Services must be constructed AFTER the runtime and device factory are started.
        // Use the actual DanteRoutingService instance when the host created it.
        var routingService = host.Services.GetService<IDanteRoutingService>() as DanteRoutingService;

        // Await routing service initialization if the service provides one.
        if (routingService != null)
        {
            await routingService.InitializeAsync();
        }

        // Ensure device catalog is constructed (DI constructs it with the runtime available).
        host.Services.GetService<IDeviceCatalog>();

        // Start discovery last.
        await host.Services.GetRequiredService<IDanteDiscoveryService>().StartAsync();
    }

    /// <summary>
    /// Shuts down in dependency order: consumers first, then sessions, then the device factory, and
    /// the runtime last so native calls made during disposal still have a running event loop.
    /// </summary>
    public static async Task StopDanteCoreAsync(this IHost host)
    {
        var logger = host.Services.GetService<ILoggerFactory>()?.CreateLogger("DanteHostShutdown");
        var discovery = host.Services.GetRequiredService<IDanteDiscoveryService>();
        var facade = host.Services.GetService<IDanteFacade>();
        var browseSession = host.Services.GetRequiredService<DanteBrowseSession>();
        var conmonSession = host.Services.GetRequiredService<ConmonListenerSession>();
        var routingService = host.Services.GetService<IDanteRoutingService>();
        var deviceFactory = host.Services.GetRequiredService<DanteDeviceFactory>();
        var runtime = host.Services.GetRequiredService<DanteRuntime>();

        // Routing is prepared before discovery stops, so it stops acting on device changes while
        // discovery is torn down.
        if (routingService is DanteRoutingService drs)
        {
            logger?.LogInformation("Preparing routing service for shutdown.");
            drs.PrepareForShutdown();
            logger?.LogInformation("Routing service prepared for shutdown.");
        }

        logger?.LogInformation("Stopping discovery service.");
        // A disposable discovery service is disposed instead of stopped; Stop is used only when it
        // does not implement IDisposable.
        if (discovery is IDisposable d)
        {
            d.Dispose();
        }
        else
        {
            discovery.Stop();
        }
        logger?.LogInformation("Discovery service stopped.");

        // The facade and routing service are optional registrations, so each is disposed only when
        // it resolves and is disposable.
        if (facade is IDisposable df)
        {
            logger?.LogInformation("Disposing facade service.");
            df.Dispose();
            logger?.LogInformation("Facade service disposed.");
        }
        if (routingService is IDisposable rd)
        {
            logger?.LogInformation("Disposing routing service.");
            rd.Dispose();
            logger?.LogInformation("Routing service disposed.");
        }

        // Resolving the telemetry service here constructs it if nothing did earlier, only to
        // dispose it straight away.
        if (host.Services.GetService<ITransmitSignalService>() is IDisposable ts)
        {
            logger?.LogInformation("Disposing transmit signal (telemetry) service.");
            ts.Dispose();
            logger?.LogInformation("Transmit signal (telemetry) service disposed.");
        }

        logger?.LogInformation("Disposing browse session.");
        // Both sessions are awaited in turn so the ConMon session is disposed only after browsing
        // has finished disposing.
        await browseSession.DisposeAsync().ConfigureAwait(false);
        logger?.LogInformation("Browse session disposed.");

        logger?.LogInformation("Disposing ConMon session.");
        await conmonSession.DisposeAsync().ConfigureAwait(false);
        logger?.LogInformation("ConMon session disposed.");

        logger?.LogInformation("Disposing device factory.");
        deviceFactory.Dispose();
        logger?.LogInformation("Device factory disposed.");

        // Runtime goes last: its Stop shuts down the dispatcher thread, which runs the native
        // cleanup.
        logger?.LogInformation("Disposing runtime.");
        runtime.Dispose();
        logger?.LogInformation("Runtime disposed.");
    }
}
