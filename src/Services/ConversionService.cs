using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Runs the ffmpeg jobs of the queue one at a time: builds them, reports progress from ffmpeg's
/// "-progress pipe:1" output, retries target sizes, checks each output against the streams the job
/// expects and only then gives it its final name. Nothing half-written ever carries a final name.
/// </summary>
public sealed class ConversionService(FfmpegLocator locator)
{
    private readonly object _gate = new();
    private Process? _activeProcess;
    private bool _cancelRequested;
    private HashSet<string> _protectedInputs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised on a worker thread.
    /// </summary>
    public event EventHandler<ConversionProgress>? ProgressChanged;

    /// <summary>
    /// What the last job had to remove after a failure or cancel.
    /// </summary>
    public CleanupResult? LastCleanupResult { get; private set; }

    /// <summary>
    /// Replaces the set of queued inputs that no output may take the name of. The window protects
    /// the whole queue at every start and does not always release it, so the set is replaced
    /// rather than extended. Each output written afterwards joins the set, so that under Overwrite
    /// a later segment or item of the same run never replaces an earlier one.
    /// </summary>
    public void ProtectInputPaths(IEnumerable<string> paths)
    {
        var inputs = new HashSet<string>(paths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        lock (_gate) _protectedInputs = inputs;
    }

    public void ReleaseInputPaths()
    {
        lock (_gate) _protectedInputs = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stops the running job, if any, by killing ffmpeg's process tree; the job then removes its
    /// temporary output and throws OperationCanceledException, and no further job starts.
    /// </summary>
    public void CancelActive()
    {
        lock (_gate)
        {
            _cancelRequested = true;
            try { _activeProcess?.Kill(true); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// One result per output: an item split into segments gives one result for each segment, all
    /// carrying the queue item.
    /// </summary>
    public async Task<IReadOnlyList<ConversionResult>> ConvertBatchAsync(IReadOnlyList<MediaItem> items, ConversionSettings settings,
        HardwareCapabilities hardware, CancellationToken cancellationToken)
    {
        lock (_gate) _cancelRequested = false;
        var results = new List<ConversionResult>();
        foreach (var item in items)
        {
            var parts = item.Segments.Count == 0 ? [item] : item.Segments.Select(item.CreateSegmentVariant).ToArray();
            var itemResults = new List<ConversionResult>();
            for (int index = 0; index < parts.Length; index++)
                itemResults.Add(await ConvertAsync(item, [parts[index]], false, settings, hardware, index * 100d / parts.Length, 100d / parts.Length, cancellationToken));
            if (parts.Length > 1)
            {
                var combined = AggregateSegmentResults(item, settings.OutputDirectory, itemResults);
                item.SetLocalizedStatus(combined.Success ? "Completed" : "Failed");
                item.OutputPath = combined.OutputPath;
            }
            results.AddRange(itemResults);
        }
        return results;
    }

    /// <summary>
    /// Joins the items into one output; an item split into segments takes part with each segment
    /// as its own clip.
    /// </summary>
    public Task<ConversionResult> ConvertJoinedAsync(IReadOnlyList<MediaItem> items, ConversionSettings settings,
        HardwareCapabilities hardware, CancellationToken cancellationToken)
    {
        lock (_gate) _cancelRequested = false;
        var parts = items.SelectMany(item => item.Segments.Count == 0 ? [item] : item.Segments.Select(item.CreateSegmentVariant)).ToArray();
        return ConvertAsync(items[0], parts, true, settings, hardware, 0, 100, cancellationToken);
    }

    /// <summary>
    /// One result for an item whose segments were converted apart: it succeeded when every segment
    /// did, and points at the single output, or at the output folder when there are several.
    /// </summary>
    public static ConversionResult AggregateSegmentResults(MediaItem item, string outputDirectory, IReadOnlyList<ConversionResult> results)
    {
        var outputs = results.Where(result => result.Success && result.OutputPath is not null).ToArray();
        return new ConversionResult(item, results.Count > 0 && results.All(result => result.Success),
            outputs.Length == 1 ? outputs[0].OutputPath : outputs.Length > 1 ? outputDirectory : null,
            results.FirstOrDefault(result => !result.Success)?.Error,
            string.Join(Environment.NewLine, results.Select(result => result.DiagnosticLog).Where(log => !string.IsNullOrWhiteSpace(log))));
    }

    private async Task<ConversionResult> ConvertAsync(MediaItem item, IReadOnlyList<MediaItem> parts, bool join, ConversionSettings settings,
        HardwareCapabilities hardware, double progressStart, double progressSpan, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        var log = new StringBuilder();
        var passLogs = new List<string>();
        FfmpegJob? job = null;
        LastCleanupResult = null;
        item.SetLocalizedStatus("Processing");
        try
        {
            locator.EnsureAvailable();
            Directory.CreateDirectory(settings.OutputDirectory);
            // The sample is cut before building, because the builder rebuilds the settings and
            // would drop SampleDuration.
            if (settings.SampleDuration is double seconds) parts = parts.Select(part => Sample(part, seconds)).ToArray();
            job = await Task.Run(() => join ? FfmpegCommandBuilder.BuildJoined(parts, settings, hardware, cancellationToken)
                : FfmpegCommandBuilder.Build(parts[0], settings, hardware, cancellationToken), cancellationToken);
            if (job.DecisionNote is not null) log.AppendLine(job.DecisionNote);
            for (int attempt = 1; ; attempt++)
            {
                if (job.PassLogPrefix is not null) passLogs.Add(job.PassLogPrefix);
                int exitCode = 0;
                if (job.FirstPassArguments is not null)
                    exitCode = await RunFfmpegAsync(item, job.FirstPassArguments, job.ExpectedDuration, "Analyzing", progressStart, progressSpan / 2, log, cancellationToken);
                double start = job.FirstPassArguments is null ? progressStart : progressStart + progressSpan / 2;
                if (exitCode == 0)
                    exitCode = await RunFfmpegAsync(item, job.Arguments, job.ExpectedDuration, "Converting", start, progressStart + progressSpan - start, log, cancellationToken);
                // A stream-copy shortcut that ffmpeg refuses is built again as a regular encode.
                if (exitCode != 0 && !join && job.EffectiveVideoEncoder == "copy" && !settings.Preset.IsRemux)
                {
                    log.AppendLine(LocalizationService.Current.Text("Fast conversion failed; converting with encoding instead."));
                    DeleteFile(job.TemporaryPath);
                    job = await Task.Run(() => FfmpegCommandBuilder.BuildWithoutProFastCopy(parts[0], settings, hardware, cancellationToken), cancellationToken);
                    continue;
                }
                if (exitCode != 0 || !File.Exists(job.TemporaryPath) || new FileInfo(job.TemporaryPath).Length == 0)
                    throw new InvalidOperationException(LocalizationService.Current.Text("FFmpeg could not convert the file: {0}", LastLine(log)));
                long size = new FileInfo(job.TemporaryPath).Length;
                if (job.SizePlan is not { } plan || Math.Abs(size - plan.TargetBytes) <= plan.TargetBytes * plan.Tolerance) break;
                log.AppendLine(LocalizationService.Current.Text("Attempt {0} gave {1} bytes for a target of {2} bytes.", attempt, size, plan.TargetBytes));
                if (attempt >= plan.MaximumAttempts) break;
                DeleteFile(job.TemporaryPath);
                job = FfmpegCommandBuilder.CreateTargetSizeRetry(job, size);
            }
            if (job.ExpectedManifest is { } expected && await ReadManifestAsync(job.TemporaryPath, cancellationToken) is var actual && actual != expected)
                throw new InvalidDataException(LocalizationService.Current.Text("The output does not hold the expected streams: expected {0}, found {1}.", expected, actual));
            string finalPath = MoveToFinalPath(job);
            item.SetLocalizedStatus("Completed");
            item.OutputPath = finalPath;
            Report(item, "Completed", progressStart + progressSpan, null, TimeSpan.Zero);
            return new ConversionResult(item, true, finalPath, null, log.ToString());
        }
        catch (OperationCanceledException)
        {
            LastCleanupResult = RemoveTemporary(job);
            item.SetLocalizedStatus("Cancelled");
            throw;
        }
        catch (Exception ex)
        {
            LastCleanupResult = RemoveTemporary(job);
            item.SetLocalizedStatus("Failed");
            log.AppendLine(ex.GetType().Name + ": " + ex.Message);
            return new ConversionResult(item, false, null, ex.Message, log.ToString());
        }
        finally
        {
            foreach (string path in job?.AuxiliaryPaths ?? []) DeleteFile(path);
            foreach (string prefix in passLogs)
                foreach (string path in Directory.EnumerateFiles(Path.GetDirectoryName(prefix)!, Path.GetFileName(prefix) + "*")) DeleteFile(path);
        }
    }

    /// <summary>
    /// Runs a job built outside the queue (a disc title) with the same process handling, progress,
    /// cancel and clean-up as a conversion, and returns the path it was given.
    /// </summary>
    internal async Task<string> RunJobAsync(MediaItem item, FfmpegJob job, double progressStart, double progressSpan, CancellationToken cancellationToken)
    {
        var log = new StringBuilder();
        try
        {
            locator.EnsureAvailable();
            if (await RunFfmpegAsync(item, job.Arguments, job.ExpectedDuration, "Converting", progressStart, progressSpan, log, cancellationToken) != 0
                || !File.Exists(job.TemporaryPath))
                throw new InvalidOperationException(LocalizationService.Current.Text("FFmpeg could not convert the file: {0}", LastLine(log)));
            return MoveToFinalPath(job);
        }
        catch
        {
            LastCleanupResult = RemoveTemporary(job);
            throw;
        }
    }

    /// <summary>
    /// The first seconds of the part's trim window.
    /// </summary>
    private static MediaItem Sample(MediaItem part, double seconds)
    {
        var start = part.TrimStart ?? TimeSpan.Zero;
        var end = start + TimeSpan.FromSeconds(seconds);
        var available = part.TrimEnd ?? part.Duration;
        return part.CreateSegmentVariant(new MediaSegment { Start = start, End = available > start && available < end ? available : end });
    }

    private async Task<int> RunFfmpegAsync(MediaItem item, IReadOnlyList<string> arguments, TimeSpan expectedDuration, string stage,
        double progressStart, double progressSpan, StringBuilder log, CancellationToken cancellationToken)
    {
        log.AppendLine("ffmpeg " + string.Join(' ', arguments.Select(argument => argument.Contains(' ') ? $"\"{argument}\"" : argument)));
        var info = new ProcessStartInfo(locator.FfmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = info };
        lock (_gate)
        {
            ThrowIfCancelled(cancellationToken);
            process.Start();
            _activeProcess = process;
        }
        try
        {
            using var registration = cancellationToken.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
            var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
            var block = new Dictionary<string, string>();
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            {
                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                block[line[..separator].Trim()] = line[(separator + 1)..].Trim();
                if (!block.ContainsKey("progress")) continue;
                var (percent, speed, eta) = ParseProgress(block, expectedDuration);
                Report(item, stage, progressStart + progressSpan * percent / 100, speed, eta);
                block.Clear();
            }
            await process.WaitForExitAsync(CancellationToken.None);
            log.Append(await errors);
        }
        finally
        {
            lock (_gate) _activeProcess = null;
        }
        ThrowIfCancelled(cancellationToken);
        return process.ExitCode;
    }

    /// <summary>
    /// One "-progress" block: the position (out_time_us, or out_time) against the expected length,
    /// the speed as ffmpeg prints it ("1.5x") and the time left at that speed. "progress=end" is
    /// 100 percent.
    /// </summary>
    internal static (double Percent, string? Speed, TimeSpan? Eta) ParseProgress(IReadOnlyDictionary<string, string> block, TimeSpan expectedDuration)
    {
        TimeSpan? position = block.TryGetValue("out_time_us", out string? micro) && long.TryParse(micro, NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds)
            ? TimeSpan.FromTicks(Math.Max(0, microseconds) * 10)
            : block.TryGetValue("out_time", out string? time) && TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        string? speed = block.TryGetValue("speed", out string? text) && double.TryParse(text.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out double factor) && factor > 0 ? text : null;
        if (block.GetValueOrDefault("progress") == "end") return (100, speed, TimeSpan.Zero);
        if (position is null || expectedDuration <= TimeSpan.Zero) return (0, speed, null);
        double percent = Math.Clamp(position.Value / expectedDuration * 100, 0, 100);
        TimeSpan? eta = speed is null ? null : TimeSpan.FromSeconds(Math.Max(0, (expectedDuration - position.Value).TotalSeconds) / double.Parse(speed.TrimEnd('x'), CultureInfo.InvariantCulture));
        return (percent, speed, eta);
    }

    private void Report(MediaItem item, string stage, double percent, string? speed, TimeSpan? eta)
    {
        item.Progress = percent;
        ProgressChanged?.Invoke(this, new ConversionProgress(item, stage, percent, speed, eta));
    }

    /// <summary>
    /// The stream counts of the output as ffprobe sees them; cover pictures are not video.
    /// </summary>
    private async Task<StreamManifest> ReadManifestAsync(string path, CancellationToken cancellationToken)
    {
        var (exitCode, output, error) = await MediaProbeService.RunAsync(locator.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_streams", "-show_chapters", path], cancellationToken);
        if (exitCode != 0) throw new InvalidDataException(LocalizationService.Current.Text("The output could not be read back: {0}", error.Trim()));
        using var json = JsonDocument.Parse(output);
        var types = json.RootElement.GetProperty("streams").EnumerateArray()
            .Where(stream => !(stream.TryGetProperty("disposition", out var flags) && flags.TryGetProperty("attached_pic", out var picture) && picture.GetInt32() != 0))
            .Select(stream => stream.TryGetProperty("codec_type", out var type) ? type.GetString() : null).ToArray();
        return new StreamManifest(types.Count(type => type == "video"), types.Count(type => type == "audio"), types.Count(type => type == "subtitle"),
            types.Count(type => type == "attachment"), json.RootElement.TryGetProperty("chapters", out var chapters) ? chapters.GetArrayLength() : 0);
    }

    /// <summary>
    /// Gives the checked output its final name: a name that belongs to a queued input, or to the
    /// job's own input, moves on to the next free name; so does a name taken meanwhile, unless the
    /// Overwrite preference lets the output replace that file.
    /// </summary>
    private string MoveToFinalPath(FfmpegJob job)
    {
        string input = Path.GetFullPath(job.InputPath);
        bool IsProtected(string path) { lock (_gate) return _protectedInputs.Contains(path) || string.Equals(path, input, StringComparison.OrdinalIgnoreCase); }
        bool replace = FfmpegCommandBuilder.OverwriteOutputs;
        string finalPath = Path.GetFullPath(job.FinalPath);
        if ((File.Exists(finalPath) && !replace) || IsProtected(finalPath))
            finalPath = OutputPathService.CreateAvailableNamedPath(Path.GetDirectoryName(finalPath)!, Path.GetFileNameWithoutExtension(finalPath), Path.GetExtension(finalPath), IsProtected, replace);
        File.Move(job.TemporaryPath, finalPath, replace);
        lock (_gate) _protectedInputs.Add(finalPath);
        return finalPath;
    }

    private static CleanupResult RemoveTemporary(FfmpegJob? job)
    {
        if (job is null || !File.Exists(job.TemporaryPath)) return new CleanupResult(false, true, null);
        DeleteFile(job.TemporaryPath);
        bool removed = !File.Exists(job.TemporaryPath);
        return new CleanupResult(true, removed, removed ? null : job.TemporaryPath);
    }

    private static void DeleteFile(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_cancelRequested) throw new OperationCanceledException();
    }

    private static string LastLine(StringBuilder log) =>
        log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
}
