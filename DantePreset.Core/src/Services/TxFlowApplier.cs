using Microsoft.Extensions.Logging;
using Dante.Core.Routing;
using Dante.Core.Services;
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

/// <summary>
/// Owns the "clear + program" half of an apply pass: deletes every existing TX flow on a
/// device, and programs a preset's target flow set via the
/// <see cref="IDanteRoutingService.CreateMulticastTxFlowsAsync"/> primitive.
/// </summary>
internal static class TxFlowApplier
{
    /// <summary>
    /// Enumerates every TX flow currently on <paramref name="deviceName"/> via
    /// <see cref="IDanteRoutingService.GetDeviceTxFlowsAsync"/>, then deletes them per media type.
    /// </summary>
    /// <returns>
    /// The flow list that was present on <paramref name="deviceName"/> before deletion — empty
    /// when the device already had no TX flows.
    /// </returns>
    internal static async Task<IReadOnlyList<MulticastTxFlowInfo>> DeleteExistingFlowsAsync(
        IDanteRoutingService routingService,
        string deviceName,
        CancellationToken ct)
    {
        var current = await routingService
            .GetDeviceTxFlowsAsync(deviceName, ct)
            .ConfigureAwait(false);

        // Group by media type so each delete call targets a single media type.
        foreach (var mediaGroup in current.Flows.GroupBy(f => f.MediaType))
        {
            // GroupBy never yields an empty group, so this check only guards against that shape
            // changing.
            var ids = mediaGroup.Select(f => f.Id).ToList();
            if (ids.Count == 0)
            {
                continue;
            }

            var result = await routingService
                .DeleteMulticastTxFlowsAsync(deviceName, mediaGroup.Key, ids, ct)
                .ConfigureAwait(false);

            // A result that is still converging counts as accepted here, so only a definite
            // failure aborts the pass; later media groups are never attempted after a throw.
            if (!result.Success && !result.IsConverging)
            {
                // A failed delete is fatal for the whole apply pass: programming new flows
                // on top of flows we failed to clear would leave stale flows behind.
                throw new InvalidOperationException(result.ErrorMessage ?? "Failed to clear existing TX flows on " + deviceName + ".");
            }
        }

        // Callers get the pre-delete snapshot, not a fresh read; it does not reflect which deletes
        // were still converging.
        return current.Flows;
    }

    /// <summary>
    /// Programs a target preset's complete multicast TX flow set on
    /// <paramref name="deviceName"/> with one <see cref="IDanteRoutingService.CreateMulticastTxFlowsAsync"/>
    /// call. No-ops when <paramref name="presetFlows"/> is empty.
    /// </summary>
    /// <remarks>
    /// Per-flow failures are logged via <paramref name="logger"/> and NOT thrown. Only when EVERY
    /// flow in the batch fails do we throw.
    /// </remarks>
    internal static async Task CreateFlowsAsync(
        IDanteRoutingService routingService,
        ILogger logger,
        string deviceName,
        IReadOnlyList<PresetTxFlow> presetFlows,
        CancellationToken ct)
    {
        if (presetFlows.Count == 0)
        {
            return;
        }

        var requests = presetFlows
            .Select(f => new MulticastFlowRequest(
                MapMediaType(f.MediaType),
                f.DanteId.ToString(),
                f.SlotChannelIds,
                f.DanteId))
            .ToList();

        var outcomes = await routingService
            .CreateMulticastTxFlowsAsync(deviceName, requests, ct)
            .ConfigureAwait(false);

        // Converging outcomes are treated like successes, matching the delete path, so they are
        // neither logged nor counted toward the all-failed check.
        var failed = outcomes.Where(o => !o.Result.Success && !o.Result.IsConverging).ToList();
        if (failed.Count == 0)
        {
            return;
        }

        foreach (var outcome in failed)
        {
            logger.LogWarning(
                "TxFlowApplier: failed to create flow (danteId={DanteId}, media={MediaType}) on {DeviceName}: {Error}",
                outcome.Request.DanteId,
                outcome.Request.MediaType,
                deviceName,
                outcome.Result.ErrorMessage);
        }

        // Comparing against the request count assumes one outcome per request; a partial success
        // only logs and returns normally.
        if (failed.Count == requests.Count)
        {
            // Only the first failure's message is surfaced; the rest are in the warnings above.
            throw new InvalidOperationException(
                failed[0].Result.ErrorMessage ?? "All TX flow creations on " + deviceName + " failed.");
        }
    }

    /// <summary>
    /// Any value other than Video, including values added to the enum later, maps to Audio.
    /// </summary>
    private static MediaType MapMediaType(PresetMediaType mediaType) => mediaType switch
    {
        PresetMediaType.Video => MediaType.Video,
        _ => MediaType.Audio,
    };
}
