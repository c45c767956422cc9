/*
 * Native ConMon callbacks for the listener session, each run on the native event-loop thread. Each
 * one drops a call whose client handle is zero or whose struct pointer is null. Otherwise it turns
 * the native struct into its managed model with FromNative, wraps that in the matching
 * ConmonEventEnvelope and passes it to TryEnqueueEvent with a label naming the kind of event.
 */
using Dante.Core.Conmon.Models;
using Dante.Core.Interop;

namespace Dante.Core.Conmon;

public sealed partial class ConmonListenerSession
{
    /// <summary>
    /// Runs on a native thread: the message is copied out of native memory and queued.
    /// </summary>
    private void OnNativeMonitoringMessage(nint client, in NativeDanteApi.DanteWrapperConmonMessageNative message)
    {
        if (client == nint.Zero)
        {
            return;
        }

        TryEnqueueEvent(ConmonEventEnvelope.FromMessage(ConmonMonitoringMessage.FromNative(in message)), "monitoring message");
    }

    /// <summary>
    /// Reads at most MaxSubscriptionChangesPerCallback entries of the native array.
    /// </summary>
    private unsafe void OnNativeSubscriptionsChanged(nint client, uint count, nint changes)
    {
        if (client == nint.Zero || changes == nint.Zero)
        {
            return;
        }

        // The address is read as a packed native array, so entries[i] steps by the size of one
        // change struct; count says how many entries follow.
        var entries = (NativeDanteApi.DanteWrapperConmonSubscriptionChangeNative*)changes;
        // Entries past the cap are neither read nor queued: when count is below the cap every
        // entry goes in, and when count is above it the rest of that batch is dropped.
        for (var i = 0; i < Math.Min(count, MaxSubscriptionChangesPerCallback); i++)
        {
            TryEnqueueEvent(
                ConmonEventEnvelope.FromSubscriptionChange(ConmonSubscriptionChange.FromNative(in entries[i])),
                "subscription change");
        }
    }

    private void OnNativeDeviceIdentity(nint client, in NativeDanteApi.DanteWrapperConmonDeviceIdentityNative identity)
    {
        if (client == nint.Zero)
        {
            return;
        }

        TryEnqueueEvent(ConmonEventEnvelope.FromDeviceIdentity(ConmonDeviceIdentity.FromNative(in identity)), "device identity");
    }

    private unsafe void OnNativeInterfaceStatus(nint client, NativeDanteApi.DanteWrapperConmonInterfaceStatusNative* status)
    {
        if (client == nint.Zero || status == null)
        {
            return;
        }

        TryEnqueueEvent(ConmonEventEnvelope.FromInterfaceStatus(ConmonInterfaceStatus.FromNative(in *status)), "interface status");
    }

    private unsafe void OnNativeIfStats(nint client, NativeDanteApi.DanteWrapperConmonIfStatsNative* stats)
    {
        if (client == nint.Zero || stats == null)
        {
            return;
        }

        TryEnqueueEvent(ConmonEventEnvelope.FromIfStats(ConmonIfStats.FromNative(in *stats)), "interface statistics");
    }
}
