/*
 * Tracks whether the primary and secondary network adapter ids saved in settings appear in the
 * provider's current interface list, and reports each as Ok or Problem. Start subscribes to the
 * operating system's network change events and starts a two-second timer. Both paths call
 * Evaluate, and Refresh calls it directly. Evaluate rebuilds all three status values and raises
 * StatusChanged only when one of them differs. Dispose sets a flag that makes later Evaluate calls
 * return early, then unsubscribes from the events and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DanteMatrixApp.UI.Embedded.Models;
using Microsoft.Extensions.Logging;

namespace DanteMatrixApp.UI.Embedded.Services
{
    /// <summary>
    /// Default <see cref="INetworkLinkStatusService"/>. Reports
    /// <see cref="NetworkLinkStatus.Ok"/> when the stored adapter id is among the
    /// interfaces returned by the provider, otherwise
    /// <see cref="NetworkLinkStatus.Problem"/>. Secondary is only active when the
    /// user has stored a non-empty secondary NIC id.
    /// </summary>
    public sealed class OsNicLinkStatusService : INetworkLinkStatusService, IDisposable
    {
        /// <summary>
        /// Time between timer checks. Network change events can trigger extra checks in between.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        private readonly INetworkInterfaceProvider _provider;
        private readonly INetworkInterfaceSettingsStore _settingsStore;
        private readonly ILogger<OsNicLinkStatusService> _logger;
        /// <summary>
        /// _gate guards _started and _timer between Start and Dispose. Evaluate never takes it and
        /// serializes on _evaluateLock instead.
        /// </summary>
        private readonly object _gate = new();
        private readonly Lock _evaluateLock = new();

        private Timer? _timer;
        private bool _started;
        /// <summary>
        /// An int so that Interlocked.Exchange can set it exactly once. Other code reads it with
        /// Volatile.Read.
        /// </summary>
        private int _disposed;

        public OsNicLinkStatusService(
            INetworkInterfaceProvider provider,
            INetworkInterfaceSettingsStore settingsStore,
            ILogger<OsNicLinkStatusService> logger)
        {
            _provider = provider;
            _settingsStore = settingsStore;
            _logger = logger;
        }

        /// <summary>
        /// Stays Problem until the first evaluation finds the adapter.
        /// </summary>
        public NetworkLinkStatus PrimaryStatus { get; private set; } = NetworkLinkStatus.Problem;

        public NetworkLinkStatus SecondaryStatus { get; private set; } = NetworkLinkStatus.Problem;

        public bool IsSecondaryConfigured { get; private set; }

        public event EventHandler? StatusChanged;

        public void Start()
        {
            lock (_gate)
            {
                // A second Start, or a Start after Dispose, does nothing.
                if (_started || Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                _started = true;
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
                // A due time of zero runs the first check at once on a thread pool thread.
                // Evaluate also runs from network change events and Refresh, one at a time.
                _timer = new Timer(_ => Evaluate(), null, TimeSpan.Zero, PollInterval);
            }
        }

        public void Refresh() => Evaluate();

        private void OnNetworkChanged(object? sender, EventArgs e) => Evaluate();

        private void Evaluate()
        {
            // A check that has already passed this point can still finish after Dispose and raise
            // StatusChanged.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // One check at a time, so an older result never overwrites a newer one.
            using var evaluation = _evaluateLock.EnterScope();
            NetworkLinkStatus newPrimary;
            NetworkLinkStatus newSecondary;
            bool newSecondaryConfigured;

            try
            {
                // With no settings, both ids are null.
                NetworkInterfaceSettings? settings = _settingsStore.Load();
                string? primaryId = settings?.PrimaryNicId;
                string? secondaryId = settings?.SecondaryNicId;

                IReadOnlyList<NetworkInterfaceInfo> available = _provider.GetInterfaces();

                newSecondaryConfigured = !string.IsNullOrEmpty(secondaryId);

                // With no primary id stored, treatNullAsAny makes the primary Ok whenever at least
                // one interface exists.
                newPrimary = MatchAndUp(primaryId, treatNullAsAny: true, available)
                    ? NetworkLinkStatus.Ok
                    : NetworkLinkStatus.Problem;

                // The && short-circuits, so an unconfigured secondary is Problem without calling
                // MatchAndUp.
                newSecondary = newSecondaryConfigured && MatchAndUp(secondaryId, treatNullAsAny: false, available)
                    ? NetworkLinkStatus.Ok
                    : NetworkLinkStatus.Problem;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to evaluate network link status; reporting Problem.");
                newPrimary = NetworkLinkStatus.Problem;
                newSecondary = NetworkLinkStatus.Problem;
                // Settings could not be read, so the previous configured flag is kept.
                newSecondaryConfigured = IsSecondaryConfigured;
            }

            // Repeated checks with identical results raise nothing.
            if (newPrimary == PrimaryStatus
                && newSecondary == SecondaryStatus
                && newSecondaryConfigured == IsSecondaryConfigured)
            {
                return; // No change.
            }

            // All three values are set before the event, so handlers see a consistent set.
            PrimaryStatus = newPrimary;
            SecondaryStatus = newSecondary;
            IsSecondaryConfigured = newSecondaryConfigured;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private static bool MatchAndUp(string? nicId, bool treatNullAsAny, IReadOnlyList<NetworkInterfaceInfo> available)
        {
            if (string.IsNullOrEmpty(nicId))
            {
                // An empty id with two interfaces gives true for the primary and false for the
                // secondary. With no interfaces, both give false.
                return treatNullAsAny && available.Count > 0;
            }

            // The match is ordinal and case-sensitive. Only presence in the list is tested.
            return available.Any(nic => string.Equals(nic.Id, nicId, StringComparison.Ordinal));
        }

        public void Dispose()
        {
            // Only the first Dispose continues. The flag is set before taking _gate, so a Start
            // that runs afterwards sees it and returns.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            lock (_gate)
            {
                // Events are only removed if Start added them.
                if (_started)
                {
                    System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                    System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
                }

                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
