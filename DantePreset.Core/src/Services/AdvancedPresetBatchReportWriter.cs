/*
 * Appends one summary row per batch execution to a CSV in the given folder and, when phase
 * diagnostics exist, writes a separate details CSV for that run under a "details" subfolder.
 * WriteExecution holds one lock over both writes, so concurrent calls on the same instance never
 * interleave rows. The header row is written only when the main file does not exist yet. Numbers
 * and timestamps are formatted with the invariant culture, and every field passes through
 * EscapeCsvField before being joined with commas.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DantePreset.Core.Results;

namespace DantePreset.Core.Services;

public sealed class AdvancedPresetBatchReportWriter : IAdvancedPresetBatchReportWriter
{
    private static readonly string[] MainCsvHeader =
    [
        "RunId", "FileName", "RoundNumber", "Timestamp", "Outcome",
        "DevicePoolCount", "DevicePoolNames", "ElapsedMilliseconds", "Message"
    ];

    private static readonly string[] DetailCsvHeader =
    [
        "Phase", "Outcome", "RequestType", "RequestCount", "EntryCount",
        "Reason", "ElapsedMilliseconds", "PresetDeviceName", "ObservedDeviceName"
    ];

    private const string MainCsvFileName = "advanced-preset-batch-report.csv";
    private const string DetailsSubfolderName = "details";

    private readonly string _folderPath;
    private readonly string _mainCsvPath;
    private readonly object _writeLock = new();

    public AdvancedPresetBatchReportWriter(string folderPath)
    {
        _folderPath = folderPath;
        Directory.CreateDirectory(_folderPath);
        _mainCsvPath = Path.Combine(_folderPath, MainCsvFileName);
    }

    public void WriteExecution(
        AdvancedPresetBatchExecutionRecord record,
        IReadOnlyList<PresetApplyDiagnostic> phaseDiagnostics)
    {
        // The lock covers both the main row and the details file, so a run's summary and details
        // are written together before another call starts.
        lock (_writeLock)
        {
            WriteMainRow(record);

            if (phaseDiagnostics.Count > 0)
                WriteDetailFile(record.RunId, phaseDiagnostics);
        }
    }

    private void WriteMainRow(AdvancedPresetBatchExecutionRecord record)
    {
        // Existence is checked before the writer is opened, because opening in append mode creates
        // the file, and the check would then always be false.
        bool isNewFile = !File.Exists(_mainCsvPath);

        using var writer = new StreamWriter(_mainCsvPath, append: true, Encoding.UTF8);

        if (isNewFile)
            writer.WriteLine(string.Join(",", MainCsvHeader));

        // Pool names share one column, separated by semicolons: for example, ["A","B"] becomes
        // "A;B".
        var poolNames = string.Join(";", record.DevicePoolNames);
        // The "o" format keeps the full round-trip timestamp. The long cast truncates Elapsed, so
        // 12.9 ms is written as 12.
        var fields = new[]
        {
            record.RunId,
            record.FileName,
            record.RoundNumber.ToString(CultureInfo.InvariantCulture),
            record.Timestamp.ToString("o", CultureInfo.InvariantCulture),
            record.Outcome.ToString(),
            record.DevicePoolCount.ToString(CultureInfo.InvariantCulture),
            poolNames,
            ((long)record.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
            record.Message ?? string.Empty
        };

        writer.WriteLine(string.Join(",", fields.Select(EscapeCsvField)));
    }

    private void WriteDetailFile(string runId, IReadOnlyList<PresetApplyDiagnostic> phaseDiagnostics)
    {
        var detailDir = Path.Combine(_folderPath, DetailsSubfolderName);
        Directory.CreateDirectory(detailDir);

        // The file name comes from the RunId, so each run gets its own details file.
        var detailPath = Path.Combine(detailDir, $"{runId}.details.csv");
        // append is false, so any earlier details file for the same RunId is overwritten, and the
        // header is written unconditionally.
        using var writer = new StreamWriter(detailPath, append: false, Encoding.UTF8);

        writer.WriteLine(string.Join(",", DetailCsvHeader));

        foreach (var d in phaseDiagnostics)
        {
            var fields = new[]
            {
                d.Phase.ToString(),
                d.Outcome.ToString(),
                d.RequestType,
                d.RequestCount.ToString(CultureInfo.InvariantCulture),
                d.EntryCount.ToString(CultureInfo.InvariantCulture),
                d.Reason ?? string.Empty,
                d.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                d.PresetDeviceName,
                d.ObservedDeviceName
            };

            writer.WriteLine(string.Join(",", fields.Select(EscapeCsvField)));
        }
    }

    private static string EscapeCsvField(string field)
    {
        // A field with a comma, quote or line break is wrapped in quotes, with inner quotes
        // doubled: a,"b becomes "a,""b".
        if (field.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        return field;
    }
}
