using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FreeVideoConverter.Services;

/// <summary>
/// Reads links and downloads them with yt-dlp, which merges separate video and audio with our
/// ffmpeg. Running processes and the last cleanup result are shared by all instances, because the
/// window cancels and reports on its own instance while downloads run in the preparation service's.
/// </summary>
public sealed class OnlineMediaService(FfmpegLocator locator)
{
    private const string ProgressPrefix = "FVCDL ";
    private const string FilePrefix = "FVCFILE ";
    private static readonly ConcurrentDictionary<CancellationTokenSource, byte> ActiveRuns = new();
    private static readonly SemaphoreSlim JournalLock = new(1, 1);
    private static CleanupResult? _lastCleanupResult;

    /// <summary>
    /// yt-dlp's ERROR lines mapped to short advice; the first match wins.
    /// </summary>
    private static readonly (string Pattern, string Message)[] Failures =
    [
        ("Unsupported URL", "This link is not supported by the download module."),
        ("Private video|is private", "This video is private."),
        ("not available in your country|geo.?restrict", "This video is not available in your region."),
        ("Sign in|not a bot|cookies", "The site asks for a sign-in. Updating the download module may help."),
        ("HTTP Error 403", "The site refused the download (HTTP 403). Updating the download module may help."),
        ("HTTP Error 404", "The link was not found (HTTP 404)."),
    ];

    private static string WorkRoot => AppDataPaths.UnderProduct("Cache", "Online");
    private static string JournalPath => Path.Combine(WorkRoot, "pending-cleanup.json");

    public CleanupResult? LastCleanupResult => Volatile.Read(ref _lastCleanupResult);

    public async Task<OnlineMediaInfo> GetInfoAsync(string url, CancellationToken cancellationToken)
        => OnlineMediaInfo.Parse((await RunAsync(["--no-playlist", "-J", "--", url], null, cancellationToken)).Output, url);

    /// <summary>
    /// The entry links of a playlist, or the link itself when it is a single video.
    /// </summary>
    public async Task<IReadOnlyList<string>> ExpandAsync(string url, CancellationToken cancellationToken)
    {
        var info = OnlineMediaInfo.Parse((await RunAsync(["--flat-playlist", "-J", "--", url], null, cancellationToken)).Output, url);
        return info.Entries.Count > 0 ? info.Entries : [url];
    }

