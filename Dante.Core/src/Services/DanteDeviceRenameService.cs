/*
 * Renames a device and reports how far the attempt got. One probe serves both
 * GetRenameCapabilityAsync and RenameAsync: it finds the identity in discovery under the current
 * name, opens a routing device under that name, waits for it to become active and asks the native
 * API whether a rename is allowed. RenameAsync then checks that the desired name is free, sends
 * the native rename, polls discovery until the identity shows the new name and no longer the old
 * one, and opens a routing device under the new name. Each step moves Stage forward on a record
 * copied with `with`, so a failure reports the stage it stopped at, and each returned result
 * passes through Log.
 */
using Dante.Core.Browsing;
using Dante.Core.Interop;
using Dante.Core.Routing;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Services;

/// <summary>
/// Renames a device in the stages of <see cref="DeviceRenameStage"/>, each bounded by its
/// <see cref="DanteDeviceRenameOptions"/> timeout. It opens routing devices of its own, so the
/// routing service keeps its monitoring as discovery reports the rename.
/// </summary>
public sealed class DanteDeviceRenameService : IDanteDeviceRenameService
{
    private readonly IDanteDiscoveryService _discovery;
    /// <summary>
    /// Used directly for DrDeviceRename and DrDeviceCanRename, and passed to every routing device
    /// opened here.
    /// </summary>
    private readonly INativeRoutingApi _nativeApi;
    /// <summary>
    /// Native calls made outside a routing device, such as the rename-permission query, go through
    /// this dispatcher's Invoke.
    /// </summary>
    private readonly IDanteNativeDispatcher _dispatcher;
    /// <summary>
    /// Only its Handle is used; every routing device opened here receives it.
    /// </summary>
    private readonly DanteDeviceFactory _deviceFactory;
    private readonly RoutingRequestPool _requestPool;
    /// <summary>
    /// Supplies the timeout of each stage and the poll interval shared by the activation waits and
    /// the rediscovery loop.
    /// </summary>
    private readonly DanteDeviceRenameOptions _options;
    private readonly ILogger<DanteDeviceRenameService> _logger;

