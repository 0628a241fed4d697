using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Presentation;

/// <summary>
/// One entry of the preset browser: a built-in preset, or a custom profile on top of its base
/// preset. Only custom entries carry hardware, metadata, track and HDR choices of their own.
/// </summary>
public sealed record PresetDescriptor(ConversionPreset Preset, CustomPresetProfile? CustomProfile = null)
{
    public string Name => CustomProfile?.Name ?? Preset.LocalizedName;

    /// <summary>
    /// A built-in preset starts from its own defaults, so choosing it resets what an earlier
    /// preset changed.
    /// </summary>
    public ConversionSettings CreateSettings(string outputDirectory, JoinStrategy joinStrategy)
        => CustomProfile?.ToSettings(outputDirectory, joinStrategy) ?? new ConversionSettings
        {
            Preset = Preset,
            OutputDirectory = outputDirectory,
            Resolution = Preset.DefaultResolution,
            FrameRate = Preset.DefaultFrameRate,
            Quality = Preset.DefaultQuality,
            AudioBitrate = Preset.DefaultAudioBitrate,
            RateMode = Preset.DefaultRateMode,
            VideoBitrateKbps = Preset.DefaultVideoBitrateKbps,
            TargetSizeMb = Preset.DefaultTargetSizeMb,
            TwoPass = Preset.DefaultTwoPass,
            JoinStrategy = joinStrategy,
            EncodingOptions = ProPresetCatalog.CreateEncodingDefaults(Preset)
        };
}
