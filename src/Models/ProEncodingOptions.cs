/*
 * Holds the advanced encoding choices as an immutable record, checks them against fixed
 * allow-lists and ranges, and offers static helpers that map encoder names and container presets
 * to what they accept. Validate throws InvalidDataException when any field falls outside its list
 * or range, so it should run before the values are turned into arguments. VideoCodecsFor and
 * AudioCodecsFor choose codec menus from a ConversionPreset's id and extension.
 * NormalizeAudioBitrate and VariableAudioQuality turn a requested bitrate or a 0..10 quality into
 * values the chosen encoder takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace FreeVideoConverter.Models;

/// <summary>
/// User-tunable, FFmpeg-backed options for normal conversion mode. Codec and
/// tuning choices default to "Auto" and the frame size to "Original".
/// </summary>
public sealed record ProEncodingOptions
{
    public string VideoCodec { get; init; } = "Auto";
    public string AudioCodec { get; init; } = "Auto";
    public string FrameSizeMode { get; init; } = "Original";
    /// <summary>
    /// Width and Height are always checked against 2..16384, even when FrameSizeMode is Original.
    /// They must also be even in the Custom, SmartFit and UpToSize modes.
    /// </summary>
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public string ResizeMethod { get; init; } = "LetterBox";
    public string ResizeQuality { get; init; } = "Best";
    public string BitrateType { get; init; } = "Auto";
    public bool AutoVideoBitrate { get; init; }
    public bool AutoAudioBitrate { get; init; }
    public string AudioBitrateType { get; init; } = "Auto";
    /// <summary>
    /// AudioQuality is on the 0..10 UI scale that VariableAudioQuality maps to each encoder's own
    /// VBR scale.
    /// </summary>
    public int AudioQuality { get; init; } = 7;
    public string Profile { get; init; } = "Auto";
    public string Speed { get; init; } = "Auto";
    /// <summary>
    /// Playback speed of the output in percent. No setting changes it, so outputs keep the
    /// source's speed and estimates never divide by zero.
    /// </summary>
    [JsonIgnore]
    public double SpeedPercent => 100;
    public string Tune { get; init; } = "Auto";
    /// <summary>
    /// Null leaves the setting unset. A set value must be 1..10000 for GopSize and 0..16 for
    /// MaximumBFrames.
    /// </summary>
    public int? GopSize { get; init; }
    public int? MaximumBFrames { get; init; }
    /// <summary>
    /// A value of 0 passes Validate. When passed to NormalizeAudioBitrate, 0 selects the bitrate
    /// table used when no sample rate is known.
    /// </summary>
    public int AudioSampleRate { get; init; } = 0;
    public int AudioChannels { get; init; } = 0;

    public void Validate()
    {
        // Every string check goes through In, which matches exactly and case-sensitively. So
        // "LIBX264" or a null value makes the options invalid.
        bool invalid =
            !In(VideoCodec, "Auto", "libx264", "libx265", "libaom-av1", "libvpx-vp9", "mpeg4", "mpeg2video", "wmv2", "flv1", "mjpeg", "prores_ks") ||
            !In(AudioCodec, "Auto", "None", "aac", "libmp3lame", "libopus", "libvorbis", "flac", "pcm_s16le", "ac3", "mp2", "wmav2") ||
            !In(FrameSizeMode, "Original", "Custom", "SmartFit", "UpToSize", "Half", "Quarter") ||
            !In(ResizeMethod, "Auto", "LetterBox", "Crop", "Stretch") ||
            !In(ResizeQuality, "Low", "Fast", "Good", "High", "Best") ||
            !In(BitrateType, "Auto", "Variable", "Constant") ||
            !In(AudioBitrateType, "Auto", "Variable", "Constant") ||
            AudioQuality is < 0 or > 10 ||
            !In(Profile, "Auto", "baseline", "main", "high", "main10", "simple", "advanced_simple") ||
            !In(Speed, "Auto", "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow") ||
            !In(Tune, "Auto", "film", "animation", "grain", "stillimage", "fastdecode", "zerolatency") ||
            Width is < 2 or > 16384 ||
            Height is < 2 or > 16384 ||
            ((FrameSizeMode is "Custom" or "SmartFit" or "UpToSize") && (Width % 2 != 0 || Height % 2 != 0)) ||
            AudioSampleRate is not (0 or 8000 or 11025 or 16000 or 22050 or 24000 or 32000 or 44100 or 48000 or 88200 or 96000 or 192000) ||
            AudioChannels is not (0 or 1 or 2 or 6 or 8) ||
            (GopSize is not null && GopSize is < 1 or > 10000) ||
            (MaximumBFrames is not null && MaximumBFrames is < 0 or > 16);
        // A single generic message is thrown without naming which field failed.
        if (invalid)
            throw new InvalidDataException("One or more advanced encoding options are outside the supported range.");
    }

    /// <summary>
    /// ChangesFrame is false only for Original. Half and Quarter count as changing the frame even
    /// though they ignore Width and Height.
    /// </summary>
    public bool ChangesFrame => FrameSizeMode != "Original";
    public bool HasExplicitVideoTuning => Profile != "Auto" || Speed != "Auto" || Tune != "Auto";
    public bool HasFrameStructureConstraints => GopSize is not null || MaximumBFrames is not null;

    /// <summary>
    /// Accepts the listed names and any name ending in _nvenc, _qsv or _amf. A null encoder returns
    /// false.
    /// </summary>
    public static bool SupportsFrameStructure(string encoder) =>
        encoder is "libx264" or "libx265" or "mpeg4" or "mpeg2video" or "mpeg1video" or
            "libvpx-vp9" or "libaom-av1" or "libvpx" or "h263" or "flv1" or "wmv2" ||
        encoder is not null && (encoder.EndsWith("_nvenc", StringComparison.Ordinal) ||
            encoder.EndsWith("_qsv", StringComparison.Ordinal) || encoder.EndsWith("_amf", StringComparison.Ordinal));

    /// <summary>
    /// This is narrower than SupportsFrameStructure: libvpx-vp9, libaom-av1, libvpx, h263, flv1 and
    /// wmv2 allow a GOP size but not a B-frame limit.
    /// </summary>
    public static bool SupportsBFrames(string encoder) =>
        encoder is "libx264" or "libx265" or "mpeg4" or "mpeg2video" or "mpeg1video" ||
        encoder is not null && (encoder.EndsWith("_nvenc", StringComparison.Ordinal) ||
            encoder.EndsWith("_qsv", StringComparison.Ordinal) || encoder.EndsWith("_amf", StringComparison.Ordinal));

    public static bool SupportsVariableAudio(string encoder) =>
        encoder is "aac" or "libmp3lame" or "libvorbis";

    /// <summary>
    /// Converts the UI quality scale (0..10) to the native FFmpeg VBR scale.
    /// AAC uses 0.1..2.0, MP3 -V9..V0 (lower is better), and Vorbis -q0..10.
    /// </summary>
    public static double VariableAudioQuality(string encoder, int quality) =>
        encoder switch
        {
            "aac" => 0.1 + Math.Clamp(quality, 0, 10) * 0.19,
            "libmp3lame" => 9 - Math.Clamp(quality, 0, 10) * 0.9,
            "libvorbis" => Math.Clamp(quality, 0, 10),
            _ => throw new InvalidDataException("Variable audio bitrate is not supported by the selected encoder.")
        };

    /// <summary>
    /// Selects an explicit constant bitrate valid for the chosen encoder and
    /// output sample rate instead of adding an incompatible -b:a argument.
    /// </summary>
    public static int NormalizeAudioBitrate(string encoder, int bitrate, int sampleRate = 0)
    {
        // Lossless, PCM, copy and no-audio encoders take no bitrate, so 0 is returned and no -b:a
        // value applies.
        if (encoder is null or "None" or "copy" or "flac" or "alac" || encoder.StartsWith("pcm_", StringComparison.Ordinal))
            return 0;
        // A zero or negative request falls back to 192 kbps.
        int requested = bitrate > 0 ? bitrate : 192;
        // The table depends on sample rate. For example, libmp3lame at 8000 Hz gets the 8..64
        // list, at 22050 Hz the 8..160 list, and at 0 or 44100 Hz the 32..320 list.
        int[]? supported = encoder switch
        {
            "mp2" when sampleRate > 0 && sampleRate < 32000 => [8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160],
            "mp2" => [32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384],
            "ac3" => [32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 448, 512, 576, 640],
            "libmp3lame" when sampleRate is > 0 and <= 12000 => [8, 16, 24, 32, 40, 48, 56, 64],
            "libmp3lame" when sampleRate > 0 && sampleRate < 32000 => [8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160],
            "libmp3lame" => [32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320],
            _ => null
        };
        // Picks the nearest allowed value, with ties going to the smaller one. For example, mp2 at
        // 48000 Hz with a request of 200 gives 192 (distance 8 against 24 for 224). For ac3, a
        // request of 36 ties between 32 and 40, so it gives 32.
        if (supported is not null)
            return supported.OrderBy(value => Math.Abs((long)value - requested)).ThenBy(value => value).First();
        // Encoders without a table are clamped to 8 up to a per-encoder cap. For example, aac at
        // 600 becomes 512, and unlisted encoders are capped at 10000.
        return Math.Clamp(requested, 8, encoder switch { "wmav2" => 320, "aac" => 512, "libopus" => 510, _ => 10000 });
    }

    /// <summary>
    /// Presets without video, remux presets and .gif output offer only Auto. The .gif test is
    /// case-sensitive, while the switch below lowercases the extension.
    /// </summary>
    public static IReadOnlyList<string> VideoCodecsFor(ConversionPreset preset)
    {
        if (!preset.SupportsVideo || preset.IsRemux || preset.Extension == ".gif")
            return new[] { "Auto" };
        // Ids starting with pro-dvd- are locked to Auto whatever their extension.
        if (preset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal))
            return new[] { "Auto" };

        return preset.Extension.ToLowerInvariant() switch
        {
            ".mp4" or ".m4v" => new[] { "Auto", "libx264", "libx265", "libaom-av1", "mpeg4" },
            ".mkv" => new[] { "Auto", "libx264", "libx265", "libaom-av1", "libvpx-vp9", "mpeg4", "mpeg2video" },
            ".mov" => new[] { "Auto", "libx264", "libx265", "mpeg4", "prores_ks" },
            ".avi" => new[] { "Auto", "libx264", "mpeg4", "mjpeg" },
            ".webm" => new[] { "Auto", "libvpx-vp9", "libaom-av1" },
            ".mpg" or ".vob" or ".mpeg" => new[] { "Auto", "mpeg2video" },
            ".m2ts" or ".ts" => new[] { "Auto", "mpeg2video", "libx264" },
            ".wmv" => new[] { "Auto", "wmv2" },
            ".flv" => new[] { "Auto", "flv1", "libx264" },
            ".3gp" => new[] { "Auto", "libx264", "mpeg4" },
            _ => new[] { "Auto" }
        };
    }

    /// <summary>
    /// Image outputs are excluded by extension, while GIF is excluded by preset id rather than by
    /// extension.
    /// </summary>
    public static IReadOnlyList<string> AudioCodecsFor(ConversionPreset preset)
    {
        if (preset.IsRemux || preset.Id == "gif" || preset.Extension is ".jpg" or ".jpeg" or ".png" or ".webp")
            return new[] { "Auto" };
        if (preset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal))
            return new[] { "Auto" };

        return preset.Extension.ToLowerInvariant() switch
        {
            ".mp4" or ".m4v" or ".mov" => new[] { "Auto", "None", "aac", "libmp3lame", "ac3" },
            ".3gp" => new[] { "Auto", "None", "aac" },
            ".mkv" => new[] { "Auto", "None", "aac", "libmp3lame", "libopus", "libvorbis", "flac", "pcm_s16le", "ac3" },
            ".avi" => new[] { "Auto", "None", "aac", "libmp3lame", "pcm_s16le", "ac3" },
            ".webm" => new[] { "Auto", "None", "libopus", "libvorbis" },
            ".mpg" or ".vob" or ".mpeg" or ".m2ts" or ".ts" => new[] { "Auto", "None", "mp2", "ac3", "aac" },
            ".wmv" => new[] { "Auto", "None", "wmav2" },
            ".flv" => new[] { "Auto", "None", "libmp3lame", "aac" },
            _ => new[] { "Auto" }
        };
    }

    /// <summary>
    /// Case-sensitive ordinal membership test. A null value is never a member.
    /// </summary>
    private static bool In(string value, params string[] allowed) =>
        value is not null && allowed.Contains(value, StringComparer.Ordinal);
}
