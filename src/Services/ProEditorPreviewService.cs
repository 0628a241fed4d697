/*
 * Renders an FFmpeg preview of a draft item's current edits, either a PNG still or an MP4 clip at
 * a given position. The result is cached under a key built from the source identity, the position,
 * the mode flags and a serialized snapshot of the item. FFmpeg writes to a unique partial file,
 * which is moved to the cached path only after a zero exit code. Cancellation kills the FFmpeg
 * process tree.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class ProEditorPreviewService
{
    private readonly FfmpegLocator _locator;
    public ProEditorPreviewService(FfmpegLocator locator) => _locator = locator;

    public async Task<string> RenderAsync(MediaItem draft, double position, bool clip, bool fullResolution = false, CancellationToken cancellationToken = default)
    {
        _locator.EnsureAvailable();
        var stateKey = JsonSerializer.Serialize(ProjectService.CaptureItem(draft));
        // Positions are rounded to three decimals, so 12.3456 and 12.3458 share one entry.
        var key = $"preview-v4|{ProColorAnalysisService.SourceKey(draft.FilePath)}|{position:0.###}|{clip}|{fullResolution}|{stateKey}";
        var output = ProEditingAssetService.CachePath(key, clip ? ".mp4" : ".png");
        if (File.Exists(output)) return output;
        // The partial file is deleted in the finally block whether rendering succeeds or fails.
        var partial = output + "." + Guid.NewGuid().ToString("N") + (clip ? ".mp4" : ".png");
        try
        {
            var arguments = await Task.Run(() => FfmpegCommandBuilder.BuildEditorPreview(draft, position, partial, clip, fullResolution, cancellationToken), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            ProcessStartInfo info = new(_locator.FfmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new IOException("Could not start the edited preview.");
            using var registration = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
            // Both streams are drained while waiting for exit, so a full pipe buffer cannot stall
            // FFmpeg.
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            var error = await errorTask;
            await outputTask;
            if (process.ExitCode != 0 || !File.Exists(partial)) throw new InvalidOperationException("The edited preview could not be generated. " + error);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, output, true);
            return output;
        }
        finally { try { File.Delete(partial); } catch { } }
    }
}
