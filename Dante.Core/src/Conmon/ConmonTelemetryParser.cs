using System;
using Dante.Core.Interop;

namespace Dante.Core.Conmon
{
    public sealed class ConmonTelemetryParser : IConmonTelemetryParser
    {
        private const ushort MaxValues = 1024;
        private const int AudSuccess = 0;

        /// <summary>
        /// Extracts the per-channel TX signal peak bytes from a telemetry body via the native layer.
        /// The channel is the implicit enumeration index of the returned array.
        /// Returns null when the body is empty or the native decoder fails.
        /// </summary>
        public byte[] TryGetTxSignalPresence(byte[] body, ushort bodyLength)
        {
            if (body == null || bodyLength == 0)
            {
                return null;
            }

            var peaksOut = new byte[MaxValues];
            var rxPeaksOut = new byte[MaxValues];
            // Both lengths go in as buffer capacities and come back rewritten by the native layer
            // with counts filled.
            ushort txCount = MaxValues;
            ushort rxCount = MaxValues;

            var result = NativeDanteApi.ConmonTelemetryGetSignalPresence(
                body,
                bodyLength,
                out var sequenceNumber,
                ref txCount,
                peaksOut,
                ref rxCount,
                rxPeaksOut);
            // Any non-zero native result is treated as a decode failure, distinct from a decoded
            // but empty message.
            if (result != AudSuccess)
            {
                return null;
            }

            // The native call may report more values than the buffer holds, so the count is
            // clamped to the buffer size; with the 1024-value buffers a report of 2000 yields 1024
            // peaks.
            int count = Math.Min(txCount, peaksOut.Length);
            if (count <= 0)
            {
                return Array.Empty<byte>();
            }

            var peaks = new byte[count];
            Array.Copy(peaksOut, peaks, count);
            return peaks;
        }
    }
}