    public DanteDeviceRenameService(
        IDanteDiscoveryService discovery,
        INativeRoutingApi nativeApi,
        IDanteNativeDispatcher dispatcher,
        DanteDeviceFactory deviceFactory,
        RoutingRequestPool requestPool,
        DanteDeviceRenameOptions options,
        ILogger<DanteDeviceRenameService> logger)
    {
        _discovery = discovery;
        _nativeApi = nativeApi;
        _dispatcher = dispatcher;
        _deviceFactory = deviceFactory;
        _requestPool = requestPool;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Runs the same probe as a rename.
    /// </summary>
    public async Task<DeviceRenameCapabilityResult> GetRenameCapabilityAsync(
        DanteDeviceIdentity identity,
        string currentName,
        CancellationToken cancellationToken = default)
    {
        var (capability, device) = await ProbeAsync(identity, currentName, cancellationToken).ConfigureAwait(false);
        // The probe hands back an open device only when renaming is allowed, so it is disposed
        // here at once; on a failed probe it is already disposed and null.
        device?.Dispose();
        return capability;
    }

    /// <summary>
    /// Equal names are a no-op that still confirms the identity and the active routing device. A
    /// failure after the device accepted the new name sets RecoveryRequired: the device may then
    /// be known under neither name.
    /// </summary>
    public async Task<DeviceRenameResult> RenameAsync(DeviceRenameRequest request, CancellationToken cancellationToken = default)
    {
        // From here this method owns the probe's device, and the using declaration disposes it on
        // every exit, the no-op path included.
        var (capability, device) = await ProbeAsync(request.Identity, request.CurrentName, cancellationToken).ConfigureAwait(false);
        using var current = device;
        // Starts from the probe's findings, so an early return reports the probe's stage and error
        // unchanged.
        var result = new DeviceRenameResult
        {
            Identity = request.Identity,
            PreviousName = request.CurrentName,
            DesiredName = request.DesiredName,
            ObservedName = capability.ObservedName,
            Stage = capability.Stage,
            ErrorMessage = capability.ErrorMessage
        };

        // Ordinal comparison: a name that differs only in case, such as "mixer" to "Mixer", is a
        // real rename and goes on to the device.
        if (string.Equals(request.CurrentName, request.DesiredName, StringComparison.Ordinal))
        {
            // A locked device still counts as confirmed here, because CanRename is not checked. If
            // the routing device never became active, the probe's RoutingDeviceActivation stage
            // and its error are kept.
            var confirmed = capability.IsIdentityConfirmed && capability.IsRoutingDeviceActive;
            return Log(result with
            {
                WasNoOp = true,
                SameIdentityRediscovered = capability.IsIdentityConfirmed,
                NewRoutingDeviceActive = capability.IsRoutingDeviceActive,
                Stage = confirmed ? DeviceRenameStage.Completed : capability.Stage,
                ErrorMessage = confirmed ? null : capability.ErrorMessage
            });
        }

        // Null means the probe stopped at identity, activation or rename permission, and the
        // result already carries that stage and error.
        if (current is null)
        {
            return Log(result);
        }

        result = result with { Stage = DeviceRenameStage.Callback };
        // Names are compared ignoring case, but entries of the same identity are skipped, so the
        // device's own entry never blocks a case-only change.
        if (_discovery.Devices.Any(d => string.Equals(d.Name, request.DesiredName, StringComparison.OrdinalIgnoreCase) &&
                                        !DanteDeviceIdentity.Matches(d, request.Identity)))
        {
            return Log(result with { ErrorMessage = $"The name {request.DesiredName} is taken by another device." });
        }

        int code;
        try
        {
            // The delegate gives the native rename the device handle and the response callback.
            // CallbackTimeout bounds the wait, and running out surfaces as a TimeoutException.
            code = await current.RequestAsync(
                (nint handle, nint responseFn, out nint requestId) =>
                    _nativeApi.DrDeviceRename(handle, responseFn, request.DesiredName, out requestId),
                _options.CallbackTimeout,
                cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Nothing was accepted yet, so RecoveryRequired stays false on this path.
            return Log(result with { ErrorMessage = $"{request.CurrentName} did not answer the rename in time." });
        }

        // Zero is acceptance; any other code is the device's refusal and is reported with its
        // number.
        result = result with { CallbackResultCode = code, CallbackAccepted = code == 0 };
        if (code != 0)
        {
            return Log(result with { ErrorMessage = $"{request.CurrentName} refused the name {request.DesiredName} (error {code})." });
        }

        // The device has taken the new name, so every failure from here leaves RecoveryRequired
        // set until the reopen succeeds.
        result = result with { Stage = DeviceRenameStage.Rediscovery, RecoveryRequired = true };
        // The deadline is fixed once, so RediscoveryTimeout bounds the whole loop, delays
        // included; for example a 10 s timeout with a 500 ms interval allows about 20 polls.
        var deadline = DateTime.UtcNow + _options.RediscoveryTimeout;
        while (true)
        {
            // Read afresh on each pass, since discovery replaces the list as devices appear and
            // leave.
            var devices = _discovery.Devices;
            // Names are compared exactly here, so a rename that changes only the case is seen.
            var renamed = devices.FirstOrDefault(d => DanteDeviceIdentity.Matches(d, request.Identity)
                                                      && string.Equals(d.Name, request.DesiredName, StringComparison.Ordinal));
            result = result with
            {
                ObservedName = renamed?.Name ?? result.ObservedName,
                SameIdentityRediscovered = renamed is not null,
                OldNameRetired = !devices.Any(d => DanteDeviceIdentity.Matches(d, request.Identity)
                                                   && string.Equals(d.Name, request.CurrentName, StringComparison.Ordinal))
            };
            // Both conditions are needed: discovery can list the new name while an entry under the
            // old name is still present.
            if (result.SameIdentityRediscovered && result.OldNameRetired)
            {
                break;
            }

            // Checked after the read, so even a zero timeout gets one look at discovery.
            if (DateTime.UtcNow >= deadline)
            {
                return Log(result with { ErrorMessage = $"Discovery did not show {request.DesiredName} in place of {request.CurrentName}." });
            }

            // Cancelling during the delay throws out of the method, and no result is returned.
            await Task.Delay(_options.PollInterval, cancellationToken).ConfigureAwait(false);
        }

        result = result with { Stage = DeviceRenameStage.Reopen };
        // A new routing device under the new name; the one opened under the old name stays open
        // until the method returns.
        using var reopened = OpenDevice(request.DesiredName);
        if (!await reopened.WaitUntilActiveAsync(_options.ReopenTimeout, _options.PollInterval, cancellationToken).ConfigureAwait(false))
        {
            return Log(result with { ErrorMessage = $"Routing device {request.DesiredName} did not become active." });
        }

        return Log(result with { NewRoutingDeviceActive = true, RecoveryRequired = false, Stage = DeviceRenameStage.Completed });
    }

    /// <summary>
    /// Confirms the identity in discovery, then opens the routing device under the current name
    /// and waits for it to be active. The device is returned open only when it may be renamed.
    /// </summary>
    private async Task<(DeviceRenameCapabilityResult Capability, DanteRoutingDevice? Device)> ProbeAsync(
        DanteDeviceIdentity identity,
        string currentName,
        CancellationToken cancellationToken)
    {
        // Matched by identity alone; the name is checked on the next step.
        var observed = _discovery.Devices.FirstOrDefault(d => DanteDeviceIdentity.Matches(d, identity));
        var result = new DeviceRenameCapabilityResult
        {
            Identity = identity,
            CurrentName = currentName,
            ObservedName = observed?.Name,
            Stage = DeviceRenameStage.IdentityConfirmation
        };
        // Compared ignoring case here, unlike the exact checks in RenameAsync.
        if (observed is null || !string.Equals(observed.Name, currentName, StringComparison.OrdinalIgnoreCase))
        {
            return (result with { ErrorMessage = $"Discovery does not show device {identity} as {currentName}." }, null);
        }

        result = result with { IsIdentityConfirmed = true, Stage = DeviceRenameStage.RoutingDeviceActivation };
        var device = OpenDevice(currentName);
        try
        {
            if (!await device.WaitUntilActiveAsync(_options.CurrentDeviceActiveTimeout, _options.PollInterval, cancellationToken).ConfigureAwait(false))
            {
                device.Dispose();
                return (result with { ErrorMessage = $"Routing device {currentName} did not become active." }, null);
            }

            result = result with { IsRoutingDeviceActive = true };
            // Runs through the dispatcher. A nonzero native result and a zero permission flag both
            // count as a refusal.
            if (!_dispatcher.Invoke(() => _nativeApi.DrDeviceCanRename(device.Handle, out var canRename) == 0 && canRename != 0))
            {
                device.Dispose();
                return (result with { ErrorMessage = $"{currentName} cannot be renamed now; it may be locked." }, null);
            }
        }
        catch
        {
            // Any exception, cancellation of the wait included, disposes the device before
            // rethrowing, since the caller never receives it.
            device.Dispose();
            throw;
        }

        // Ownership of the open device passes to the caller.
        return (result with { CanRename = true, Stage = DeviceRenameStage.Completed }, device);
    }

    /// <summary>
    /// Each call opens a separate routing device that the caller must dispose.
    /// </summary>
    private DanteRoutingDevice OpenDevice(string name) =>
        new(_nativeApi, _dispatcher, _requestPool, _deviceFactory.Handle, name);

    /// <summary>
    /// Returns its argument, so each exit can be written as return Log(...); Success is read from
    /// the record, and no-op successes are marked in the message.
    /// </summary>
    private DeviceRenameResult Log(DeviceRenameResult result)
    {
        if (result.Success)
        {
            _logger.LogInformation("Device {PreviousName} renamed to {DesiredName}{NoOp}",
                result.PreviousName, result.DesiredName, result.WasNoOp ? " (no change)" : string.Empty);
        }
        else
        {
            _logger.LogWarning("Renaming device {PreviousName} to {DesiredName} stopped at {Stage}: {Error}",
                result.PreviousName, result.DesiredName, result.Stage, result.ErrorMessage);
        }

        return result;
    }
}
