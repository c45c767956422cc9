/*
 * Mirrors the facade's device appear, rename and remove events into a sorted set of names,
 * subscribing in the constructor and detaching in Dispose. Every read and write of the set happens
 * under one lock, and the class's own events are raised after the lock is released, so subscriber
 * code never runs while the gate is held. Appear and remove raise Changed only when the set
 * actually changed, while a rename always raises DeviceRenamed and then Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dante.Core.Services
{
    /// <summary>
    /// Keeps a sorted, case-insensitive list of known device names,
    /// updated as devices appear, are renamed or are removed.
    /// </summary>
    public sealed class DeviceCatalog : IDeviceCatalog, IDisposable
    {
        private readonly IDanteFacade _facade;
        private readonly object _gate = new();
        /// <summary>
        /// Ordinal case-insensitive, so "Stage Box" and "STAGE BOX" share one entry, and
        /// enumeration follows that ordering.
        /// </summary>
        private readonly SortedSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept as an int so Dispose can flip it atomically with Interlocked.Exchange.
        /// </summary>
        private int _disposed;

        public DeviceCatalog(IDanteFacade facade)
        {
            _facade = facade ?? throw new ArgumentNullException(nameof(facade));
            _facade.DeviceAppeared += OnDeviceAppeared;
            _facade.DeviceRenamed += OnDeviceRenamed;
            _facade.DeviceRemoved += OnDeviceRemoved;
        }

        public IReadOnlyList<string> DeviceNames
        {
            get
            {
                lock (_gate)
                {
                    // Copies under the lock so callers get a stable list they can enumerate while
                    // events keep changing the set.
                    return _names.ToList();
                }
            }
        }

        public event EventHandler? Changed;
        public event EventHandler<DeviceRenamedEventArgs>? DeviceRenamed;

        private void OnDeviceAppeared(object? sender, DeviceAppearedEventArgs e)
        {
            string? name = e.Device?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            bool changed;
            lock (_gate)
            {
                // Add returns false when a case-insensitively equal name is already present, so a
                // duplicate raises nothing.
                changed = _names.Add(name);
            }

            if (changed)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnDeviceRemoved(object? sender, Browsing.DanteDevice e)
        {
            string? name = e?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            bool changed;
            lock (_gate)
            {
                changed = _names.Remove(name);
            }

            if (changed)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnDeviceRenamed(object? sender, DeviceRenamedEventArgs e)
        {
            string previousName = e.PreviousDevice.Name;
            string currentName = e.CurrentDevice.Name;

            if (string.IsNullOrWhiteSpace(previousName) || string.IsNullOrWhiteSpace(currentName))
            {
                return;
            }

            lock (_gate)
            {
                // The removal result is ignored: if the old name was never recorded, the new one
                // is still added and both events still fire.
                _names.Remove(previousName);
                _names.Add(currentName);
            }

            DeviceRenamed?.Invoke(this, e);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Only the first caller sees 0, so repeated or concurrent calls unsubscribe exactly
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _facade.DeviceAppeared -= OnDeviceAppeared;
            _facade.DeviceRenamed -= OnDeviceRenamed;
            _facade.DeviceRemoved -= OnDeviceRemoved;
        }
    }
}
