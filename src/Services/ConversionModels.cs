using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// One ffmpeg run. Arguments always end with "-y" and TemporaryPath; the service moves the
/// temporary file to FinalPath once the output has been checked against ExpectedManifest.
/// </summary>
public sealed record FfmpegJob(
    string InputPath,
    string FinalPath,
    string TemporaryPath,
    IReadOnlyList<string> Arguments,
    TimeSpan ExpectedDuration,
    string EffectiveVideoEncoder,
    IReadOnlyList<string>? FirstPassArguments = null,
    string? PassLogPrefix = null,
    IReadOnlyList<string>? AuxiliaryPaths = null,
    StreamManifest? ExpectedManifest = null,
    string? DecisionNote = null,
    TargetSizePlan? SizePlan = null);

/// <summary>
/// A target-size job: the wanted size, the accepted miss as a fraction, the bitrate of this attempt
/// and how many attempts may be made.
/// </summary>
public sealed record TargetSizePlan(long TargetBytes, double Tolerance, int VideoBitrateKbps, int MaximumAttempts);

/// <summary>
/// The stream counts an output must hold.
/// </summary>
public sealed record StreamManifest(int VideoStreams, int AudioStreams, int SubtitleStreams, int AttachmentStreams, int Chapters);

public sealed record LosslessJoinDecision(bool Compatible, string Reason);

/// <summary>
/// Progress of the queue item being converted. Message is an English key that the window
/// translates.
/// </summary>
public sealed record ConversionProgress(MediaItem Item, string Message, double Percent, string? Speed, TimeSpan? Eta);

public sealed record ConversionResult(MediaItem Item, bool Success, string? OutputPath, string? Error, string? DiagnosticLog);

/// <summary>
/// Whether temporary files had to be removed after a cancel or failure, and where any remain.
/// </summary>
public sealed record CleanupResult(bool WasRequired, bool Succeeded, string? Path);

/// <summary>
/// The hardware encoders this ffmpeg has and that started on this machine.
/// </summary>
public sealed class HardwareCapabilities(IEnumerable<string> encoders)
{
    public static HardwareCapabilities None { get; } = new([]);

    public IReadOnlySet<string> Encoders { get; } = new HashSet<string>(encoders, StringComparer.OrdinalIgnoreCase);

    public bool Supports(string encoder) => Encoders.Contains(encoder);

    public string Summary
    {
        get
        {
            var engines = new List<string>();
            if (Encoders.Any(name => name.EndsWith("_nvenc", StringComparison.OrdinalIgnoreCase))) engines.Add("NVIDIA NVENC");
            if (Encoders.Any(name => name.EndsWith("_qsv", StringComparison.OrdinalIgnoreCase))) engines.Add("Intel Quick Sync");
            if (Encoders.Any(name => name.EndsWith("_amf", StringComparison.OrdinalIgnoreCase))) engines.Add("AMD AMF");
            return engines.Count == 0 ? LocalizationService.Current.Text("Software encoding") : string.Join(" · ", engines);
        }
    }
}

/// <summary>
/// The groups of edits that a batch apply copies. Effects is the older group for effects and
/// adjustments together, AudioAndSubtitles the older group for audio and subtitles together.
/// </summary>
public sealed record BatchEditOptions
{
    public bool Picture { get; init; }
    public bool Watermark { get; init; }
    public bool Effects { get; init; }
    public bool Adjustments { get; init; }
    public bool VideoEffects { get; init; }
    public bool AudioAndSubtitles { get; init; }
    public bool Audio { get; init; }
    public bool Subtitles { get; init; }
    public bool Tracks { get; init; }
    public bool TrimAndSegments { get; init; }
    public bool OutputProfile { get; init; }
}