    /// <summary>
    /// Downloads the given formats into a new work folder and returns the file, which stays for
    /// the session. A cancelled or failed download removes its folder; LastCleanupResult says
    /// whether that worked. Progress runs on a background thread: percent, English message key,
    /// speed and ETA.
    /// </summary>
    public async Task<string> DownloadAsync(string url, string? videoId, string? audioId, string? container,
        Action<double, string, string?, string?>? progress, CancellationToken cancellationToken)
    {
        var parts = new[] { videoId, audioId }.OfType<string>().Where(id => id.Trim().Length > 0).Distinct().ToList();
        string folder = Path.Combine(WorkRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Volatile.Write(ref _lastCleanupResult, new CleanupResult(false, true, null));
        var arguments = new List<string>
        {
            "--no-playlist", "--newline", "--progress", "--progress-template",
            $"download:{ProgressPrefix}%(progress.status)s|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress._speed_str)s|%(progress._eta_str)s",
            "--ffmpeg-location", locator.FfmpegPath, "-f", string.Join("+", parts), "--no-mtime", "-P", folder, "-o", "%(id)s.%(ext)s",
            "--print", "after_move:" + FilePrefix + "%(filepath)s"
        };
        if (container is not null) arguments.AddRange(parts.Count > 1 ? ["--merge-output-format", container] : ["--remux-video", container]);
        arguments.AddRange(["--", url]);
        string? file = null;
        int finished = 0;
        try
        {
            var (_, log) = await RunAsync(arguments, line =>
            {
                if (line.StartsWith(FilePrefix, StringComparison.Ordinal)) file = line[FilePrefix.Length..].Trim();
                if (!line.StartsWith(ProgressPrefix, StringComparison.Ordinal) || progress is null) return;
                // Each format downloads from 0 to 100 in turn; they share 0-95 and merging ends it.
                string[] fields = line[ProgressPrefix.Length..].Split('|');
                if (fields.Length < 6) return;
                double share = 95.0 / Math.Max(1, parts.Count);
                double? total = Number(fields[2]) ?? Number(fields[3]);
                double percent = finished * share + (total > 0 ? share * Math.Clamp((Number(fields[1]) ?? 0) / total.Value, 0, 1) : 0);
                if (fields[0] == "finished") finished++;
                bool merging = parts.Count > 1 && finished >= parts.Count;
                progress(merging ? 97 : percent, merging ? "Merging audio and video" : "Downloading online source", Shown(fields[4]), Shown(fields[5]));
            }, cancellationToken);
            if (file is null || !File.Exists(file)) throw new OnlineDownloadException(T("The download module finished without a file."), log);
            return file;
        }
        catch
        {
            Volatile.Write(ref _lastCleanupResult, await DeleteAsync(folder, 5));
            throw;
        }
    }

    /// <summary>
    /// Stops every running lookup and download of any instance; the awaiting calls throw
    /// OperationCanceledException.
    /// </summary>
    public void CancelActive()
    {
        foreach (var run in ActiveRuns.Keys)
        {
            try { run.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// A path that still cannot be removed stays in the journal for the next start.
    /// </summary>
    public async Task<CleanupResult> RetryCleanupAsync(string path)
    {
        var result = await DeleteAsync(path, 3);
        Volatile.Write(ref _lastCleanupResult, result);
        return result;
    }

    /// <summary>
    /// Removes what earlier sessions left: journal entries and work folders older than a day, so
    /// the downloads of another running instance are left alone. Never throws, since the window
    /// awaits it at start.
    /// </summary>
    public async Task RecoverPendingCleanupAsync()
    {
        try
        {
            var paths = await ReadJournalAsync();
            if (Directory.Exists(WorkRoot))
                paths.AddRange(Directory.GetDirectories(WorkRoot).Where(folder => Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-1)));
            foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase)) await DeleteAsync(path, 1);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Signed media addresses carry their credentials in the query, so every query is dropped;
    /// URL user-info, header and key=value secrets and the user's profile path go too.
    /// </summary>
    public static string RedactDiagnosticText(string text)
    {
        text = Regex.Replace(text, @"(?i)\b([a-z][a-z0-9+.-]*://)[^/\s@]+@", "$1[redacted]@");
        text = Regex.Replace(text, @"(?i)(\b[a-z][a-z0-9+.-]*://[^\s?#""'<>]*)[?#][^\s""'<>]*", "$1?[redacted]");
        text = Regex.Replace(text, @"(?im)\b((?:authorization|cookie|set-cookie)\s*[:=]\s*).*$", "$1[redacted]");
        text = Regex.Replace(text, @"(?i)\b((?:access_|api_?|auth_?)?(?:token|key|password|cookie|authorization|secret|signature)[""']?\s*[:=]\s*[""']?)(?:bearer\s+)?[^\s""',;&]+", "$1[redacted]");
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return profile.Length > 1 ? text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase) : text;
    }

    private async Task<(string Output, string Log)> RunAsync(IEnumerable<string> arguments, Action<string>? onLine, CancellationToken cancellationToken)
    {
        string tool = new YtDlpResolver().Path
            ?? throw new OnlineDownloadException(T("The download module (yt-dlp) was not found next to the application or on PATH."), "");
        var info = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        info.Environment["PYTHONIOENCODING"] = "utf-8";
        foreach (string argument in new[] { "--ignore-config", "--no-color", "--encoding", "utf-8", "--cache-dir", AppDataPaths.UnderProduct("Cache", "yt-dlp") }.Concat(arguments))
            info.ArgumentList.Add(argument);
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        ActiveRuns.TryAdd(run, 0);
        try
        {
            using var process = Process.Start(info) ?? throw new InvalidOperationException(T("The download module could not be started."));
            using var kill = run.Token.Register(() => { try { process.Kill(true); } catch { } });
            var errors = new StringBuilder();
            var output = new StringBuilder();
            var errorTask = Task.Run(async () => { while (await process.StandardError.ReadLineAsync() is { } line) errors.AppendLine(line); });
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (onLine is null) output.AppendLine(line);
                else onLine(line);
            }
            await errorTask;
            await process.WaitForExitAsync(CancellationToken.None);
            run.Token.ThrowIfCancellationRequested();
            string error = errors.ToString();
            string log = "yt-dlp " + string.Join(' ', info.ArgumentList) + Environment.NewLine + (error.Length > 65_536 ? error[^65_536..] : error);
            if (process.ExitCode != 0)
            {
                string errorLines = string.Join('\n', error.Split('\n').Where(line => line.StartsWith("ERROR:", StringComparison.Ordinal)));
                string message = Failures.FirstOrDefault(failure => Regex.IsMatch(errorLines, failure.Pattern, RegexOptions.IgnoreCase)).Message
                    ?? "The download module could not read this link. Updating it may help.";
                throw new OnlineDownloadException(T(message), log);
            }
            return (output.ToString(), log);
        }
        finally
        {
            ActiveRuns.TryRemove(run, out _);
        }
    }

    /// <summary>
    /// Retries a little, since a killed ffmpeg may hold its output for a moment on Windows.
    /// </summary>
    private static async Task<CleanupResult> DeleteAsync(string path, int attempts)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                await UpdateJournalAsync(path, pending: false);
                return new CleanupResult(true, true, path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt >= attempts)
                {
                    try { await UpdateJournalAsync(path, pending: true); } catch (Exception journal) when (journal is IOException or UnauthorizedAccessException) { }
                    return new CleanupResult(true, false, path);
                }
                await Task.Delay(250 * attempt);
            }
        }
    }

    private static async Task<List<string>> ReadJournalAsync()
        => File.Exists(JournalPath) ? JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(JournalPath)) ?? [] : [];

    private static async Task UpdateJournalAsync(string path, bool pending)
    {
        await JournalLock.WaitAsync();
        try
        {
            if (!pending && !File.Exists(JournalPath)) return;
            var paths = await ReadJournalAsync();
            paths.RemoveAll(entry => string.Equals(entry, path, StringComparison.OrdinalIgnoreCase));
            if (pending) paths.Add(path);
            Directory.CreateDirectory(WorkRoot);
            await File.WriteAllTextAsync(JournalPath, JsonSerializer.Serialize(paths));
        }
        finally
        {
            JournalLock.Release();
        }
    }

    private static double? Number(string value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : null;

    /// <summary>
    /// yt-dlp prints NA or "Unknown" when it has no figure yet.
    /// </summary>
    private static string? Shown(string value)
        => value.Trim() is { Length: > 0 } text && text != "NA" && !text.StartsWith("Unknown", StringComparison.Ordinal) ? text : null;

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}
