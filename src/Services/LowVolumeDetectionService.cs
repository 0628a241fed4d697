using System.Globalization;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Measures the peak and mean level of an item's first selected audio track over the whole file
/// with ffmpeg's volumedetect filter, to suggest peak normalisation for quiet recordings.
/// </summary>
public sealed class LowVolumeDetectionService(FfmpegLocator? locator = null)
{
    /// <summary>
    /// A peak at or below this level counts as silence; no gain can make it useful.
    /// </summary>
    private const double SilentDb = -90;
    /// <summary>
    /// A peak this far below full scale leaves a clearly audible amount of headroom unused.
    /// </summary>
    private const double LowVolumeDb = -6;

    private readonly FfmpegLocator _locator = locator ?? new FfmpegLocator();

    public async Task<ProVolumeAnalysis> AnalyzeAsync(MediaItem item, CancellationToken cancellationToken = default)
    {
        _locator.EnsureAvailable();
        string sourceKey = ProColorAnalysisService.SourceKey(item.FilePath);
        int track = Math.Max(0, item.AudioTracks.FindIndex(metadata => metadata.IsSelected));
        var (exitCode, _, log) = await MediaProbeService.RunAsync(_locator.FfmpegPath,
            ["-hide_banner", "-nostdin", "-nostats", "-i", item.FilePath, "-map", $"0:a:{track}", "-af", "volumedetect", "-vn", "-sn", "-dn", "-f", "null", "-"],
            cancellationToken);
        if (exitCode != 0)
            throw new InvalidOperationException(LocalizationService.Current.Text("The audio level could not be measured: {0}", log.Trim()));
        double peak = Level(log, "max_volume"), mean = Level(log, "mean_volume");
        bool silent = peak <= SilentDb;
        return new ProVolumeAnalysis(peak, mean, !silent && peak <= LowVolumeDb, silent) { SourceKey = sourceKey };
    }

    /// <summary>
    /// volumedetect prints "-inf" for digital silence and nothing when no sample was decoded; both
    /// read as negative infinity.
    /// </summary>
    private static double Level(string log, string name)
    {
        var match = Regex.Match(log, name + @":\s*(-?[0-9.]+) dB");
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value : double.NegativeInfinity;
    }
}
