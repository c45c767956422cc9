using System.Diagnostics;
using System.Runtime.InteropServices;
using Dante.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The DanteWrapper stand-in keeps one process-wide network, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dante.Core.Tests;

/// <summary>
/// A host built with AddDanteCore, started with UseDanteCoreAsync and stopped with
/// StopDanteCoreAsync, on the DanteWrapper stand-in.
/// </summary>
internal sealed class DanteTestHost : IAsyncDisposable
{
    private readonly IHost _host;
    private bool _stopped;

    public DanteTestHost(Action<DanteCoreOptions>? configure = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddDanteCore(configure);
        _host = builder.Build();
    }

    public IDanteDiscoveryService Discovery => Get<IDanteDiscoveryService>();

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public Task StartAsync() => _host.UseDanteCoreAsync();

    public async Task StopAsync()
    {
        if (!_stopped)
        {
            _stopped = true;
            await _host.StopDanteCoreAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _host.Dispose();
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
