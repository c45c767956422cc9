/*
 * Sorts a single telemetry peak byte into a red, green or grey signal level.
 */
using Dante.Core.Services;

namespace Dante.Core.Conmon
{
    public static class TelemetrySignalDecoder
    {
        // Bands: [1,123] = GREEN, >= 124 = GREY, 0 = RED (clip).
        public const byte GreenFloorPeak = 0x7B;

        public const byte ClipPeak = 0x00;

        public static AudioSignalLevel Classify(byte peak)
        {
            // Zero must be checked first, because it also passes the green bound below and would
            // otherwise be reported as Green.
            if (peak == ClipPeak)   return AudioSignalLevel.Red;
            if (peak <= GreenFloorPeak) return AudioSignalLevel.Green;
            return AudioSignalLevel.Grey;
        }
    }
}
