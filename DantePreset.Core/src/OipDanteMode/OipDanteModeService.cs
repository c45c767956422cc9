/*
 * Switches a Dante device's Source 1 to Dante mode over the device's HTTP API. The routing service
 * first resolves the device name to its addresses. A client is then built for the first address
 * and the configured port, with the configured username and password as its credential. The status
 * is read before anything is written, so a device without Dante mode fails and one already on
 * Dante is a no-op. Errors are returned as a Failed outcome.
 */
using BrileRa.Device.Abstractions;
using BrileRa.Device.Authentication;
using BrileRa.Device.Models;
using Dante.Core.Services;
using Microsoft.Extensions.Logging;
using OipDanteMode.Core.Models;
using OipDanteMode.Core.Results;

namespace OipDanteMode.Core.Services;

/// <summary>
/// Resolves the Dante device name to its address through the routing service and switches the
/// device's Source 1 to Dante over its HTTP API, through a client from the factory AddOipDevice
/// registers.
/// </summary>
public sealed class OipDanteModeService : IOipDanteModeService
{
    private readonly IDanteRoutingService _routingService;
    private readonly Func<string, OipCredential, IOipDeviceClient> _clientFactory;
    private readonly OipDanteModeSettings _settings;
    private readonly ILogger<OipDanteModeService> _logger;

    public OipDanteModeService(
        IDanteRoutingService routingService,
        Func<string, OipCredential, IOipDeviceClient> clientFactory,
        OipDanteModeSettings settings,
        ILogger<OipDanteModeService> logger)
    {
        _routingService = routingService;
        _clientFactory = clientFactory;
        _settings = settings;
        _logger = logger;
    }

    public async Task<OipDanteModeOutcome> ApplyDanteModeAsync(string deviceName, CancellationToken ct)
    {
        // Any exception becomes a Failed outcome carrying its message, except once the token has
        // been cancelled; the filter then lets it propagate, so a cancellation is not reported as
        // a device failure.
        try
        {
            var addresses = await _routingService.GetDeviceAddressesAsync(deviceName, ct).ConfigureAwait(false);
            // Only the first address is used; an empty list returns before any client is created.
            if (addresses.Count == 0)
                return new(OipDanteModeOutcomeKind.Failed, $"No address is known for '{deviceName}'.");

            // The host string joins the address and the port, e.g. address A and the default port
            // 80 give "A:80". The client is disposed when the method returns, on every path.
            using var client = _clientFactory(
                $"{addresses[0].Address}:{_settings.HttpPort}",
                new OipCredential(_settings.Username, _settings.Password));
            var status = await client.GetSource1StatusAsync(ct).ConfigureAwait(false);
            if (!status.DantePresent)
                return new(OipDanteModeOutcomeKind.Failed, "The device has no Dante mode.");
            if (status.ActiveSource == Source1Kind.Dante)
                return new(OipDanteModeOutcomeKind.NoOp, "Source 1 is already Dante.");

            var result = await client.SetDanteModeAsync(true, ct).ConfigureAwait(false);
            _logger.LogInformation("Dante mode set on {DeviceName}: {Success}", deviceName, result.IsSuccess);
            return result.IsSuccess
                ? new(OipDanteModeOutcomeKind.Applied)
                : new(OipDanteModeOutcomeKind.Failed, "The device did not accept Dante mode.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Dante mode not applied on {DeviceName}", deviceName);
            return new(OipDanteModeOutcomeKind.Failed, ex.Message);
        }
    }
}
