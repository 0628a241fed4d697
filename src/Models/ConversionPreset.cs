/*
 * Describes one conversion preset as an immutable record: the output extension, the encoders, and
 * the default quality, bitrate, size, resolution and frame-rate settings. Its display text is
 * looked up through the current localization service each time it is read.
 */
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public sealed record ConversionPreset(
    string Id,
    string Name,
    string Description,
    string Extension,
    string VideoEncoder,
    string AudioEncoder,
    int DefaultQuality,
    int DefaultAudioBitrate,
    bool SupportsVideo = true,
    bool IsRemux = false,
    string DefaultResolution = "Same as source",
    string DefaultFrameRate = "Same as source",
    string Category = "General",
    EncodingRateMode DefaultRateMode = EncodingRateMode.Quality,
    int DefaultVideoBitrateKbps = 4000,
    int DefaultTargetSizeMb = 700,
    bool DefaultTwoPass = false,
    string QualitySemantics = "Balanced constant quality",
    string SizeSemantics = "Variable size; quality controlled",
    string? RequiredHardwareEncoder = null,
    string SearchTerms = "")
{
    /// <summary>
    /// Evaluated on every read, so it follows whatever LocalizationService.Current is at that
    /// moment.
    /// </summary>
    public string LocalizedName => LocalizationService.Current.PresetName(Name);
    /// <summary>
    /// Rebuilds known generated descriptions from translated templates, else translates Description
    /// whole. Example: Id "pro-x", Name "X", DefaultResolution "1080p", Description "X · 1080p ·
    /// source frame rate unless specified" takes the first branch. "pro-device-" ids also start
    /// with "pro-", so the first two patterns are tried before the device pattern.
    /// </summary>
    public string LocalizedDescription => Id.StartsWith("pro-", StringComparison.Ordinal)
        && Description == $"{Name} · {DefaultResolution} · source frame rate unless specified"
            ? LocalizationService.Current.Text("{0} · {1} · source frame rate unless specified", LocalizedName, LocalizationService.Current.Text(DefaultResolution))
        : Id.StartsWith("pro-", StringComparison.Ordinal)
            && Description == $"{Name} audio output"
            ? LocalizationService.Current.Text("{0} audio output", LocalizedName)
        : Id.StartsWith("pro-device-", StringComparison.Ordinal)
            && Description == $"Playback profile · {DefaultResolution} · {DefaultFrameRate}"
            ? LocalizationService.Current.Text("Playback profile · {0} · {1}", LocalizationService.Current.Text(DefaultResolution), LocalizationService.Current.Text(DefaultFrameRate))
        : LocalizationService.Current.Text(Description);
    /// <summary>
    /// Anything that formats a preset as text shows its localized name.
    /// </summary>
    public override string ToString() => LocalizedName;
}
