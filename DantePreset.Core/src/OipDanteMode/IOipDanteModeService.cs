using OipDanteMode.Core.Results;

namespace OipDanteMode.Core.Services;

public interface IOipDanteModeService
{
    /// <summary>
    /// Switches Source 1 of the device known on the Dante network by this name to Dante; the
    /// outcome, not an exception, reports a device that cannot be reached or refuses.
    /// </summary>
    Task<OipDanteModeOutcome> ApplyDanteModeAsync(string deviceName, CancellationToken ct);
}
