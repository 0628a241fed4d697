using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// One finished job. Raw facts are stored; Finished, Status and Preset are worded when read, so the
/// history grid follows a language change on refresh.
/// </summary>
public sealed class ConversionHistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset FinishedUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool Success { get; set; }
    public List<string> InputPaths { get; set; } = [];
    public string PresetId { get; set; } = string.Empty;
    public string PresetName { get; set; } = string.Empty;
    public string? OutputPath { get; set; }
    public string? Error { get; set; }
    public string? DiagnosticLog { get; set; }
    public int Retries { get; set; }
    /// <summary>
    /// The settings the job ran with, restored onto the item when it is retried.
    /// </summary>
    public JobConversionOptions? JobOptions { get; set; }

    [JsonIgnore] public string Finished => FinishedUtc.ToLocalTime().ToString("g", LocalizationService.Current.Culture);
    [JsonIgnore] public string Status => LocalizationService.Current.Text(Success ? "Completed" : "Failed");
    [JsonIgnore] public string Preset => LocalizationService.Current.PresetName(PresetName);
    [JsonIgnore] public string InputText => string.Join("; ", InputPaths);
    [JsonIgnore] public bool CanOpenOutput => Success && File.Exists(OutputPath);
    [JsonIgnore] public bool HasDiagnosticLog => !string.IsNullOrWhiteSpace(DiagnosticLog);
    /// <summary>
    /// Like a queue item, only a failed job offers a retry, and only with an input to queue again.
    /// </summary>
    [JsonIgnore] public bool CanRetry => !Success && InputPaths.Count > 0;
}

/// <summary>
/// The history lives in history.json; only the newest entries are kept so the file stays small.
/// </summary>
public sealed class ConversionHistoryService(string? path = null)
{
    private const int MaximumEntries = 1000;
    public string HistoryPath { get; } = Path.GetFullPath(path ?? AppDataPaths.UnderProduct("history.json"));

    public List<ConversionHistoryEntry> Load()
        => File.Exists(HistoryPath) ? JsonFileStore.Read<List<ConversionHistoryEntry>>(HistoryPath, 64 * 1024 * 1024) : [];

    public void Append(ConversionHistoryEntry entry)
    {
        var entries = Load();
        entries.Add(entry);
        JsonFileStore.Write(HistoryPath, entries.TakeLast(MaximumEntries).ToList());
    }

    public void Clear() => JsonFileStore.Write(HistoryPath, new List<ConversionHistoryEntry>());

    /// <summary>
    /// A joined job records every input; the retry count is the item's own, since only single items
    /// are retried.
    /// </summary>
    public static ConversionHistoryEntry Create(IEnumerable<MediaItem> items, ConversionSettings settings, ConversionResult result, bool isRetry)
    {
        var inputs = items.ToList();
        return new()
        {
            Success = result.Success,
            InputPaths = inputs.Select(item => item.FilePath).ToList(),
            PresetId = settings.Preset.Id,
            PresetName = settings.Preset.Name,
            OutputPath = result.OutputPath,
            Error = result.Error,
            DiagnosticLog = result.DiagnosticLog,
            Retries = isRetry ? Math.Max(1, inputs.Max(item => item.RetryCount)) : 0,
            JobOptions = JobConversionOptions.From(settings)
        };
    }

    /// <summary>
    /// The newest entries come first; the search matches inputs, output, preset, status and error.
    /// </summary>
    public static IEnumerable<ConversionHistoryEntry> Filter(IEnumerable<ConversionHistoryEntry> entries, string search, bool failedOnly)
        => entries.Where(entry => (!failedOnly || !entry.Success)
                && (string.IsNullOrWhiteSpace(search)
                    || new[] { entry.InputText, entry.OutputPath, entry.Preset, entry.Status, entry.Error }
                        .Any(text => text?.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase) == true)))
            .OrderByDescending(entry => entry.FinishedUtc);

    public static void ExportCsv(string path, IEnumerable<ConversionHistoryEntry> entries)
    {
        var csv = new StringBuilder();
        var text = LocalizationService.Current;
        csv.AppendLine(string.Join(",", new[] { "Finished", "Status", "Input", "Preset", "Output", "Retries", "Error" }.Select(header => Quote(text.Text(header)))));
        foreach (var entry in entries)
            csv.AppendLine(string.Join(",", new[] { entry.Finished, entry.Status, entry.InputText, entry.Preset, entry.OutputPath, entry.Retries.ToString(text.Culture), entry.Error }.Select(Quote)));
        // UTF-8 with a byte-order mark, so spreadsheet programs read non-English text correctly.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes fields that hold a comma, quote or line break, and defuses text a spreadsheet would
    /// run as a formula.
    /// </summary>
    private static string Quote(string? value)
    {
        value ??= "";
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@') value = "'" + value;
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
}
