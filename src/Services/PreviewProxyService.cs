using System.Diagnostics;
using System.Globalization;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Makes a source playable by the editor's player (WPF MediaElement, that is Media Foundation).
/// A source it cannot play gets a full-length H.264/AAC proxy with the source's timestamps, because
/// the editor maps timeline seconds 1:1 onto the player; proxies are cached per source.
/// </summary>
public sealed class PreviewProxyService
{
    private static readonly string[] VideoContainers = [".mp4", ".m4v", ".mov", ".wmv", ".asf", ".avi", ".3gp"];
    private static readonly string[] VideoCodecs = ["h264", "mpeg4", "vc1", "mjpeg"];
    private static readonly string[] PixelFormats = ["yuv420p", "yuvj420p", "nv12"];
    private static readonly string[] AudioCodecs = ["aac", "mp3"];
    private readonly FfmpegLocator _locator;

    public PreviewProxyService(FfmpegLocator locator) => _locator = locator;

    /// <summary>
    /// Returns the source itself when the player can play it and forceProxy is false; otherwise a
    /// proxy, reporting translated progress. forceProxy is the editor's retry after the player failed.
    /// </summary>
    public async Task<PreviewSource> PrepareAsync(MediaItem item, IProgress<PreviewPreparationProgress>? progress, CancellationToken cancellationToken, bool forceProxy = false)
    {
        if (!forceProxy && IsNativelyPlayable(item)) return new(item.FilePath, false, "Native preview");
        string output = ProEditingAssetService.CachePath($"proxy-v1|{ProColorAnalysisService.SourceKey(item.FilePath)}", ".mp4");
        if (File.Exists(output))
        {
            progress?.Report(new(T("Using cached smooth preview"), 100, false));
            return new(output, true, "Optimized preview");
        }
        _locator.EnsureAvailable();
        progress?.Report(new(T("Preparing smooth preview"), 0, item.Duration <= TimeSpan.Zero));
        string partial = output + "." + Guid.NewGuid().ToString("N") + ".mp4";
        try
        {
            var info = new ProcessStartInfo(_locator.FfmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // A short GOP keeps seeking in the proxy quick while the user scrubs.
            foreach (string argument in new[]
            {
                "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-i", item.FilePath, "-map", "0:v:0", "-map", "0:a:0?", "-sn", "-dn",
                "-vf", "scale='min(960,iw)':-2,format=yuv420p", "-c:v", "libx264", "-preset", "veryfast", "-crf", "26",
                "-g", "15", "-keyint_min", "15", "-sc_threshold", "0", "-c:a", "aac", "-b:a", "128k", "-ac", "2",
                "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", partial
            }) info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new IOException(T("Preview playback could not start. A still-frame preview is available."));
            using var cancel = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            {
                // ffmpeg writes out_time_ms in microseconds too, so either key gives microseconds.
                int equals = line.IndexOf('=');
                if (equals < 0 || line[..equals] is not ("out_time_us" or "out_time_ms") || item.Duration <= TimeSpan.Zero) continue;
                if (long.TryParse(line[(equals + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds))
                    progress?.Report(new(T("Preparing smooth preview"), Math.Clamp(microseconds / 10.0 / item.Duration.TotalMilliseconds, 0, 100), false));
            }
            await process.WaitForExitAsync(CancellationToken.None);
            cancellationToken.ThrowIfCancellationRequested();
            if (process.ExitCode != 0 || !File.Exists(partial))
                throw new InvalidOperationException(T("The smooth preview could not be prepared.") + " " + (await error).Trim());
            File.Move(partial, output, true);
            progress?.Report(new(T("Smooth preview ready"), 100, false));
            return new(output, true, "Optimized preview");
        }
        finally { try { File.Delete(partial); } catch { } }
    }

    /// <summary>
    /// What Media Foundation plays without extra codecs: common containers with H.264, MPEG-4 Part 2,
    /// WMV/VC-1 or MJPEG in 8-bit 4:2:0, and AAC, MP3, WMA or PCM audio. HEVC needs an optional
    /// Windows extension, so it gets a proxy.
    /// </summary>
    private static bool IsNativelyPlayable(MediaItem item)
    {
        if (!item.HasVideo) return true;
        string extension = Path.GetExtension(item.FilePath);
        string video = item.VideoCodec.ToLowerInvariant(), audio = item.AudioCodec.ToLowerInvariant();
        return VideoContainers.Contains(extension, StringComparer.OrdinalIgnoreCase)
            && (VideoCodecs.Contains(video) || video.StartsWith("wmv", StringComparison.Ordinal))
            && (item.PixelFormat is null || PixelFormats.Contains(item.PixelFormat))
            && (!item.HasAudio || audio.Length == 0 || AudioCodecs.Contains(audio) || audio.StartsWith("wma", StringComparison.Ordinal) || audio.StartsWith("pcm_", StringComparison.Ordinal));
    }

    private static string T(string english) => LocalizationService.Current.Text(english);
}
