using BrileRa.Device.Abstractions;
using BrileRa.Device.Authentication;
using BrileRa.Device.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrileRa.Device.Extensions;

/// <summary>
/// IServiceCollection extension methods for registering the BrileRa Device plugin.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers logging and an IOipDeviceClient factory on the core IServiceCollection.
    /// The controller will inject Func&lt;string, OipCredential, IOipDeviceClient&gt;.
    /// </summary>
    public static IServiceCollection AddOipDevice(this IServiceCollection services)
    {
        // The factory resolves ILogger<OipDeviceClient> from the provider, so logging must be
        // registered or each client creation would throw.
        services.AddLogging();

        // Transient factory registration — creates a new IOipDeviceClient per IP+credential request.
        // Callers inject Func<string, OipCredential, IOipDeviceClient> — no constructor injection of concrete client.
        services.AddTransient<Func<string, OipCredential, IOipDeviceClient>>(sp =>
            (ip, credential) => new OipDeviceClient(
                deviceIp: ip,
                credential: credential,
                logger: sp.GetRequiredService<ILogger<OipDeviceClient>>()));

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
