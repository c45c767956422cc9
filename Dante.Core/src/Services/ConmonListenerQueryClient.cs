using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Dante.Core.Conmon;
using Dante.Core.Conmon.Models;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Services;

/// <summary>
/// Asks one device for its ConMon identity.
/// </summary>
public interface IConmonIdentityQueryClient
{
    /// <summary>Returns null when the device is unknown or does not answer.</summary>
    Task<ConmonDeviceIdentity?> QueryAsync(string deviceName, CancellationToken cancellationToken = default);
}

/// <summary>
/// Asks one device for the status of its network interfaces.
/// </summary>
public interface IConmonInterfaceQueryClient
{
    /// <summary>Returns null when the device is unknown or does not answer.</summary>
    Task<ConmonInterfaceStatus?> QueryAsync(string deviceName, CancellationToken cancellationToken = default);
}

/// <summary>
/// Asks one device for the statistics of its network interfaces (utilisation, errors).
/// </summary>
public interface IConmonIfStatsQueryClient
{
    /// <summary>Returns null when the device is unknown or does not answer.</summary>
    Task<ConmonIfStats?> QueryAsync(string deviceName, CancellationToken cancellationToken = default);
}

/// <summary>
/// Sends an Audinate query through the shared <see cref="ConmonListenerSession"/>, which the first
/// query starts, and waits for the device's answer or for the failed result of the query.
/// </summary>
public abstract class ConmonListenerQueryClient<T> where T : class
{
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);

    private readonly ConmonListenerSession _session;
    private readonly ConmonQueryMessageType _messageType;
    private readonly IObservable<T> _answers;
    private readonly Func<T, string> _deviceNameOf;
    private readonly ILogger _logger;

    protected ConmonListenerQueryClient(
        ConmonListenerSession session,
        ConmonQueryMessageType messageType,
        Func<ConmonListenerSession, IObservable<T>> answers,
        Func<T, string> deviceNameOf,
        ILogger logger)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _messageType = messageType;
        _answers = answers(session);
        _deviceNameOf = deviceNameOf;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<T?> QueryAsync(string deviceName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);
        var name = deviceName.Trim();
        // A started session is kept: StartAsync returns at once when it already runs. It follows
        // the status channel of every device, whose changes keep the per-device caches current.
        await _session.StartAsync(new ConmonListenerOptions { SubscribeAll = true }, cancellationToken).ConfigureAwait(false);

        // Subscribed before sending, so an answer cannot pass unseen. A refused send is published
        // as a failed result too, so it ends the wait as well.
        var answer = _answers
            .Where(value => string.Equals(_deviceNameOf(value), name, StringComparison.OrdinalIgnoreCase))
            .Select(value => (T?)value)
            .Merge(_session.OperationResults
                .Where(result => result.Kind == ConmonOperationKind.SendAudinateQuery
                                 && result.ResultCode != 0
                                 && string.Equals(result.Target, name, StringComparison.OrdinalIgnoreCase))
                .Select(_ => (T?)null))
            .FirstAsync()
            .Timeout(AnswerTimeout)
            .ToTask(cancellationToken);

        _session.SendAudinateQuery(name, (ushort)_messageType);
        try
        {
            var value = await answer.ConfigureAwait(false);
            if (value is null)
            {
                _logger.LogWarning("ConMon {MessageType} query for {Device} failed.", _messageType, name);
            }

            return value;
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("ConMon {MessageType} query for {Device} got no answer.", _messageType, name);
            return null;
        }
    }
}

public sealed class ConmonListenerIdentityQueryClient : ConmonListenerQueryClient<ConmonDeviceIdentity>, IConmonIdentityQueryClient
{
    public ConmonListenerIdentityQueryClient(ConmonListenerSession session, ILogger<ConmonListenerIdentityQueryClient> logger)
        : base(session, ConmonQueryMessageType.DeviceIdentity, s => s.DeviceIdentityReceived, identity => identity.DeviceName, logger)
    {
    }
}

public sealed class ConmonListenerInterfaceQueryClient : ConmonListenerQueryClient<ConmonInterfaceStatus>, IConmonInterfaceQueryClient
{
    public ConmonListenerInterfaceQueryClient(ConmonListenerSession session, ILogger<ConmonListenerInterfaceQueryClient> logger)
        : base(session, ConmonQueryMessageType.InterfaceStatus, s => s.InterfaceStatuses, status => status.DeviceName, logger)
    {
    }
}

public sealed class ConmonListenerIfStatsQueryClient : ConmonListenerQueryClient<ConmonIfStats>, IConmonIfStatsQueryClient
{
    public ConmonListenerIfStatsQueryClient(ConmonListenerSession session, ILogger<ConmonListenerIfStatsQueryClient> logger)
        : base(session, ConmonQueryMessageType.IfStats, s => s.IfStats, stats => stats.DeviceName, logger)
    {
    }
}
