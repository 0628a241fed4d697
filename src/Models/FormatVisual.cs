/*
 * Turns a conversion preset or a preset family into a small display record made of badge text,
 * detail text, a symbol key and a family flag. ForPreset and ForFamily build that record through
 * their private Describe methods. They then copy it with a resource path from
 * ReferenceFormatResources. DescribePreset tests special cases in a fixed order: disc IDs, one
 * phone ID, Android IDs, audio-only, devices, still images and GIF. Only then does it fall back to
 * an extension badge with codec and resolution lines. ImageSymbol serves both paths, so image
 * presets and image families get the same symbol.
 */
using System;
using System.Linq;

namespace FreeVideoConverter.Models;

/// <summary>A compact, local visual identity for outputs and export targets.</summary>
public sealed record FormatVisual(
    string Badge,
    string Detail,
    string Symbol,
    bool IsFamily,
    string? ResourcePath = null)
{
    /// <summary>
    /// The with-expression copies the described record with only ResourcePath replaced, so the
    /// descriptive fields never depend on the resource lookup.
    /// </summary>
    public static FormatVisual ForPreset(ConversionPreset preset) =>
        DescribePreset(preset) with { ResourcePath = ReferenceFormatResources.ForPreset(preset) };

    private static FormatVisual DescribePreset(ConversionPreset preset)
    {
        // The badge is the extension without its leading dot, uppercased, so ".mp4" becomes "MP4".
        string badge = preset.Extension.TrimStart('.').ToUpperInvariant();
        // Resolutions match in raw WxH form or in labelled form; anything else gives an empty
        // detail, which the final join drops.
        string detail = preset.DefaultResolution switch
        {
            "3840x2160" or "4K (2160p)" => "4K",
            "2560x1440" => "2K",
            "1920x1080" or "Full HD (1080p)" => "Full HD",
            "1280x720" or "HD (720p)" => "HD",
            _ => string.Empty,
        };
        // Software and hardware encoders of the same codec collapse to one label; an unknown
        // encoder gives an empty string that is dropped later.
        string codec = preset.VideoEncoder switch
        {
            "libx264" or "h264_nvenc" or "h264_qsv" or "h264_amf" => "H.264",
            "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => "H.265",
            "libaom-av1" or "av1_nvenc" => "AV1",
            "libvpx-vp9" => "VP9",
            "libvpx" => "VP8",
            "mpeg4" => "MPEG-4",
            "mpeg2video" => "MPEG-2",
            "mpeg1video" => "MPEG-1",
            "h263" => "H.263",
            "copy" => "COPY",
            _ => string.Empty
        };

        // The ID checks come first, so disc and phone presets keep their own badge even if they
        // are audio-only or in the Devices category. For DVD, NTSC is chosen when "-ntsc-" appears
        // anywhere in the ID.
        if (preset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal))
            return new(
                "DVD",
                preset.Id.Contains("-ntsc-", StringComparison.Ordinal) ? "NTSC" : "PAL",
                "disc",
                false);
        if (preset.Id.StartsWith("pro-vcd-", StringComparison.Ordinal) ||
            preset.Id.StartsWith("pro-svcd-", StringComparison.Ordinal))
        {
            // Unlike the DVD branch, VCD and SVCD pick NTSC only from a trailing "-ntsc" suffix.
            return new(
                preset.Id.StartsWith("pro-svcd-", StringComparison.Ordinal) ? "SVCD" : "VCD",
                preset.Id.EndsWith("-ntsc", StringComparison.Ordinal) ? "NTSC" : "PAL",
                "disc",
                false);
        }
        if (preset.Id == "pro-iphone-x")
            return new("iPhone", "X", "phone", false);
        if (preset.Id.StartsWith("pro-android-", StringComparison.Ordinal))
            return new("Android", detail, "phone", false);
        // This runs before the device check, so an audio-only device preset also shows as audio.
        if (!preset.SupportsVideo)
            return new(badge, "AUDIO", "audio", false);
        if (preset.Category == "Devices" || preset.Id.StartsWith("device-", StringComparison.Ordinal))
        {
            // The label is the first word of the name, split on space, middle dot or hyphen;
            // "Phone-Max 720p" gives "Phone".
            string label = preset.Name.Split([' ', '·', '-'])[0];
            // These are ordered substring tests: TV first, then console, then tablet, with phone
            // as the default, so a name containing both "TV" and "tablet" gets "display".
            string symbol = preset.Name.Contains("TV", StringComparison.OrdinalIgnoreCase)
                ? "display"
                : preset.Name.Contains("Xbox", StringComparison.OrdinalIgnoreCase) ||
                  preset.Name.Contains("PlayStation", StringComparison.OrdinalIgnoreCase) ||
                  preset.Name.StartsWith("PS", StringComparison.Ordinal)
                      ? "console"
                      : preset.Name.Contains("pad", StringComparison.OrdinalIgnoreCase) ||
                        preset.Name.Contains("tablet", StringComparison.OrdinalIgnoreCase) ||
                        preset.Name.Contains("tab ", StringComparison.OrdinalIgnoreCase) ||
                        preset.Name.Contains("kindle", StringComparison.OrdinalIgnoreCase)
                            ? "tablet"
                            : "phone";
            return new(label, detail, symbol, false);
        }
        if (ProPresetCatalog.IsStillImageOutput(preset))
            return new(badge, string.Empty, ImageSymbol(badge), false);
        if (preset.Extension == ".gif")
            return new("GIF", "ANIMATED", "gif", false);
        // A "vbr" ID replaces the resolution detail. "upscale" then prefixes "+ " to whatever
        // detail remains, giving for example "+ HD", or just "+ " when it was empty.
        if (preset.Id.Contains("vbr", StringComparison.Ordinal))
            detail = "VBR";
        if (preset.Id.Contains("upscale", StringComparison.Ordinal))
            detail = "+ " + detail;

        // The complete output format is always visible; the detail line carries
        // the codec/resolution/mode nuance.
        string formatBadge = badge;
        // Codec and detail are stacked on separate lines, skipping empty ones; "H.264" and "Full
        // HD" give "H.264\nFull HD", while a codec alone gives "H.264".
        string formatDetail = string.Join("\n", new[] { codec, detail }.Where(text => text.Length > 0));
        return new(
            formatBadge,
            formatDetail,
            badge is "WMV" or "ASF" ? "window" : "file",
            false);
    }

    public static FormatVisual ForFamily(string label, string badge, string category) =>
        DescribeFamily(label, badge, category) with
        {
            ResourcePath = ReferenceFormatResources.ForFamily(label, badge, category)
        };

    private static FormatVisual DescribeFamily(string label, string badge, string category)
    {
        // For device families the label itself is the badge, and only the listed family labels get
        // a non-phone symbol.
        if (category == "Devices")
        {
            string symbol = label switch
            {
                "TVs" => "display",
                "PlayStation" or "Xbox" => "console",
                "Tablets" or "Amazon Kindle" => "tablet",
                _ => "phone"
            };
            return new(label, string.Empty, symbol, true);
        }
        if (category == "Images")
            return new(badge, string.Empty, ImageSymbol(badge), true);
        if (category == "Audio")
        {
            string audioBadge = badge;
            string detail = label == "Audio for Apple" ? "AUDIO" : string.Empty;
            // WMA gets its own symbol, the listed wave-type formats get "audio-wave", and every
            // other audio badge gets plain "audio".
            string symbol = badge == "WMA"
                ? "window-audio"
                : badge is "FLAC" or "WAV" or "AIFF" or "AU" or "OPUS"
                    ? "audio-wave"
                    : "audio";
            return new(audioBadge, detail, symbol, true);
        }
        // Other categories are matched on the exact label. A "MORE" badge becomes "+" with the
        // uppercased category as its detail, and anything unmatched becomes a generic video file
        // tile.
        return label switch
        {
            "DVD-Compatible Video" => new("DVD", "VIDEO", "disc", true),
            "HEVC (H.265)" => new("HEVC", "H.265", "codec", true),
            "4K Ultra HD" => new("4K", "ULTRA HD", "display", true),
            "HD/Full HD" => new("HD", "FULL HD", "display", true),
            "Increase Resolution" or "Upscale to HD" => new("HD", "UPSCALE", "upscale", true),
            "Web-Compatible Video" or "Online Video" or "HTML5 Video" => new(badge, "VIDEO", "web", true),
            "WMV" => new("WMV", "VIDEO", "window", true),
            "3GP" or "3GP, 3G2" => new("3GP", "VIDEO", "phone", true),
            "GPU presets" or "AV1" => new(badge, "VIDEO", "codec", true),
            _ when badge == "MORE" => new("+", category.ToUpperInvariant(), "folder", true),
            _ => new(badge, "VIDEO", "file", true)
        };
    }

    private static string ImageSymbol(string badge) => badge switch
    {
        "PNG" => "image-alpha",
        "BMP" => "pixels",
        "TIFF" or "TIF" => "image-stack",
        "GIF" => "gif",
        _ => "image"
    };
}
