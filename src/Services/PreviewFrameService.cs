using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>
/// Still frames for the editor when its player cannot show the source. Each frame is cached by the
/// source's identity and position, so scrubbing back to a seen position starts no ffmpeg.
/// </summary>
public sealed class PreviewFrameService
{
    private static readonly string[] StillImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff", ".gif"];
    private readonly FfmpegLocator _locator;

    public PreviewFrameService(FfmpegLocator locator) => _locator = locator;

    /// <summary>
    /// Returns the path of a PNG of the frame at position, at most 960 pixels wide. The editor
    /// cancels the previous request with each new one; cancelling kills ffmpeg.
    /// </summary>
    public async Task<string> ExtractAsync(string? sourcePath, TimeSpan position, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException(LocalizationService.Current.Text("The media file was not found."), sourcePath);
        bool still = StillImageExtensions.Contains(Path.GetExtension(sourcePath), StringComparer.OrdinalIgnoreCase);
        double seconds = still ? 0 : Math.Max(0, position.TotalSeconds);
        string output = ProEditingAssetService.CachePath(
            $"frame-v1|{ProColorAnalysisService.SourceKey(sourcePath)}|{seconds.ToString("0.###", CultureInfo.InvariantCulture)}", ".png");
        if (File.Exists(output)) return output;
        _locator.EnsureAvailable();
        string partial = output + "." + Guid.NewGuid().ToString("N") + ".png";
        try
        {
            // Near the end of a file ffmpeg can find no frame at the asked time and writes nothing,
            // so the request is tried again a little earlier.
            foreach (double at in new[] { seconds, seconds - 0.5, seconds - 2 }.Where(value => value >= 0).Distinct())
            {
                var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-y" };
                if (!still) arguments.AddRange(["-ss", at.ToString("0.###", CultureInfo.InvariantCulture)]);
                arguments.AddRange(["-i", sourcePath, "-frames:v", "1", "-an", "-sn", "-dn", "-vf", "scale='min(960,iw)':-2", partial]);
                var (exitCode, _, error) = await MediaProbeService.RunAsync(_locator.FfmpegPath, arguments, cancellationToken);
                if (exitCode == 0 && File.Exists(partial) && new FileInfo(partial).Length > 0)
                {
                    File.Move(partial, output, true);
                    return output;
                }
                if (exitCode != 0) throw new InvalidOperationException(LocalizationService.Current.Text("A preview frame could not be created.") + " " + error.Trim());
            }
            throw new InvalidOperationException(LocalizationService.Current.Text("A preview frame could not be created."));
        }
        finally { try { File.Delete(partial); } catch { } }
    }
}
