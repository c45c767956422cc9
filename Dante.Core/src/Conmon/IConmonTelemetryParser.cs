namespace Dante.Core.Conmon
{
    /// <summary>
    /// Decodes ConMon telemetry bodies.
    /// </summary>
    public interface IConmonTelemetryParser
    {
        byte[]? TryGetTxSignalPresence(byte[] body, ushort bodyLength);
    }
}
