/*
 * Subscribes to a browse session's add, change and remove streams, keeps the resulting devices in
 * one locked list, and republishes outcomes as discovered, renamed and removed streams. Adds and
 * changes both go through ProcessDeviceUpdate, which matches an incoming device by identity and
 * then by case-insensitive name, and emits exactly one rename or discovery event per update.
 * Removals drop the matching entry and, when the device has an identity, leave a timestamped
 * tombstone that a later update can consume to report a rename. Tombstones expire against
 * DeviceRenameReconciliationWindow and are pruned on each update. Start and Stop are serialized by
 * a semaphore, while list and tombstone access is serialized by locking the list.
 */
using Dante.Core.Browsing;
using Dante.Core.Interop;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;

namespace Dante.Core.Services
{
    /// <summary>
    /// Keeps a Dante browse session open and reconciles device add, change and
    /// remove updates into a single stable list. Removed devices with a known
    /// identity are remembered for a limited window so that a device that comes
    /// back under a new name is reported as a rename instead of a new discovery.
    /// </summary>
    public class DanteDiscoveryService : IDanteDiscoveryService, IDisposable
    {
        private readonly DanteBrowseSession _session;
        private readonly DanteCoreOptions _options;
        private readonly ILogger<DanteDiscoveryService> _logger;
        private readonly IDisposable _deviceAddedSubscription;
        private readonly IDisposable _deviceChangedSubscription;
        private readonly IDisposable _deviceRemovedSubscription;
        /// <summary>
        /// Serializes StartAsync and Stop so that checking and flipping _isRunning happens together
        /// with the session start or stop; a semaphore is used because StartAsync awaits while
        /// holding it.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
        private readonly Subject<DanteDevice> _deviceDiscovered = new();
        private readonly Subject<DeviceRenamedEventArgs> _deviceRenamed = new();
        private readonly Subject<DanteDevice> _deviceRemoved = new();
        /// <summary>
        /// Also serves as the lock object for itself and for _identityTombstones; every read or
        /// write of either collection happens inside lock(_devices).
        /// </summary>
        private readonly List<DanteDevice> _devices = new();
        /// <summary>
        /// Each entry holds the last removed device for an identity and its removal time. Entries
        /// are taken out when matched by an update, so one tombstone yields at most one rename
        /// event.
        /// </summary>
        private readonly Dictionary<DanteDeviceIdentity, IdentityTombstone> _identityTombstones = new();
        /// <summary>
        /// 0 until Dispose first runs, then 1; Interlocked.Exchange lets only the first caller
        /// continue.
        /// </summary>
        private int _disposeState;
        private bool _isRunning;

        private sealed record IdentityTombstone(
            DanteDevice Device,
            DateTimeOffset RemovedAt);

        public DanteDiscoveryService(
            DanteBrowseSession session,
            DanteCoreOptions options,
            ILogger<DanteDiscoveryService>? logger = null)
        {
            _session = session;
            _options = options;
            // The no-op logger fallback lets every logging call below run without null checks.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DanteDiscoveryService>.Instance;

            // Handlers are attached once here and stay attached across any number of Stop and
            // Start cycles, until Dispose.
            _deviceAddedSubscription = _session.DeviceAdded.Subscribe(OnDeviceAdded);
            _deviceChangedSubscription = _session.DeviceChanged.Subscribe(OnDeviceChanged);
            _deviceRemovedSubscription = _session.DeviceRemoved.Subscribe(OnDeviceRemoved);

            // AsObservable hides the subjects, so consumers can subscribe but cannot push or
            // complete events themselves.
            DeviceDiscovered = _deviceDiscovered.AsObservable();
            DeviceRenamed = _deviceRenamed.AsObservable();
            DeviceRemoved = _deviceRemoved.AsObservable();
        }

        public IObservable<DanteDevice> DeviceDiscovered { get; }
        public IObservable<DeviceRenamedEventArgs> DeviceRenamed { get; }
        public IObservable<DanteDevice> DeviceRemoved { get; }

