/*
 * Maps a video bitrate or a quality setting value to one of five labels, from Low to Best. The
 * bitrate path computes bits per pixel per frame, weighted by an efficiency factor for the
 * encoder.
 */
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public static class ProEncodingQualityEstimate
{
    public static string ForBitrate(MediaItem item, ConversionSettings settings, double videoKbps)
    {
        var output = FfmpegCommandBuilder.GetProOutputDimensions(item, settings);
        // A parseable custom frame rate setting wins. Otherwise the source frame rate is used.
        var frameRate = FrameRateValue.TryParse(FrameRateValue.NormalizeSetting(settings.FrameRate), out var custom, false)
            ? custom.FramesPerSecond
            : FrameRateValue.ForSource(item).FramesPerSecond;
        // An "Auto" codec falls back to the preset's encoder.
        var encoder = settings.EncodingOptions.VideoCodec == "Auto" ? settings.Preset.VideoEncoder : settings.EncodingOptions.VideoCodec;
        return ForBitrate(videoKbps, output.Item1, output.Item2, frameRate, encoder);
    }

    public static string ForBitrate(double videoKbps, int width, int height, double frameRate, string encoder)
    {
        var efficiency = encoder switch
        {
            "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => 1.55,
            "av1_qsv" or "av1_amf" or "libaom-av1" or "av1_nvenc" => 1.8,
            "libvpx-vp9" => 1.45,
            "libvpx" => 0.85,
            "mpeg4" => 0.65,
            "mpeg2video" or "mpeg1video" or "h263" or "flv1" or "wmv2" => 0.5,
            // H.264 and any other encoder use the baseline efficiency.
            _ => 1.0
        };
        var motion = (double)Math.Max(2, width) * Math.Max(2, height) * Math.Max(1, frameRate);
        // Bits per pixel per frame, weighted by codec efficiency, so more
        // efficient codecs rank higher at an equal bit rate.
        var score = Math.Max(0, videoKbps) * 1000.0 * efficiency / motion;
        // Example: 1920x1080 at 30 fps with 5000 kbps gives about 0.080 on H.264, which is Good,
        // and about 0.125 on libx265, which is High.
        return score < 0.025 ? "Low" : score < 0.05 ? "Medium" : score < 0.09 ? "Good" : score < 0.15 ? "High" : "Best";
    }

    public static string ForQualityValue(double value, double minimum, double maximum, bool largerIsBetter)
    {
        // The range divisor is at least 1. Example: 23 within 0–51, where smaller is better, gives
        // 1 - 0.451 = 0.549, which is Good.
        var normalized = Math.Clamp((value - minimum) / Math.Max(1, maximum - minimum), 0, 1);
        if (!largerIsBetter) normalized = 1 - normalized;
        return normalized < 0.2 ? "Low" : normalized < 0.4 ? "Medium" : normalized < 0.6 ? "Good" : normalized < 0.8 ? "High" : "Best";
    }
}
