/*
 * Loads and saves the user's pro preferences as indented JSON, at a fixed app-data path or at one
 * given to the constructor, and builds a zip support archive. Load never throws: a missing,
 * oversized, linked or unreadable file yields default preferences. Save validates, skips the write
 * when the bytes on disk already match, and otherwise writes a temporary file in the same folder
 * and moves it over the target. The archive gathers app info, current preferences, per-job logs
 * and a bounded walk of the Logs folder, passing every entry through Redact.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class ProPreferencesService(string? path = null)
{
    /// <summary>
    /// This is the shared instance on the default app-data path; WriteDiagnosticsArchive reads
    /// preferences through it, not through any other instance.
    /// </summary>
    public static ProPreferencesService Current { get; } = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The path is made absolute once, at construction, so a relative path is resolved against the
    /// working directory at that moment.
    /// </summary>
    private readonly string? _path = path is null ? null : Path.GetFullPath(path);
    public string SettingsPath => _path ?? AppDataPaths.UnderProduct("pro-preferences.json");

    public ProPreferences Load()
    {
        try
        {
            var file = new FileInfo(SettingsPath);
            // Files over 64 KB and files that are reparse points (links) are not read, and
            // defaults are returned instead.
            if (!file.Exists || file.Length > 64 * 1024 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
                return new ProPreferences();
            // A JSON literal null deserializes to null, hence the fallback.
            var preferences = JsonSerializer.Deserialize<ProPreferences>(File.ReadAllBytes(file.FullName), JsonOptions)
                ?? new ProPreferences();
            return preferences.Validate();
        }
        catch
        {
            return new ProPreferences();
        }
    }

    public void Save(ProPreferences preferences)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(preferences.Validate(), JsonOptions);
        // Comparing bytes first avoids rewriting a file whose content is unchanged.
        if (File.Exists(SettingsPath) && File.ReadAllBytes(SettingsPath).AsSpan().SequenceEqual(data))
            return;
        var directory = Path.GetDirectoryName(SettingsPath) ?? throw new InvalidDataException("Preferences folder is invalid.");
        // The folder chain is checked both before and after CreateDirectory, so a link present at
        // either point stops the save.
        AssertRegularPath(directory);
        Directory.CreateDirectory(directory);
        AssertRegularPath(directory);
        if (File.Exists(SettingsPath) && (File.GetAttributes(SettingsPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Preferences cannot be written through a link.");
        // The temporary name is unique and lives in the target folder, and FileMode.CreateNew
        // fails rather than reuse an existing file.
        var temp = Path.Combine(directory, ".pro-preferences-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(data);
                // Flush(true) asks the OS to write the data through to disk before the move.
                stream.Flush(true);
            }
            File.Move(temp, SettingsPath, overwrite: true);
        }
        finally
        {
            // The file still exists only if the move did not happen, for example when writing or
            // moving threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void AssertRegularPath(string path)
    {
        // The loop walks from the full path up to the root and checks each existing ancestor;
        // ancestors that do not exist are skipped.
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Preferences folder cannot be a redirected link.");
        }
    }

    /// <summary>Creates an allow-listed support archive at the given destination.</summary>
    public static void ExportDiagnostics(string destination, IEnumerable<MediaItem>? items = null)
    {
        var finalPath = Path.GetFullPath(destination);
        // The temporary archive sits beside the destination, and the final name is moved into
        // place only after the archive has been fully written and closed.
        var temporary = Path.Combine(Path.GetDirectoryName(finalPath)!, ".diagnostics-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteDiagnosticsArchive(temporary, items);
            File.Move(temporary, finalPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static void WriteDiagnosticsArchive(string destination, IEnumerable<MediaItem>? items)
    {
        using var archive = ZipFile.Open(destination, ZipArchiveMode.Create);
        void AddText(string name, string text)
        {
            using var stream = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false));
            stream.Write(Redact(text));
        }
        AddText("application.txt", $"{BrandingService.Current.AppName}\nVersion: {ProAppUpdateService.CurrentVersion}\nOS: {Environment.OSVersion}\nUTC: {DateTimeOffset.UtcNow:O}\n");
        // Preferences are reloaded through Current and serialized again, so the archive shows what
        // Load returns from disk, not unsaved edits.
        AddText("preferences.json", JsonSerializer.Serialize(Current.Load(), JsonOptions));
        var jobIndex = 0;
        // Only items with a non-blank log count, capped at 100. Numbering follows that filtered
        // order, giving job-001.txt to job-100.txt.
        foreach (var item in (items ?? []).Where(i => !string.IsNullOrWhiteSpace(i.DiagnosticLog)).Take(100))
            AddText($"queue/job-{++jobIndex:000}.txt", item.DiagnosticLog!);

        // Attach a bounded set of local logs. Only known log formats are included,
        // links are skipped and credentials are redacted from every entry.
        var logRoot = AppDataPaths.UnderProduct("Logs");
        long total = 0;
        var files = 0;
        // If the Logs folder is missing or is itself a link, the archive ends after the queue
        // entries.
        if (!Directory.Exists(logRoot)) return;
        if ((File.GetAttributes(logRoot) & FileAttributes.ReparsePoint) != 0) return;

        var pending = new Stack<string>();
        pending.Push(logRoot);
        // This is a depth-first walk with an explicit stack. Linked subfolders are never pushed,
        // so the walk stays inside the real folder tree.
        while (pending.Count > 0 && files < 300)
        {
            var directory = pending.Pop();
            foreach (var child in Directory.EnumerateDirectories(directory))
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);

            foreach (var path in Directory.EnumerateFiles(directory))
            {
                var info = new FileInfo(path);
                // A file qualifies only if it is not a link, is at most 2 MB and has a .txt, .log
                // or .json extension in any letter case.
                var allowed = (info.Attributes & FileAttributes.ReparsePoint) == 0 &&
                    info.Length <= 2 * 1024 * 1024 &&
                    info.Extension.ToLowerInvariant() is ".txt" or ".log" or ".json";
                if (!allowed)
                    continue;
                total += info.Length;
                // The size is added before the check, so the file that would push the total past
                // 20 MB is not written and the walk stops: with 19 MB already added, a 2 MB file
                // makes 21 MB and ends it. files++ counts the file about to be added, capping
                // entries at 300.
                if (total > 20 * 1024 * 1024 || files++ >= 300)
                    return;
                // Entry names keep the folder structure under Logs, using forward slashes as zip
                // paths do.
                AddText("logs/" + Path.GetRelativePath(logRoot, path).Replace('\\', '/'), File.ReadAllText(path));
            }
        }
    }

    /// <summary>
    /// Order matters: URL credentials and header lines are handled before the broad key=value rule,
    /// which would otherwise redact only part of those values. A header may follow a timestamp or
    /// other prefix on its line; its whole value is redacted either way.
    /// </summary>
    private static string Redact(string text)
    {
        text = Regex.Replace(text, @"(?i)(https?://)[^/\s:@]+:[^/\s@]+@", "$1[redacted]@");
        // Multiline mode makes $ match each line end, so everything after the separator on that
        // line is replaced.
        text = Regex.Replace(text, @"(?im)\b((?:authorization|cookie|set-cookie)\s*[:=]\s*).*$", "$1[redacted]");
        // For quoted JSON keys, "password": "abc" becomes "password": "[redacted]".
        text = Regex.Replace(text, @"(?i)(""(?:access_token|authorization|password|cookie|api_key)""\s*:\s*"")[^""]*""", "$1[redacted]\"");
        // For bare keys the value stops at whitespace, a comma or a semicolon, so password=abc;x=1
        // becomes password=[redacted];x=1.
        return Regex.Replace(text, @"(?i)((?:access_token|authorization|password|cookie|api_key)\s*[:=]\s*)[^\s,;]+", "$1[redacted]");
    }
}
