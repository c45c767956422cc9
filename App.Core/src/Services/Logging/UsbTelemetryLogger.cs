using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace App.Core.Services.Logging;

/// <summary>
/// One log line per USB extender CGI call. The host sets <see cref="Logger"/>; until then the
/// lines are dropped.
/// </summary>
public static class UsbTelemetryLogger
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void LogApiCall(string method, string url, bool success, string correlationId)
    {
        Logger.Log(success ? LogLevel.Information : LogLevel.Warning,
            "[{CorrelationId}] {Method} {Url} succeeded={Success}", correlationId, method, url, success);
    }
}
