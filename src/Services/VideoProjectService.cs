/*
 * Defines the saved project document. A VideoProject holds a format version, a save time, shared
 * conversion options and a list of items. Each item carries its source, output choice and every
 * per-file edit, such as trims, crops, filters, watermark, tracks, segments and chapters. All
 * types are plain classes with public get/set properties and no logic, so what a new instance, or
 * a property absent from deserialized JSON, holds is set by these initializers.
 */
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class VideoProject
{
    /// <summary>
    /// New documents carry version 2.
    /// </summary>
    public int FormatVersion { get; set; } = 2;
    /// <summary>
    /// The value is set when the object is constructed, not when it is written.
    /// </summary>
    public DateTimeOffset SavedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Collections start empty rather than null.
    /// </summary>
    public List<VideoProjectItem> Items { get; set; } = [];
    public VideoProjectOptions Options { get; set; } = new();
}

public sealed class VideoProjectOptions
{
    public ProEncodingOptions EncodingOptions { get; set; } = new();
    /// <summary>
    /// Preset, resolution, frame rate, audio bitrate and the mode fields are stored as strings with
    /// text defaults such as "Same as source" and "192 kbps", not as enums.
    /// </summary>
    public string PresetId { get; set; } = "mp4-h264";
    public string OutputDirectory { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public string AudioBitrate { get; set; } = "192 kbps";
    public int Quality { get; set; } = 22;
    public bool UseHardware { get; set; } = true;
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; }
    public string HdrHandling { get; set; } = "Auto";
    public string RateMode { get; set; } = "Quality";
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }
    public bool JoinFiles { get; set; }
    public string JoinStrategy { get; set; } = "Auto";
}

public sealed class VideoProjectItem
{
    public string FilePath { get; set; } = string.Empty;
    public string? OutputPath { get; set; }
    /// <summary>
    /// Items start included; chapters below use the same default.
    /// </summary>
    public bool IsIncluded { get; set; } = true;
    public Guid? QueueJobId { get; set; }
    public string? OutputNameOverride { get; set; }
    public VideoProjectDiscTitle? DiscTitle { get; set; }
    public OnlineInputSource? OnlineSource { get; set; }
    /// <summary>
    /// Both trim bounds are nullable, so an unset bound is kept apart from TimeSpan.Zero.
    /// </summary>
    public TimeSpan? TrimStart { get; set; }
    public TimeSpan? TrimEnd { get; set; }
    public Rotation Rotation { get; set; }
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }
    public string? SubtitlePath { get; set; }
    public bool BurnSubtitles { get; set; }
    public string SubtitleLanguage { get; set; } = "und";
    public string SubtitleTitle { get; set; } = string.Empty;
    public bool SubtitleDefault { get; set; }
    public bool SubtitleForced { get; set; }
    public ProEditingOptions ProEditing { get; set; } = new();
    public bool NormalizeAudio { get; set; }
    public bool Deinterlace { get; set; }
    public bool Detelecine { get; set; }
    public int DenoiseStrength { get; set; }
    public int DebandStrength { get; set; }
    public int SharpenStrength { get; set; }
    public double Brightness { get; set; }
    /// <summary>
    /// Contrast, Saturation and Gamma default to 1, while Brightness, HueDegrees, the audio gain
    /// and the fades default to 0.
    /// </summary>
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double HueDegrees { get; set; }
    public double Gamma { get; set; } = 1;
    public bool Grayscale { get; set; }
    public double AudioGainDb { get; set; }
    public bool AudioNoiseReduction { get; set; }
    public bool AudioCompressor { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    public string? WatermarkPath { get; set; }
    public WatermarkPlacement WatermarkPlacement { get; set; }
    public double WatermarkX { get; set; }
    public double WatermarkY { get; set; }
    /// <summary>
    /// The watermark scale and opacity percentages default to 0, not 100.
    /// </summary>
    public double WatermarkScalePercent { get; set; }
    public double WatermarkOpacityPercent { get; set; }
    public List<VideoProjectTrack> AudioTracks { get; set; } = [];
    public List<VideoProjectTrack> SubtitleTracks { get; set; } = [];
    public List<VideoProjectSegment> Segments { get; set; } = [];
    public List<VideoProjectChapter> Chapters { get; set; } = [];
    /// <summary>
    /// Per-job options are optional and null by default.
    /// </summary>
    public JobConversionOptions? JobOptions { get; set; }
}

public sealed class VideoProjectTrack
{
    /// <summary>
    /// Tracks start selected, and every flag below defaults to false.
    /// </summary>
    public bool IsSelected { get; set; } = true;
    public string? Language { get; set; }
    public string? Title { get; set; }
    public bool IsDefault { get; set; }
    public bool IsForced { get; set; }
    public bool IsOriginal { get; set; }
    public bool IsCommentary { get; set; }
    public bool IsHearingImpaired { get; set; }
    public bool IsVisualImpaired { get; set; }
}
/// <summary>
/// Segment and chapter times are plain start/end pairs, with no check that End comes after Start.
/// </summary>
public sealed class VideoProjectSegment { public string Name { get; set; } = string.Empty; public TimeSpan Start { get; set; } public TimeSpan End { get; set; } }
public sealed class VideoProjectChapter { public string Title { get; set; } = string.Empty; public TimeSpan Start { get; set; } public TimeSpan End { get; set; } public bool IsIncluded { get; set; } = true; }