        public IReadOnlyList<DanteDevice> Devices
        {
            get
            {
                // Copying under the lock returns a snapshot: later updates do not change it, and
                // callers cannot mutate the internal list.
                lock (_devices) { return _devices.ToArray(); }
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A call while already running is a no-op.
                if (_isRunning) return;

                // The browse-type value is fixed here and passed unchanged to the session.
                var browseTypes = 61u;
                var browseConfig = BuildBrowseConfig();
                await _session.StartAsync(browseTypes, browseConfig, cancellationToken).ConfigureAwait(false);
                // Set only after the session start completes; if it throws or is canceled, the
                // flag stays false and a later call tries again.
                _isRunning = true;
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        /// <summary>
        /// Stops the current native browse session and starts a new one. All
        /// currently-known devices are fired as Removed first so consumers
        /// drop them; the new session will refire Added as devices are rediscovered.
        /// </summary>
        public async Task RestartAsync(CancellationToken cancellationToken = default)
        {
            // The snapshot must be taken before Stop, because Stop clears _devices and there would
            // be nothing left to announce as removed.
            DanteDevice[] snapshot;
            lock (_devices)
            {
                snapshot = _devices.ToArray();
            }

            Stop();

            foreach (var d in snapshot)
            {
                // Removal events are pushed straight onto the subject, bypassing OnDeviceRemoved,
                // so none of these devices leave a tombstone.
                _deviceRemoved.OnNext(d);
            }

            lock (_devices)
            {
                // Stop skips its own clearing when the service was not running, so tombstones are
                // cleared here as well before the new session starts.
                _identityTombstones.Clear();
            }

            await StartAsync(cancellationToken).ConfigureAwait(false);
        }

        private DanteWrapperBrowseConfig BuildBrowseConfig()
        {
            // Defaults to a single interface index of 0. With configured indices, at most the
            // first two are used: [3, 7, 9] gives a count of 2 with indices 3 and 7, while [5]
            // gives a count of 1, index 5, and the second index left at 0.
            var indices = _options.InterfaceIndices;
            var config = new DanteWrapperBrowseConfig
            {
                InterfaceBitmask = 0xFFFFFFFFu,
                NumInterfaceIndexes = 1,
                InterfaceIndex0 = 0,
                InterfaceIndex1 = 0,
                Localhost = 1,
                ResolveTimeout = 0
            };

            if (indices != null && indices.Count > 0)
            {
                config.NumInterfaceIndexes = (uint)Math.Min(indices.Count, 2);
                config.InterfaceIndex0 = indices[0];
                if (indices.Count > 1) config.InterfaceIndex1 = indices[1];
            }

            return config;
        }

        public void Stop()
        {
            // Blocks synchronously because Stop is also called from Dispose and RestartAsync.
            _lifecycleGate.Wait();
            try
            {
                // Returning here still releases the gate in finally, but it skips the clearing
                // below, so a service that is not running keeps its list.
                if (!_isRunning) return;

                _session.StopBrowsing();
                _isRunning = false;
            }
            finally
            {
                _lifecycleGate.Release();
            }

            // Clearing happens after the gate is released, under the list lock, and raises no
            // Removed events.
            lock (_devices)
            {
                _devices.Clear();
                _identityTombstones.Clear();
            }
        }

        public void Dispose()
        {
            // Makes Dispose idempotent; repeat calls return at once.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0)
            {
                return;
            }

            // Stop runs first because it needs the gate disposed at the end. Session subscriptions
            // are detached before the subjects complete, so handlers stop feeding them.
            Stop();
            _deviceAddedSubscription.Dispose();
            _deviceChangedSubscription.Dispose();
            _deviceRemovedSubscription.Dispose();
            _deviceDiscovered.OnCompleted();
            _deviceRenamed.OnCompleted();
            _deviceRemoved.OnCompleted();
            _deviceDiscovered.Dispose();
            _deviceRenamed.Dispose();
            _deviceRemoved.Dispose();
            _lifecycleGate.Dispose();
        }

        /// <summary>
        /// Adds and changes are handled identically; matching against the list decides whether an
        /// update is new, in-place or a rename.
        /// </summary>
        private void OnDeviceAdded(DanteDevice device)
        {
            ProcessDeviceUpdate(device);
        }

        private void OnDeviceChanged(DanteDevice device)
        {
            ProcessDeviceUpdate(device);
        }

        /// <summary>
        /// The outcome is decided under the lock, but the event is published only after the lock is
        /// released, so subscriber code never runs while _devices is held.
        /// </summary>
        private void ProcessDeviceUpdate(DanteDevice device)
        {
            DeviceRenamedEventArgs? renameEvent = null;

            lock (_devices)
            {
                // Pruning first ensures an expired tombstone cannot produce a rename in this
                // update.
                PruneExpiredTombstones(DateTimeOffset.UtcNow);

                // FindByIdentity returns -1 for a device without an identity, so such devices
                // always fall through to the name search.
                var exactIndex = FindByIdentity(device);

                if (exactIndex < 0)
                {
                    exactIndex = _devices.FindIndex(existing =>
                        string.Equals(existing.Name, device.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (exactIndex >= 0)
                {
                    var existing = _devices[exactIndex];
                    // Handles an identity-bearing device that matches an entry without an
                    // identity, when a tombstone exists for that identity under another name.
                    // Example: "Stage-A" with identity X was removed, and a provisional "Stage-B"
                    // without identity is listed. When "Stage-B" arrives with X, it replaces the
                    // provisional entry and is reported as Stage-A renamed to Stage-B. The
                    // tombstone is removed as soon as it is found, so one whose name equals the
                    // incoming name is dropped without a rename.
                    if (DanteDeviceIdentity.TryCreate(device, out var incomingIdentity) &&
                        !DanteDeviceIdentity.TryCreate(existing, out _) &&
                        _identityTombstones.Remove(incomingIdentity, out var provisionalTombstone) &&
                        !string.Equals(provisionalTombstone.Device.Name, device.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Other identity-less entries carrying the same name are dropped, so one
                        // identified device replaces them all.
                        RemoveProvisionalDuplicates(device.Name, exactIndex);
                        _devices[exactIndex] = device;
                        renameEvent = new DeviceRenamedEventArgs(provisionalTombstone.Device, device, incomingIdentity);
                        _logger.LogInformation(
                            "Reconciled provisional Dante device with discovery identity tombstone. Identity={Identity} OldName={OldName} NewName={NewName} TombstoneAgeMs={TombstoneAgeMs} Result={Result}",
                            incomingIdentity,
                            provisionalTombstone.Device.Name,
                            device.Name,
                            (DateTimeOffset.UtcNow - provisionalTombstone.RemovedAt).TotalMilliseconds,
                            "ReplacedProvisional");
                    }
                    else if (!string.Equals(existing.Name, device.Name, StringComparison.OrdinalIgnoreCase) &&
                        DanteDeviceIdentity.TryCreate(existing, out var oldIdentity) &&
                        DanteDeviceIdentity.TryCreate(device, out var newIdentity) &&
                        oldIdentity == newIdentity)
                    {
                        renameEvent = new DeviceRenamedEventArgs(existing, device, newIdentity);
                    }

                    // In every matched case the entry is replaced by the incoming device, so plain
                    // changes update in place.
                    _devices[exactIndex] = device;
                }
                else if (DanteDeviceIdentity.TryCreate(device, out var identity) &&
                    _identityTombstones.Remove(identity, out var tombstone) &&
                    !string.Equals(tombstone.Device.Name, device.Name, StringComparison.OrdinalIgnoreCase))
                {
                    var provisionalIndex = _devices.FindIndex(existing =>
                        string.Equals(existing.Name, device.Name, StringComparison.OrdinalIgnoreCase));
                    if (provisionalIndex >= 0)
                    {
                        _devices[provisionalIndex] = device;
                    }
                    else
                    {
                        _devices.Add(device);
                    }

                    renameEvent = new DeviceRenamedEventArgs(tombstone.Device, device, identity);
                    _logger.LogInformation(
                        "Reconciled Dante device rename from discovery tombstone. Identity={Identity} OldName={OldName} NewName={NewName} TombstoneAgeMs={TombstoneAgeMs} Result={Result}",
                        identity,
                        tombstone.Device.Name,
                        device.Name,
                        (DateTimeOffset.UtcNow - tombstone.RemovedAt).TotalMilliseconds,
                        provisionalIndex >= 0 ? "ReplacedProvisional" : "AddedRenamed");
                }
                else
                {
                    // Reached when no entry matches and no usable tombstone exists.
                    _devices.Add(device);
                    _logger.LogDebug(
                        "Discovered Dante device without rename reconciliation. Identity={Identity} Name={Name} Result={Result}",
                        DanteDeviceIdentity.TryCreate(device, out var newDeviceIdentity) ? newDeviceIdentity.ToString() : "missing",
                        device.Name,
                        "OrdinaryDiscovery");
                }
            }

            // Each update emits exactly one event: a rename if one was detected, otherwise a
            // discovery, even for an in-place change.
            if (renameEvent != null)
            {
                _deviceRenamed.OnNext(renameEvent);
            }
            else
            {
                _deviceDiscovered.OnNext(device);
            }
        }

        private void OnDeviceRemoved(DanteDevice device)
        {
            var removed = false;
            lock (_devices)
            {
                // The identity match is tried first, then the case-insensitive name.
                var exactIndex = FindByIdentity(device);
                if (exactIndex >= 0)
                {
                    var existing = _devices[exactIndex];
                    // If the identity-matched entry now has a different name, the removal is
                    // ignored: the entry stays, and no event or tombstone is produced.
                    if (!string.Equals(existing.Name, device.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    _devices.RemoveAt(exactIndex);
                    removed = true;
                    if (DanteDeviceIdentity.TryCreate(device, out var identity))
                    {
                        // Overwrites any earlier tombstone for the same identity and restarts its
                        // expiry clock.
                        _identityTombstones[identity] = new IdentityTombstone(device, DateTimeOffset.UtcNow);
                        _logger.LogInformation(
                            "Recorded Dante discovery identity tombstone. Identity={Identity} OldName={OldName} TombstoneAgeMs={TombstoneAgeMs} Result={Result}",
                            identity,
                            device.Name,
                            0,
                            "RemovedAwaitingIdentityRichReplacement");
                    }
                }
                else
                {
                    // The name fallback removes the entry unless both devices have identities and
                    // they differ. For example, listed "Mic-1" with identity X survives a removal
                    // of "Mic-1" with identity Y. This path never records a tombstone.
                    var nameMatch = _devices.FindIndex(existing =>
                        string.Equals(existing.Name, device.Name, StringComparison.OrdinalIgnoreCase));
                    if (nameMatch >= 0 &&
                        !(DanteDeviceIdentity.TryCreate(_devices[nameMatch], out var existingIdentity) &&
                          DanteDeviceIdentity.TryCreate(device, out var removedIdentity) &&
                          existingIdentity != removedIdentity))
                    {
                        _devices.RemoveAt(nameMatch);
                        removed = true;
                    }
                }
            }

            if (removed)
            {
                _deviceRemoved.OnNext(device);
            }
        }

        private void PruneExpiredTombstones(DateTimeOffset now)
        {
            if (_identityTombstones.Count == 0)
            {
                return;
            }

            var window = _options.DeviceRenameReconciliationWindow;
            // A zero or negative window disables rename reconciliation by discarding every
            // tombstone.
            if (window <= TimeSpan.Zero)
            {
                _identityTombstones.Clear();
                return;
            }

            // Iterates a copy so entries can be removed inside the loop. Age equal to the window
            // is kept: with 5 s, a tombstone aged exactly 5 s survives and one aged 5.001 s is
            // dropped.
            foreach (var pair in _identityTombstones.ToArray())
            {
                if (now - pair.Value.RemovedAt <= window)
                {
                    continue;
                }

                _identityTombstones.Remove(pair.Key);
                _logger.LogDebug(
                    "Expired Dante discovery identity tombstone. Identity={Identity} OldName={OldName} TombstoneAgeMs={TombstoneAgeMs} Result={Result}",
                    pair.Key,
                    pair.Value.Device.Name,
                    (now - pair.Value.RemovedAt).TotalMilliseconds,
                    "ExpiredOrdinaryDiscovery");
            }
        }

        private void RemoveProvisionalDuplicates(string name, int retainedIndex)
        {
            // Walks backwards so each RemoveAt does not skip the following element. Same-name
            // entries that have an identity are kept.
            for (var i = _devices.Count - 1; i >= 0; i--)
            {
                if (i == retainedIndex ||
                    !string.Equals(_devices[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!DanteDeviceIdentity.TryCreate(_devices[i], out _))
                {
                    _devices.RemoveAt(i);
                }
            }
        }

        private int FindByIdentity(DanteDevice device)
        {
            if (!DanteDeviceIdentity.TryCreate(device, out var identity))
            {
                return -1;
            }

            // Matching is delegated to DanteDeviceIdentity.Matches, and the first matching entry
            // wins.
            return _devices.FindIndex(existing =>
                DanteDeviceIdentity.Matches(existing, identity, null));
        }
    }
}
