using System.Diagnostics;
using System.Runtime.InteropServices;
using Dante.Core;
using Dante.Core.Browsing;
using Dante.Core.Interop;
using Dante.Core.Routing;
using Dante.Core.Services;
using Microsoft.Extensions.DependencyInjection;

// The DanteWrapper stand-in keeps one process-wide network, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dante.Core.Tests;

/// <summary>
/// The Dante.Core services registered as AddDanteCore registers them and started and stopped in
/// the order of UseDanteCoreAsync/StopDanteCoreAsync, which cannot compile before the routing
/// service exists (issue 5), on the DanteWrapper stand-in.
/// </summary>
internal sealed class DanteTestHost : IAsyncDisposable
{
    private readonly ServiceProvider _services;
    private readonly DanteCoreOptions _options = new();

    public DanteTestHost(Action<DanteCoreOptions>? configure = null)
    {
        configure?.Invoke(_options);
        _services = new ServiceCollection()
            .AddLogging()
            .AddSingleton(_options)
            .AddSingleton<IDanteNativeDispatcher, DanteNativeDispatcher>()
            .AddSingleton<NativeDapiApiImpl>()
            .AddSingleton<NativeBrowsingApiImpl>()
            .AddSingleton<NativeRoutingApiImpl>()
            .AddSingleton<INativeDapiApi>(sp => DispatchedNativeApiProxy<INativeDapiApi>.Create(
                sp.GetRequiredService<NativeDapiApiImpl>(), sp.GetRequiredService<IDanteNativeDispatcher>()))
            .AddSingleton<INativeBrowsingApi>(sp => DispatchedNativeApiProxy<INativeBrowsingApi>.Create(
                sp.GetRequiredService<NativeBrowsingApiImpl>(), sp.GetRequiredService<IDanteNativeDispatcher>()))
            .AddSingleton<INativeRoutingApi>(sp => DispatchedNativeApiProxy<INativeRoutingApi>.Create(
                sp.GetRequiredService<NativeRoutingApiImpl>(), sp.GetRequiredService<IDanteNativeDispatcher>()))
            .AddSingleton<DanteRuntime>()
            .AddSingleton<DanteBrowseSession>()
            .AddSingleton<DanteDeviceFactory>()
            .AddSingleton<IDanteDiscoveryService, DanteDiscoveryService>()
            .BuildServiceProvider();
    }

    public IDanteDiscoveryService Discovery => _services.GetRequiredService<IDanteDiscoveryService>();

    public async Task StartAsync()
    {
        _services.GetRequiredService<DanteRuntime>().Start();
        _services.GetRequiredService<DanteDeviceFactory>().Create(_options.MaxDeviceHandles, _options.RequestPoolLimit);
        await Discovery.StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        ((IDisposable)Discovery).Dispose();
        await _services.GetRequiredService<DanteBrowseSession>().DisposeAsync();
        _services.GetRequiredService<DanteDeviceFactory>().Dispose();
        _services.GetRequiredService<DanteRuntime>().Dispose();
        await _services.DisposeAsync();
    }

    public static string Device(string name, string instanceId, string more = "") =>
        $"[device {name}]\ninstance_id = {instanceId}\nprocess_id = 0\n{more}\n";

    /// <summary>
    /// Writes a network file and points DANTE_WRAPPER_NETWORK at it. The stand-in reads the
    /// native environment, which Environment.SetEnvironmentVariable does not change on Unix.
    /// </summary>
    public static string UseNetwork(string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dante-network").FullName, "network.txt");
        File.WriteAllText(path, text);
        SetNetworkPath(path);
        return path;
    }

    public static void SetNetworkPath(string path) => setenv("DANTE_WRAPPER_NETWORK", path, 1);

    /// <summary>
    /// Replaces the file in one step, so the stand-in never reads it half written.
    /// </summary>
    public static void Rewrite(string path, string text)
    {
        File.WriteAllText(path + ".new", text);
        File.Move(path + ".new", path, overwrite: true);
    }

    public static async Task Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for the stand-in.");
            await Task.Delay(20);
        }
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
