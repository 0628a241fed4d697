using System.Text.RegularExpressions;

namespace FreeVideoConverter.Services;

/// <summary>
/// Finds the hardware encoders that this ffmpeg was built with and that can really start on this
/// machine: an encoder listed by ffmpeg still fails without the matching GPU and driver, so each one
/// encodes a single tiny frame first.
/// </summary>
public sealed class HardwareEncoderService(FfmpegLocator locator)
{
    private static readonly string[] Candidates = ["h264_nvenc", "hevc_nvenc", "av1_nvenc", "h264_qsv", "hevc_qsv", "av1_qsv", "h264_amf", "hevc_amf", "av1_amf"];

    public async Task<HardwareCapabilities> DetectAsync(CancellationToken cancellationToken = default)
    {
        var (exitCode, encoders, _) = await MediaProbeService.RunAsync(locator.FfmpegPath, ["-hide_banner", "-encoders"], cancellationToken);
        if (exitCode != 0) return HardwareCapabilities.None;
        var working = new List<string>();
        foreach (string encoder in Candidates.Where(name => Regex.IsMatch(encoders, @"^\s*V\S*\s+" + name + @"\s", RegexOptions.Multiline)))
        {
            var (trial, _, _) = await MediaProbeService.RunAsync(locator.FfmpegPath,
                ["-hide_banner", "-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", "color=s=256x144:d=0.1", "-frames:v", "1", "-c:v", encoder, "-f", "null", "-"],
                cancellationToken);
            if (trial == 0) working.Add(encoder);
        }
        return new HardwareCapabilities(working);
    }
}
