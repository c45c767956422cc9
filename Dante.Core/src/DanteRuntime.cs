/*
 * Owns the native DAPI lifecycle and tracks it in a RuntimeState. Start hands the dispatcher three
 * callbacks: create the DAPI instance, step its utility loop, and delete it. Stop asks the
 * dispatcher to halt. Dispose calls Stop, then disposes the dispatcher only when this instance
 * created it, and disposes any console logger factory it built. Start after Dispose throws
 * ObjectDisposedException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Dante.Core.Interop;
using Microsoft.Extensions.Logging;

namespace Dante.Core;

/// <summary>
/// Wraps the Dante DAPI event loop lifecycle state machine using a native dispatcher.
/// </summary>
public sealed class DanteRuntime : IDisposable
{
    private readonly INativeDapiApi _nativeDapiApi;
    private readonly IDanteNativeDispatcher _dispatcher;
    private readonly ILogger<DanteRuntime> _logger;
    /// <summary>
    /// True only when the constructor without a dispatcher created one; an injected dispatcher is
    /// left to its owner.
    /// </summary>
    private readonly bool _ownsDispatcher;
    /// <summary>
    /// Set only when no logger was passed, so Dispose can release the fallback console factory
    /// built for it.
    /// </summary>
    private readonly ILoggerFactory? _loggerFactory;
    private volatile bool _disposed;

    public RuntimeState State { get; private set; }

    public DanteRuntime(INativeDapiApi nativeDapiApi, ILogger<DanteRuntime>? logger = null)
        : this(nativeDapiApi, new DanteNativeDispatcher(), logger, ownsDispatcher: true)
    {
    }

    public DanteRuntime(INativeDapiApi nativeDapiApi, IDanteNativeDispatcher dispatcher, ILogger<DanteRuntime>? logger = null)
        : this(nativeDapiApi, dispatcher, logger, ownsDispatcher: false)
    {
    }

    private DanteRuntime(INativeDapiApi nativeDapiApi, IDanteNativeDispatcher dispatcher, ILogger<DanteRuntime>? logger, bool ownsDispatcher)
    {
        _nativeDapiApi = nativeDapiApi ?? throw new ArgumentNullException(nameof(nativeDapiApi));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? (_loggerFactory = LoggerFactory.Create(b => b.AddConsole())).CreateLogger<DanteRuntime>();
        _ownsDispatcher = ownsDispatcher;
    }

    /// <summary>
    /// Runs the startup lifecycle synchronously: DapiNew, then run the event loop.
    /// </summary>
    public void Start(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Correlates this start's log lines: the ambient Activity id if there is one, else the
        // first 8 of a new GUID's 32 hex digits, e.g. "3f2a9c1e".
        var operationId = Activity.Current?.Id ?? Guid.NewGuid().ToString("N")[..8];
        _logger.LogInformation("DanteRuntime starting. OperationId={OperationId}", operationId);

        try
        {
            _dispatcher.Start(
                initialize: () =>
                {
                    var result = _nativeDapiApi.DapiNew();
                    // A nonzero DapiNew result aborts startup; the code travels on the exception,
                    // and the first catch below resets State.
                    if (result != 0)
                    {
                        _logger.LogCritical("DapiNew() failed with error code {ErrorCode}. OperationId={OperationId}", result, operationId);
                        throw new DanteInitializationException($"DapiNew() failed with error code {result}", result);
                    }
                },
                utilsStep: () => _nativeDapiApi.DapiUtilsStep(10),
                cleanup: () =>
                {
                    // Pairs with DapiNew in initialize, releasing the native instance from the
                    // dispatcher's side.
                    _nativeDapiApi.DapiDelete();
                    _logger.LogDebug("DanteEventLoop thread stopped. OperationId={OperationId}", operationId);
                });
        }
        catch (DanteInitializationException)
        {
            // Initialization failures reset State unconditionally, unlike the general catch below,
            // which keeps Running.
            State = RuntimeState.Uninitialized;
            throw;
        }
        catch (Exception ex)
        {
            // A second Start while running leaves the running loop's state alone.
            if (State != RuntimeState.Running)
            {
                State = RuntimeState.Uninitialized;
            }

            _logger.LogCritical(ex, "Failed to start DanteRuntime. OperationId={OperationId}", operationId);
            throw;
        }

        // Cancellation is checked only after the dispatcher has started, so a cancelled token
        // halts the just-started loop and throws before State becomes Running.
        if (ct.IsCancellationRequested)
        {
            _dispatcher.Stop();
            ct.ThrowIfCancellationRequested();
        }

        // Reached only after a successful, uncancelled start; until then State stays as it was.
        State = RuntimeState.Running;
        _logger.LogInformation("DanteRuntime started. OperationId={OperationId}", operationId);
    }

    /// <summary>
    /// Requests shutdown of the native thread and waits for clean exit.
    /// </summary>
    public void Stop()
    {
        // Makes Stop a no-op before any successful Start and on repeat calls, so Dispose can call
        // it unconditionally.
        if (State == RuntimeState.Stopped || State == RuntimeState.Uninitialized)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        // If the dispatcher's Stop throws, State stays Stopping rather than Stopped.
        State = RuntimeState.Stopping;
        _logger.LogInformation("DanteRuntime stopping.");

        _dispatcher.Stop();

        _logger.LogInformation("DanteRuntime stopped in {ElapsedMs} ms.", stopwatch.ElapsedMilliseconds);
        State = RuntimeState.Stopped;
    }

    public void Dispose()
    {
        if (_disposed) return;

        Stop();

        // A dispatcher passed in by the caller, such as a shared one, is not disposed here.
        if (_ownsDispatcher && _dispatcher is IDisposable disposableDispatcher)
        {
            disposableDispatcher.Dispose();
        }

        _loggerFactory?.Dispose();
        // Set last, so if Stop throws, a later Dispose tries again instead of returning early.
        _disposed = true;
    }
}
