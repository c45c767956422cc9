/*
 * Runs DanteRuntime directly on the native API, without a host. It checks the state transitions,
 * the error code raised when initialization fails, and the exception raised when the native
 * library cannot be found. Each test sets the process-wide network path first.
 */
using System.Runtime.Loader;
using Dante.Core.Interop;

namespace Dante.Core.Tests;

public class DanteRuntimeTests
{
    [Fact]
    public void StartStopDispose_RunDapiNewAndDapiDeleteOnTheEventLoop()
    {
        DanteTestHost.UseNetwork(DanteTestHost.Device("Stage", "001DC1FFFE000001"));
        // The runtime is created without a host or dependency injection.
        var runtime = new DanteRuntime(new NativeDapiApiImpl());

        runtime.Start();
        Assert.Equal(RuntimeState.Running, runtime.State);
        runtime.Stop();
        Assert.Equal(RuntimeState.Stopped, runtime.State);
        runtime.Dispose();

        // The stand-in refuses a second DapiNew until DapiDelete has run.
        using var again = new DanteRuntime(new NativeDapiApiImpl());
        // A token that is already cancelled fails Start and leaves the runtime startable. The
        // later successful Start shows that disposing the first runtime released its native state.
        Assert.Throws<OperationCanceledException>(() => again.Start(new CancellationToken(true)));
        again.Start();
        Assert.Equal(RuntimeState.Running, again.State);
    }

    [Fact]
    public void Start_WhenDapiNewFails_RaisesInitializationExceptionWithItsCode()
    {
        // The directory does not exist, so the network file cannot be read.
        DanteTestHost.SetNetworkPath(Path.Combine(Path.GetTempPath(), "no-such-dir", "network.txt"));
        using var runtime = new DanteRuntime(new NativeDapiApiImpl());

        var ex = Assert.Throws<DanteInitializationException>(() => runtime.Start());

        Assert.Equal(2, ex.ErrorCode); // the stand-in's code for an unreadable network file
        // A failed Start leaves the state at Uninitialized.
        Assert.Equal(RuntimeState.Uninitialized, runtime.State);
    }

    [Fact]
    public void Start_WithoutNativeLibrary_RaisesLibraryMissing()
    {
        // A fresh load of Dante.Core has no native entry point bound yet; its resolver looks only
        // in the application folder, pointed here at an empty one.
        var core = new AssemblyLoadContext("without-native").LoadFromAssemblyPath(typeof(DanteRuntime).Assembly.Location);
        // The types come from the separate load context, so they are created by reflection and
        // called through dynamic.
        dynamic runtime = Activator.CreateInstance(core.GetType("Dante.Core.DanteRuntime")!,
            Activator.CreateInstance(core.GetType("Dante.Core.Interop.NativeDapiApiImpl")!), null)!;
        // The base directory is saved and restored in finally, so later tests still resolve the
        // library.
        var baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Directory.CreateTempSubdirectory().FullName);
        try
        {
            Action start = () => runtime.Start();
            var ex = Assert.ThrowsAny<Exception>(start);
            // The exception type is compared by name, because the type from the other load context
            // differs from the test's own type.
            Assert.Equal(nameof(DanteNativeLibraryMissingException), ex.GetType().Name);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
        }
    }
}
