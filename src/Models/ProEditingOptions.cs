/*
 * Holds the editing settings chosen for one conversion: color correction, video effects, a text or
 * image watermark, audio normalization and noise reduction, and subtitle styling, encoding and
 * delay. The constructor and property initializers set the defaults. HasChanges reports whether
 * any of a fixed set of toggles differs from those defaults. Validate checks every group of values
 * and throws InvalidOperationException with a user-facing message at the first group that fails.
 * Because it is a record with init-only properties, changed settings are made as new copies.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace FreeVideoConverter.Models;

public sealed record ProEditingOptions
{
    /// <summary>
    /// Every entry in Effects must be one of these names, and Validate rejects repeats, so a
    /// selection holds at most seven effects.
    /// </summary>
    public static readonly string[] EffectIds = ["BlackWhite", "ElGreco", "Fisheye", "FillEdges", "Sharpen", "Vignette", "Wood"];

    /// <summary>
    /// The default watermark text is not blank, so Validate's watermark checks pass even when the
    /// text watermark is turned off.
    /// </summary>
    public ProEditingOptions()
    {
        WatermarkText = "Your text";
        WatermarkFontFamily = "Segoe UI";
        WatermarkFontSize = 48;
        WatermarkTextColor = "#FFFFFF";
        WatermarkOutlineColor = "#000000";
        WatermarkOutlineWidth = 1;
        WatermarkOutlineEnabled = true;
        AudioNoiseLevelDb = -30;
        AudioNoiseReductionStrengthDb = 12;
        SubtitleStyle = new() { FontFamily = "Segoe UI" };
        SubtitleEncoding = "Auto";
    }

    public bool AutoContrast { get; init; }
    public bool AutoWhiteBalance { get; init; }
    public bool AutoEnhance { get; init; }
    public ProColorAnalysis? ColorAnalysis { get; init; }
    public string[] Effects { get; init; } = [];
    public bool TextWatermarkEnabled { get; init; }
    public string? WatermarkText { get; init; }
    public string? WatermarkFontFamily { get; init; }
    public double WatermarkFontSize { get; init; }
    public string? WatermarkTextColor { get; init; }
    public string? WatermarkOutlineColor { get; init; }
    public double WatermarkOutlineWidth { get; init; }
    public bool WatermarkOutlineEnabled { get; init; }
    public string? ImageWatermarkPath { get; init; }
    public bool NormalizePeak { get; init; }
    public bool AudioMuted { get; init; }
    public double PeakNormalizationGainDb { get; init; }
    public string? PeakAnalysisSourceKey { get; init; }
    public double AudioNoiseLevelDb { get; init; }
    public double AudioNoiseReductionStrengthDb { get; init; }
    public bool OverrideSubtitleStyle { get; init; }
    public SubtitleStyle? SubtitleStyle { get; init; }
    public string? SubtitleEncoding { get; init; }
    public int SubtitleDelayMilliseconds { get; init; }
    /// <summary>
    /// This value is derived from other properties, so it is left out of JSON. A default instance
    /// gives false. Setting SubtitleDelayMilliseconds to 250 alone makes it true.
    /// </summary>
    [JsonIgnore]
    public bool HasChanges => AutoContrast || AutoWhiteBalance || AutoEnhance || Effects.Length > 0 || TextWatermarkEnabled || NormalizePeak || AudioMuted || OverrideSubtitleStyle || SubtitleDelayMilliseconds != 0 || SubtitleEncoding != "Auto";

    public void Validate()
    {
        // The null test must come first, or the later calls would throw. Distinct catches repeats:
        // ["Wood","Wood"] yields 1 against a length of 2.
        if (Effects == null || Effects.Length > EffectIds.Length || Effects.Any(id => !EffectIds.Contains(id)) || Effects.Distinct().Count() != Effects.Length) throw new InvalidOperationException("The video effect selection is invalid.");
        // IsFinite is needed because NaN fails every comparison and would slip past the range
        // patterns. Allowed ranges are gain -60 to 30 dB, noise floor -80 to 0 dB and strength 1
        // to 50 dB.
        if (!double.IsFinite(PeakNormalizationGainDb) || PeakNormalizationGainDb is < -60 or > 30 || !double.IsFinite(AudioNoiseLevelDb) || AudioNoiseLevelDb is < -80 or > 0 || !double.IsFinite(AudioNoiseReductionStrengthDb) || AudioNoiseReductionStrengthDb is < 1 or > 50) throw new InvalidOperationException("The audio effect strength is invalid.");
        // These limits are checked whether or not the watermark is enabled.
        if (WatermarkText is null || WatermarkText.Length > 2000 || WatermarkText.Contains('\0') || WatermarkFontFamily is null || WatermarkFontFamily.Length > 200 || !double.IsFinite(WatermarkFontSize) || WatermarkFontSize is < 6 or > 240 || !double.IsFinite(WatermarkOutlineWidth) || WatermarkOutlineWidth is < 0 or > 20 || !IsColor(WatermarkTextColor) || !IsColor(WatermarkOutlineColor)) throw new InvalidOperationException("The text watermark settings are invalid.");
        // The delay must stay within plus or minus ten minutes. A null encoding matches none of
        // the names and is rejected.
        if (SubtitleDelayMilliseconds is < -600000 or > 600000 || SubtitleEncoding is not ("Auto" or "UTF-8" or "UTF-16" or "windows-1252" or "GB18030" or "Shift-JIS" or "windows-1251")) throw new InvalidOperationException("The subtitle encoding or synchronization is invalid.");
        // Whitespace-only text passes the checks above and is refused only here, when the
        // watermark is on.
        if (TextWatermarkEnabled && string.IsNullOrWhiteSpace(WatermarkText)) throw new InvalidOperationException("Enter the text to display in the watermark.");
        if (SubtitleStyle is null || !IsColor(SubtitleStyle.PrimaryColor) || !IsColor(SubtitleStyle.OutlineColor)) throw new InvalidOperationException("Use #RRGGBB for subtitle colors.");
        // A missing analysis is allowed. Only a present one is range-checked.
        if (ColorAnalysis is { } analysis && (!double.IsFinite(analysis.BlackPoint) || !double.IsFinite(analysis.WhitePoint) || !double.IsFinite(analysis.RedGain) || !double.IsFinite(analysis.GreenGain) || !double.IsFinite(analysis.BlueGain) || analysis.BlackPoint is < 0 or > .3 || analysis.WhitePoint is < .5 or > 1 || analysis.RedGain is < .5 or > 2 || analysis.GreenGain is < .5 or > 2 || analysis.BlueGain is < .5 or > 2)) throw new InvalidOperationException("The automatic color correction is invalid.");
    }

    /// <summary>
    /// For example, "#1a2B3c" passes, while "#FFF" and null fail.
    /// </summary>
    private static bool IsColor(string? color) => color is { Length: 7 } value && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
}

public sealed record ProColorAnalysis(string SourceKey, double BlackPoint, double WhitePoint, double RedGain, double GreenGain, double BlueGain);
