/*
 * Wraps conversion presets as display items for the format picker. Format cards either group a
 * family of presets or point at one direct preset. Preset choices derive their badge, resolution,
 * codec, audio and acceleration text from the preset's extension and encoder names. An audio track
 * choice holds a selection flag that raises change notification. Text is recomputed on every read,
 * and translated strings come from the current LocalizationService.
 */
using System;
using System.ComponentModel;
using System.Linq;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public sealed record ProFormatCard(string Label, string Badge, string Icon, string Category, ConversionPreset[] Presets, bool IsSelected, ConversionPreset? DirectPreset = null)
{
    /// <summary>
    /// A card with a DirectPreset stands for that single preset, while a card without one is a
    /// family whose Presets are listed one per line in Description.
    /// </summary>
    public bool IsDirect => DirectPreset is not null;
    public string LocalizedLabel => LocalizationService.Current.PresetName(Label);
    public FormatVisual Visual => DirectPreset is null ? FormatVisual.ForFamily(Label, Badge, Category) : FormatVisual.ForPreset(DirectPreset);
    public string Description => string.Join("\n", Presets.Select(preset => preset.LocalizedName));
}

public sealed record ProPresetChoice(ConversionPreset Preset, bool IsAvailable, string AvailabilityReason, string? AccelerationLabel = null)
{
    public FormatVisual Visual => FormatVisual.ForPreset(Preset);
    public string Name => Preset.LocalizedName;
    /// <summary>
    /// For example, ".mp4" becomes "MP4".
    /// </summary>
    public string Badge => Preset.Extension.TrimStart('.').ToUpperInvariant();
    /// <summary>
    /// Empty for presets without video. "1920x1080" shows as "1920×1080", and "Same as source"
    /// shows as the translated "Same as input".
    /// </summary>
    public string ResolutionText => Preset.SupportsVideo ? Preset.DefaultResolution == "Same as source" ? LocalizationService.Current.Text("Same as input") : Preset.DefaultResolution.Replace("x", "×") : string.Empty;
    /// <summary>
    /// Software and hardware encoders map to one codec family, so "libx265" and "hevc_nvenc" both
    /// give "HEVC". With no video encoder, the audio encoder names the codec instead. Unlisted
    /// encoders are shown upper-cased.
    /// </summary>
    public string CodecText => Preset.VideoEncoder switch
    {
        "libx264" or "h264_nvenc" or "h264_qsv" or "h264_amf" => "H.264",
        "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => "HEVC",
        "libaom-av1" or "av1_nvenc" => "AV1",
        "libvpx-vp9" => "VP9",
        "libvpx" => "VP8",
        "mpeg4" => "MPEG-4",
        "mpeg2video" => "MPEG-2",
        "mpeg1video" => "MPEG-1",
        "wmv2" => "WMV",
        "h263" => "H.263",
        "libtheora" => "Theora",
        "mjpeg" => "MJPEG",
        "copy" => LocalizationService.Current.Text("Stream copy"),
        null => Preset.AudioEncoder switch
        {
            "libmp3lame" => "MP3",
            "libvorbis" => "Vorbis",
            "libopus" => "Opus",
            null => string.Empty,
            _ when Preset.AudioEncoder.StartsWith("pcm_", StringComparison.Ordinal) => "PCM",
            _ => Preset.AudioEncoder.ToUpperInvariant()
        },
        _ => Preset.VideoEncoder.ToUpperInvariant()
    };

    /// <summary>
    /// The order of cases matters. Lossless and PCM checks come first, then the catalog's
    /// auto-bitrate default, then a fixed bitrate where 192 gives "192 kbps", and a zero bitrate
    /// falls back to "Auto". PCM reads "Uncompressed" for audio-only presets and "PCM" when paired
    /// with video.
    /// </summary>
    public string AudioText => Preset.AudioEncoder switch
    {
        "flac" or "alac" => LocalizationService.Current.Text("Lossless"),
        not null when Preset.AudioEncoder.StartsWith("pcm_", StringComparison.Ordinal) && !Preset.SupportsVideo => LocalizationService.Current.Text("Uncompressed"),
        not null when Preset.AudioEncoder.StartsWith("pcm_", StringComparison.Ordinal) => "PCM",
        null => LocalizationService.Current.Text("No audio"),
        _ when ProPresetCatalog.CreateEncodingDefaults(Preset).AutoAudioBitrate => LocalizationService.Current.Text("Auto"),
        _ when Preset.DefaultAudioBitrate > 0 => $"{Preset.DefaultAudioBitrate} kbps",
        _ => LocalizationService.Current.Text("Auto")
    };

    /// <summary>
    /// Empty parts are dropped, so an audio-only preset shows its badge, codec and audio text with
    /// no blank resolution between them.
    /// </summary>
    public string Summary => string.Join("   ", new[] { Badge, ResolutionText, CodecText, AudioText }.Where(text => text.Length > 0));

    /// <summary>
    /// An explicit AccelerationLabel takes priority. Otherwise remux presets read "Stream copy",
    /// and a required hardware encoder is named by its suffix, so "h264_qsv" gives "Intel Quick
    /// Sync".
    /// </summary>
    public string AccelerationText => AccelerationLabel ?? (Preset.IsRemux ? LocalizationService.Current.Text("Stream copy") : Preset.RequiredHardwareEncoder?.EndsWith("_nvenc", StringComparison.Ordinal) == true ? "NVIDIA NVENC" : Preset.RequiredHardwareEncoder?.EndsWith("_qsv", StringComparison.Ordinal) == true ? "Intel Quick Sync" : Preset.RequiredHardwareEncoder?.EndsWith("_amf", StringComparison.Ordinal) == true ? "AMD AMF" : string.Empty);
    public bool HasAcceleration => !string.IsNullOrWhiteSpace(AccelerationText);
}

public sealed class ProAudioTrackChoice : INotifyPropertyChanged
{
    private bool _selected;

    /// <summary>
    /// The initial selection is set on the field, so constructing the object raises no
    /// PropertyChanged.
    /// </summary>
    public ProAudioTrackChoice(int index, string description, bool selected)
    {
        Index = index;
        Description = description;
        _selected = selected;
    }

    public int Index { get; }
    public string Description { get; }
    /// <summary>
    /// Raises PropertyChanged only when the value actually changes, so setting the same value again
    /// sends bindings no event.
    /// </summary>
    public bool IsSelected { get => _selected; set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
