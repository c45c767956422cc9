/*
 * Publishes per-channel transmit signal states, decoded from Conmon monitoring telemetry, through
 * one shared observable. Callers Acquire a token while they need data: the first acquisition
 * starts a listener session on a background task, and releasing the last token stops it. The
 * session and its message subscription are created once and reused across restarts, all guarded by
 * one lock. Dispose tears both down and completes the stream.
 */
using Dante.Core.Conmon;
using Dante.Core.Conmon.Models;
using Dante.Core.Interop;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Dante.Core.Services;

/// <summary>
/// Shared Tx signal subject, starting the Conmon session to feed it only once the
/// Device View is opened, and stopping it again when the Device View closes so
/// the telemetry endpoint does not sit open indefinitely.
/// </summary>
public sealed class TransmitSignalService : ITransmitSignalService, IDisposable
{
    private const string TelemetryClientName = "DanteDeviceViewTelemetry";

    private readonly INativeConmonApi _nativeApi;
    private readonly IConmonTelemetryParser _parser;
    private readonly ILogger<TransmitSignalService> _logger;
    private readonly ILogger<ConmonListenerSession> _sessionLogger;

    // Reference-counted so several Device View windows can share one Conmon session.
    private ConmonListenerSession? _session;
    private IDisposable? _messageSubscription;
    /// <summary>
    /// Counts outstanding release tokens. The step from 0 to 1 starts the session, and the step
    /// from 1 to 0 stops it.
    /// </summary>
    private int _refCount;
    private int _disposed;

    private readonly Subject<TransmitChannelSignal> _signals = new();
    private readonly object _gate = new();

    public TransmitSignalService(
        INativeConmonApi nativeApi,
        IConmonTelemetryParser parser,
        ILogger<TransmitSignalService> logger,
        ILogger<ConmonListenerSession> sessionLogger)
    {
        _nativeApi = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sessionLogger = sessionLogger ?? throw new ArgumentNullException(nameof(sessionLogger));
    }

    public IObservable<TransmitChannelSignal> SignalUpdates => _signals.AsObservable();

    public IDisposable Acquire()
    {
        // Throws once disposed, since the session and subject have already been torn down.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, nameof(TransmitSignalService));

        lock (_gate)
        {
            _refCount++;
            if (_refCount == 1)
            {
                StartSessionNoLock();
            }
        }

        // Each token releases at most one count, even if it is disposed repeatedly.
        return new ReleaseToken(this);
    }

    private void Release()
    {
        lock (_gate)
        {
            // Keeps the count from going negative, for example when a token is released after
            // Dispose reset the count.
            if (_refCount == 0)
            {
                return;
            }

            _refCount--;
            if (_refCount == 0)
            {
                StopSessionNoLock();
            }
        }
    }

    private void StartSessionNoLock()
    {
        _session ??= new ConmonListenerSession(_nativeApi, _sessionLogger);
        // Only Rx-direction monitoring messages reach the parser. Subscribing once means restarts
        // do not add duplicate handlers.
        _messageSubscription ??= _session.Messages
            .Where(m => m.ChannelType == ConmonChannelType.Monitoring &&
                        m.ChannelDirection == ConmonChannelDirection.Rx)
            .Subscribe(OnTelemetryMessage);

        var session = _session;
        // Startup is not awaited, so Acquire neither blocks the caller nor holds the lock across
        // native startup. Startup failures are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await session.StartAsync(new ConmonListenerOptions
                {
                    ClientName = TelemetryClientName,
                    SubscribeAll = true,
                    ChannelType = ConmonChannelType.Monitoring
                }, CancellationToken.None).ConfigureAwait(false);

                _logger.LogInformation("Device View telemetry session started.");

                // A release while the session was starting found nothing to stop.
                lock (_gate)
                {
                    // This check runs under the lock, so a new Acquire arriving in the meantime
                    // keeps the just-started session running.
                    if (_refCount == 0)
                    {
                        StopSessionNoLock();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to start Device View telemetry session.");
            }
        });
    }

    private void StopSessionNoLock()
    {
        try
        {
            // Stop errors are logged rather than thrown because this runs inside Release, which
            // token disposal calls.
            _session?.Stop();
            _logger.LogInformation("Device View telemetry session stopped (no open Device View).");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop Device View telemetry session.");
        }
    }

    private void OnTelemetryMessage(ConmonMonitoringMessage message)
    {
        if (string.IsNullOrEmpty(message.DeviceName) || message.Payload.Length == 0)
        {
            return;
        }

        // Caps the parsed length at the payload actually received. For example, a BodySize of 120
        // with a 96-byte payload passes 96 as the capacity.
        var capacity = (ushort)Math.Min(message.BodySize, message.Payload.Length);
        var statuses = _parser.TryGetTxSignalPresence(message.Payload, capacity);
        if (statuses is null || statuses.Length == 0)
        {
            return;
        }

        // Channel ids are 1-based, so status index 0 is reported as channel 1.
        for (var i = 0; i < statuses.Length; i++)
        {
            _signals.OnNext(new TransmitChannelSignal(
                message.DeviceName,
                (ushort)(i + 1),
                TelemetrySignalDecoder.Classify(statuses[i])));
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The fields are swapped out under the lock and disposed outside it, so a concurrent
        // Release or startup continuation finds no session to stop.
        IDisposable? subscription;
        ConmonListenerSession? session;
        lock (_gate)
        {
            subscription = _messageSubscription;
            session = _session;
            _messageSubscription = null;
            _session = null;
            _refCount = 0;
        }

        subscription?.Dispose();
        session?.Dispose();
        // Subscribers receive completion before the subject is disposed.
        _signals.OnCompleted();
        _signals.Dispose();
    }

    private sealed class ReleaseToken : IDisposable
    {
        private TransmitSignalService? _owner;

        public ReleaseToken(TransmitSignalService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _owner, null)?.Release();
        }
    }
}
