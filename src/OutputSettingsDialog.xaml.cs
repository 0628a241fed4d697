/*
 * Edits the output settings for one output format and, once validated, exposes them through
 * read-only properties that the caller reads after DialogResult becomes true. The constructor
 * limits the presets to those sharing the chosen preset's extension and loads saved custom
 * presets. PopulatePresets fills the preset list. SetValues, via SetCodecChoices and
 * SetEncoderDetails, puts the incoming values into the controls, and RefreshControls then enables,
 * hides or forces controls to match the chosen preset and codecs. While the shared _loading flag
 * is set, the selection-changed handlers return at once, so values set from code do not cascade.
 * Saving, and saving a custom preset, both pass through TryValidateDraft first.
 */
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace FreeVideoConverter;

public partial class OutputSettingsDialog : Window
{
    /// <summary>
    /// Built-in presets whose extension matches the preset passed in. The constructor makes sure
    /// this list is never empty, which lets SelectedPreset fall back to index 0.
    /// </summary>
    private readonly IReadOnlyList<ConversionPreset> _presets;
    private readonly CustomPresetService _customPresets = new();
    /// <summary>
    /// Custom profiles currently offered in the preset list. A save or delete replaces the whole
    /// list.
    /// </summary>
    private List<CustomPresetProfile> _profiles = [];
    /// <summary>
    /// Starts true, so events raised while InitializeComponent and SetValues fill the controls are
    /// ignored. Code that changes several controls at once sets it again and then clears it.
    /// </summary>
    private bool _loading = true;
    private bool _advanced;
    /// <summary>
    /// Neither value is edited by a control here. Both are carried from the incoming options into
    /// EncodingOptions, and SetEncoderDetails sets them to null when the resolved codec lacks
    /// frame-structure or B-frame support.
    /// </summary>
    private int? _gopSize;
    private int? _maximumBFrames;
    private readonly MediaItem? _sourceItem;
    /// <summary>
    /// Width divided by height, used when the keep-ratio box is ticked. It stays 16:9 until both
    /// dimension boxes hold positive numbers.
    /// </summary>
    private double _proFrameRatio = 16.0 / 9.0;
    /// <summary>
    /// Set while one dimension box is written from code, so its TextChanged handler does not
    /// recompute the other box and bounce back.
    /// </summary>
    private bool _proResizeUpdating;
    /// <summary>
    /// Before PopulatePresets assigns a selection, this returns the first filtered preset.
    /// </summary>
    public ConversionPreset SelectedPreset => (PresetCombo.SelectedItem as PresetChoice)?.Preset ?? _presets[0];
    public string OutputFolder => OutputFolderText.Text.Trim();
    /// <summary>
    /// The fixed sizes added in the constructor carry tags such as "Size:1280x720". These collapse
    /// to "Custom", so a chosen size is handled like typed dimensions.
    /// </summary>
    private string SelectedFrameMode => SelectedContent(ResolutionCombo).StartsWith("Size:", StringComparison.Ordinal)
        ? "Custom"
        : SelectedContent(ResolutionCombo);
    /// <summary>
    /// For Custom with 1280 and 720 typed, this gives "1280x720". An unparsable box reads as 0, and
    /// Original, Half and Quarter all give "Same as source".
    /// </summary>
    public string Resolution => SelectedFrameMode is "Custom" or "SmartFit" or "UpToSize"
        ? $"{ReadDimension(FrameWidthText)}x{ReadDimension(FrameHeightText)}"
        : "Same as source";
    public string FrameRate => FrameRateValue.NormalizeSetting(SelectedContent(FrameRateCombo));
    public string AudioBitrate => SelectedContent(AudioBitrateCombo);
    public int Quality => (int)QualitySlider.Value;
    public bool UseHardwareAcceleration => HardwareCheck.IsChecked == true;
    public bool PreserveMetadata => MetadataCheck.IsChecked == true;
    public bool PreserveAllTracks => TracksCheck.IsChecked == true;
    public HdrHandling HdrHandling => Enum.TryParse<HdrHandling>(SelectedContent(HdrCombo), out var mode) ? mode : HdrHandling.Auto;
    public EncodingRateMode RateMode => Enum.TryParse<EncodingRateMode>(SelectedContent(RateModeCombo), out var mode) ? mode : EncodingRateMode.Quality;
    /// <summary>
    /// Empty, non-numeric or negative text falls back to 4000 kbps here and to 700 MB on the next
    /// line.
    /// </summary>
    public int VideoBitrateKbps => ParseNonNegative(VideoBitrateText.Text, 4000);
    public int TargetSizeMb => ParseNonNegative(TargetSizeText.Text, 700);
    public bool TwoPass => TwoPassCheck.IsChecked == true;
    public JoinStrategy JoinStrategy => Enum.TryParse<JoinStrategy>(SelectedContent(JoinStrategyCombo), out var strategy) ? strategy : JoinStrategy.Auto;
    public bool ConvertRequested { get; private set; }

    /// <summary>
    /// Builds a fresh object from the controls on every read. Video bitrate counts as automatic if
    /// either the checkbox is ticked or the bitrate type is Auto, while audio needs both the type
    /// and the bitrate set to Auto. The simple profile forces zero B-frames, and a sample-rate or
    /// channel tag of "0" yields 0.
    /// </summary>
    public ProEncodingOptions EncodingOptions => new()
    {
        VideoCodec = SelectedContent(VideoCodecCombo),
        AudioCodec = SelectedContent(AudioCodecCombo),
        FrameSizeMode = SelectedFrameMode,
        Width = ReadDimension(FrameWidthText),
        Height = ReadDimension(FrameHeightText),
        ResizeQuality = SelectedContent(ResizeQualityCombo),
        ResizeMethod = SelectedContent(ResizeMethodCombo),
        BitrateType = SelectedContent(BitrateTypeCombo),
        AutoVideoBitrate = VideoBitrateAutoCheck.IsChecked == true || SelectedContent(BitrateTypeCombo) == "Auto",
        AutoAudioBitrate = SelectedContent(AudioBitrateTypeCombo) == "Auto" && AudioBitrate == "Auto",
        AudioBitrateType = SelectedContent(AudioBitrateTypeCombo),
        AudioQuality = (int)AudioQualitySlider.Value,
        Profile = SelectedContent(VideoProfileCombo),
        Speed = SelectedContent(VideoSpeedCombo),
        Tune = SelectedContent(VideoTuneCombo),
        GopSize = _gopSize,
        MaximumBFrames = SelectedContent(VideoProfileCombo) == "simple" ? 0 : _maximumBFrames,
        AudioSampleRate = ParseNonNegative(SelectedContent(AudioSampleRateCombo), 0),
        AudioChannels = ParseNonNegative(SelectedContent(AudioChannelsCombo), 0),
    };

    public OutputSettingsDialog(IReadOnlyList<ConversionPreset> presets, ConversionPreset selectedPreset,
        string outputFolder, string resolution, string frameRate, string audioBitrate, int quality,
        bool useHardware, bool preserveMetadata, bool preserveAllTracks, HdrHandling hdrHandling,
        bool emphasizeConvert, EncodingRateMode rateMode = EncodingRateMode.Quality,
        int videoBitrateKbps = 4000, int targetSizeMb = 700, bool twoPass = false,
        JoinStrategy joinStrategy = JoinStrategy.Auto, bool jobMode = false,
        ProEncodingOptions? currentEncodingOptions = null, MediaItem? sourceItem = null)
    {
        _sourceItem = sourceItem;
        // The extension comparison ignores case, so ".MP4" presets are offered alongside ".mp4".
        _presets = presets.Where(p => p.Extension.Equals(selectedPreset.Extension, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Falls back to the preset passed in, so the list is never empty.
        if (_presets.Count == 0) _presets = [selectedPreset];
        InitializeComponent();
        // These text blocks get their text from code rather than markup, so each is handed to
        // LocalizationService.MarkLiveText.
        foreach (var text in new[] { QualityValueText, AudioQualityValueText, ResizeHelpText, AudioHelpText, AdvancedCodecHelpText, PresetDescriptionText })
        {
            LocalizationService.MarkLiveText(text);
        }
        // Fixed sizes are added after the markup items. The visible text reads "1920 × 1080",
        // while the tag keeps the plain form that SelectedContent returns and
        // FrameSize_SelectionChanged splits on 'x'.
        foreach (var item in new[] { "3840x2160", "2560x1440", "1920x1080", "1280x800", "1280x720", "960x540", "854x480", "800x480", "720x576", "720x480", "640x480", "640x360", "480x320", "320x240" })
            ResolutionCombo.Items.Add(new ComboBoxItem { Content = item.Replace("x", " × "), Tag = $"Size:{item}" });
        foreach (var item in new[] { 1, 2, 5, 8, 10, 12, 15, 16, 20, 48, 100 })
            FrameRateCombo.Items.Add(new ComboBoxItem { Content = $"{item} fps", Tag = $"{item} fps" });
        // Puts the extra rates in order by parsed frames per second. Items that do not parse get
        // key 0, so they sort first, and the stable OrderBy keeps their relative order.
        var sortedFrameRates = FrameRateCombo.Items.OfType<ComboBoxItem>()
            .OrderBy(item => FrameRateValue.TryParse(item.Tag?.ToString(), out var value, false) ? value.FramesPerSecond : 0)
            .ToArray();
        FrameRateCombo.Items.Clear();
        foreach (var item in sortedFrameRates) FrameRateCombo.Items.Add(item);
        Title = T("{0} Settings", selectedPreset.Extension.TrimStart('.').ToUpperInvariant());
        // Fits the window to the work area less a 64-pixel margin, capped at 800 and never below
        // MinWidth. A 1366-wide work area gives min(800, 1302) = 800.
        Width = Math.Min(800, Math.Max(MinWidth, SystemParameters.WorkArea.Width - 64));
        Height = Math.Min(770, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 64));
        var path = _sourceItem?.ThumbnailPath;
        // The thumbnail is optional. If it cannot be read or decoded, the placeholders stay
        // visible.
        if (path is not null && File.Exists(path))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole file during EndInit, and Freeze makes the bitmap
                // read-only so both Image controls can share one instance.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(path));
                image.EndInit();
                image.Freeze();
                ResizeSourceImage.Source = ResizeOutputImage.Source = image;
                ResizeSourcePlaceholder.Visibility = ResizeOutputPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException) { }
        }
        // Any failure loading saved presets is treated as having none here; saving a preset reads
        // the store again, so presets that were only unreadable are never overwritten.
        try { _profiles = _customPresets.Load(); } catch { _profiles = []; }
        // The preset must be selected before SetValues runs, because the codec and sample-rate
        // lists are built from SelectedPreset.
        PopulatePresets(selectedPreset);
        SetValues(resolution, frameRate, audioBitrate, quality, useHardware, preserveMetadata, preserveAllTracks, hdrHandling, rateMode, videoBitrateKbps, targetSizeMb, twoPass, joinStrategy, currentEncodingOptions ?? new());
        OutputFolderText.Text = outputFolder;
        // The Convert button is hidden, and Enter triggers Save through IsDefault.
        ConvertNowButton.Visibility = Visibility.Collapsed;
        SaveSettingsButton.IsDefault = true;
        // Cleared only after every control holds its value, so this RefreshControls call is the
        // first pass that sees a complete state.
        _loading = false;
        RefreshControls();
        ApplyLocalization();
        // Localization is applied again once the window has loaded, and keyboard focus starts on
        // the preset list.
        Loaded += (_, _) => { ApplyLocalization(); PresetCombo.Focus(); };
        LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
        // Unsubscribes on close, so a closed dialog no longer reacts to language changes raised by
        // LocalizationService.Current.
        Closed += (_, _) => LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
    }

    /// <summary>
    /// Built-in presets come first, followed by custom profiles whose base preset is among the
    /// filtered presets; other profiles are not offered. With customId, that profile must already
    /// be in _profiles, because First throws otherwise. Without it, the built-in entry for selected
    /// is chosen, or else the first entry.
    /// </summary>
    private void PopulatePresets(ConversionPreset selected, string? customId = null)
    {
        var choices = _presets.Select(p => new PresetChoice(p)).ToList();
        choices.AddRange(_profiles.Where(p => _presets.Any(b => b.Id == p.BasePresetId)).Select(p =>
            new PresetChoice(_presets.First(b => b.Id == p.BasePresetId), p)));
        PresetCombo.ItemsSource = choices;
        PresetCombo.SelectedItem = customId is not null
            ? choices.First(p => p.Profile?.Id == customId)
            : choices.FirstOrDefault(p => p.Profile is null && p.Preset.Id == selected.Id) ?? choices[0];
    }

    /// <summary>
    /// Applies one full set of values. Codec lists come first, because the frame-size, audio and
    /// quality controls below depend on the resolved codecs.
    /// </summary>
    private void SetValues(string resolution, string frameRate, string audioBitrate, int quality, bool hardware,
        bool metadata, bool tracks, HdrHandling hdr, EncodingRateMode mode, int bitrate, int target, bool twoPass,
        JoinStrategy join, ProEncodingOptions options)
    {
        SetCodecChoices(options);
        var frameMode = options.FrameSizeMode;
        var width = options.Width;
        var height = options.Height;
        // Fills the size boxes from the source file's size, so switching to Custom starts from the
        // real frame size.
        if (frameMode == "Original" && resolution == "Same as source" && _sourceItem is { Width: > 0, Height: > 0 })
        {
            height = _sourceItem.Height;
            width = _sourceItem.Width;
        }

        // Converts an older resolution setting into the newer frame-size mode. "HD (720p)" maps to
        // "1280x720", which splits into 1280 and 720 and selects Custom. A value with "×" splits
        // the same way.
        if (frameMode == "Original" && resolution != "Same as source")
        {
            var legacy = resolution switch
            {
                "4K (2160p)" => "3840x2160",
                "Full HD (1080p)" => "1920x1080",
                "HD (720p)" => "1280x720",
                "SD (480p)" => "854x480",
                "Mobile (360p)" => "640x360",
                _ => resolution
            };
            var parts = legacy.Split(['x', '×']);
            if (parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height))
                frameMode = "Custom";
            else
            {
                // On a failed parse, int.TryParse has already written 0 into the out variable, so
                // the incoming option sizes are restored here.
                width = options.Width;
                height = options.Height;
            }
        }

        SelectComboByContent(ResolutionCombo, frameMode, 0, false);
        FrameWidthText.Text = width.ToString(CultureInfo.InvariantCulture);
        FrameHeightText.Text = height.ToString(CultureInfo.InvariantCulture);
        // Takes the keep-ratio baseline from the loaded dimensions.
        RememberProFrameRatio();
        SelectComboByContent(ResizeMethodCombo, options.ResizeMethod, 0, false);
        SelectComboByContent(ResizeQualityCombo, options.ResizeQuality, 2, false);
        var canonicalRate = FrameRateValue.NormalizeSetting(frameRate);
        // A saved rate that is not in the list gets its own item, so it can still be selected and
        // saved back unchanged.
        if (canonicalRate != "Same as source" && !FrameRateCombo.Items.OfType<ComboBoxItem>()
            .Any(item => item.Tag?.ToString() == canonicalRate))
        {
            FrameRateCombo.Items.Add(new ComboBoxItem
            {
                Content = FrameRateValue.DisplaySetting(canonicalRate),
                Tag = canonicalRate
            });
        }

        SelectComboByContent(FrameRateCombo, canonicalRate, 0, true);
        // Passing true for add lets an unlisted bitrate become a new item. Index 5 is used only if
        // the value is empty of matches and cannot be added.
        SelectComboByContent(AudioBitrateCombo, options.AutoAudioBitrate ? "Auto" : audioBitrate, 5, true);
        var selectedAudio = SelectedContent(AudioCodecCombo) == "Auto" ? SelectedPreset.AudioEncoder : SelectedContent(AudioCodecCombo);
        // A Variable audio setting falls back to Auto when the resolved audio codec does not
        // support variable bitrate.
        SelectComboByContent(AudioBitrateTypeCombo,
            options.AudioBitrateType == "Variable" && !ProEncodingOptions.SupportsVariableAudio(selectedAudio) ? "Auto" : options.AudioBitrateType,
            0, false);
        AudioQualitySlider.Value = options.AudioQuality;
        // The range is set before the value, so the clamp uses the codec's bounds. With mpeg4 (2
        // to 31), an incoming 40 becomes 31, and 0 or less starts from 22.
        UpdateQualityRange();
        QualitySlider.Value = Math.Clamp(quality <= 0 ? 22 : quality, QualitySlider.Minimum, QualitySlider.Maximum);
        HardwareCheck.IsChecked = hardware; MetadataCheck.IsChecked = metadata; TracksCheck.IsChecked = tracks;
        SelectComboByContent(HdrCombo, hdr.ToString(), 0, false);
        SelectComboByContent(RateModeCombo, mode.ToString(), 0, false);
        SelectComboByContent(BitrateTypeCombo, options.BitrateType, 0, false);
        // Out-of-range incoming numbers are pulled into range, so 50 kbps shows as 100.
        VideoBitrateText.Text = Math.Clamp(bitrate, 100, 200000).ToString(CultureInfo.InvariantCulture);
        TargetSizeText.Text = Math.Clamp(target, 1, 1000000).ToString(CultureInfo.InvariantCulture);
        VideoBitrateAutoCheck.IsChecked = options.AutoVideoBitrate;
        TwoPassCheck.IsChecked = twoPass;
        // Keeps the encoding-type combo in step with the two-pass checkbox.
        SelectComboByContent(EncodingTypeCombo, twoPass ? "Two" : "One", 0, false);
        SelectComboByContent(JoinStrategyCombo, join.ToString(), 0, false);
    }

    /// <summary>
    /// Leaves the preset's own encoder out of the video list, because the "Auto" entry stands for
    /// it. An option naming that encoder therefore selects Auto, and the Auto label is relabelled
    /// with the friendly name, such as "H.264" for libx264.
    /// </summary>
    private void SetCodecChoices(ProEncodingOptions options)
    {
        SetItems(VideoCodecCombo, ProEncodingOptions.VideoCodecsFor(SelectedPreset).Where(v => v == "Auto" || v != SelectedPreset.VideoEncoder), options.VideoCodec == SelectedPreset.VideoEncoder ? "Auto" : options.VideoCodec);
        SetItems(AudioCodecCombo, ProEncodingOptions.AudioCodecsFor(SelectedPreset), options.AudioCodec);
        if (VideoCodecCombo.Items[0] is ComboBoxItem autoVideo)
        {
            LocalizationService.Current.SetLocalizedContent(autoVideo, Friendly(SelectedPreset.VideoEncoder ?? "None"));
            autoVideo.ToolTip = T("Preset default");
        }
        SetEncoderDetails(options);
    }

    /// <summary>
    /// Rebuilds the lists that depend on the resolved codecs, with "Auto" standing for the preset's
    /// encoder. A previous profile, speed or tune choice that is missing from the new list falls
    /// back to the first entry, which is Auto. Only libx264 and libx265 get speed and tune choices.
    /// </summary>
    private void SetEncoderDetails(ProEncodingOptions options)
    {
        var video = SelectedContent(VideoCodecCombo) == "Auto" ? SelectedPreset.VideoEncoder : SelectedContent(VideoCodecCombo);
        var software = video is "libx264" or "libx265";
        _gopSize = ProEncodingOptions.SupportsFrameStructure(video) ? options.GopSize : null;
        _maximumBFrames = ProEncodingOptions.SupportsBFrames(video) ? options.MaximumBFrames : null;
        SetItems(VideoProfileCombo, video switch
        {
            "libx264" => ["Auto", "baseline", "main", "high"],
            "libx265" => ["Auto", "main", "main10"],
            "mpeg4" => ["Auto", "simple", "advanced_simple"],
            _ => ["Auto"]
        }, options.Profile);
        SetItems(VideoSpeedCombo, software
            ? ["Auto", "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"]
            : new[] { "Auto" }, options.Speed);
        SetItems(VideoTuneCombo, video switch
        {
            "libx264" => ["Auto", "film", "animation", "grain", "stillimage", "fastdecode", "zerolatency"],
            "libx265" => ["Auto", "grain", "fastdecode", "zerolatency"],
            _ => ["Auto"]
        }, options.Tune);
        VideoProfileCombo.IsEnabled = software || video == "mpeg4";
        VideoSpeedCombo.IsEnabled = VideoTuneCombo.IsEnabled = software;
        UpdateQualityRange();
        AdvancedCodecHelpText.Text = T(video == "mpeg4"
            ? "MPEG-4 supports Simple and Advanced Simple profiles. Simple uses no B-frames. Speed and tune use encoder defaults."
            : software
                ? "Explicit profile, speed or tune options use the software encoder. Auto keeps hardware acceleration available."
                : "This codec uses its supported encoder defaults. H.264 and HEVC expose profile, speed and tune controls.");

        // Sample-rate lists differ by audio codec. The 0 entry means automatic and keeps its
        // "Auto" label from Friendly.
        var audio = SelectedContent(AudioCodecCombo) == "Auto" ? SelectedPreset.AudioEncoder : SelectedContent(AudioCodecCombo);
        var rates = audio switch
        {
            "aac" => new[] { 0, 8000, 11025, 16000, 22050, 24000, 32000, 44100, 48000, 88200, 96000 },
            "libopus" => new[] { 0, 8000, 16000, 24000, 48000 },
            "libmp3lame" => new[] { 0, 8000, 11025, 16000, 22050, 24000, 32000, 44100, 48000 },
            "ac3" or "mp2" or "wmav2" => new[] { 0, 32000, 44100, 48000 },
            _ => new[] { 0, 8000, 11025, 16000, 22050, 24000, 32000, 44100, 48000, 88200, 96000, 192000 }
        };
        // For presets whose id starts with "pro-dvd-", an automatic sample rate becomes 44100 and
        // automatic channels become 2.
        var requiredAudioRate = SelectedPreset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal);
        SetItems(AudioSampleRateCombo, rates.Select(v => v.ToString(CultureInfo.InvariantCulture)),
            (requiredAudioRate && options.AudioSampleRate == 0 ? 44100 : options.AudioSampleRate).ToString(CultureInfo.InvariantCulture));
        // Relabels the non-zero rates with thousands separators, so 44100 shows as "44,100 Hz"
        // while the tag keeps "44100".
        foreach (var item in AudioSampleRateCombo.Items.OfType<ComboBoxItem>())
        {
            if (int.TryParse(item.Tag?.ToString(), out var rate) && rate > 0)
                item.Content = rate.ToString("N0", CultureInfo.InvariantCulture) + " Hz";
        }
        // Channel counts are labelled through Friendly, so 2 reads "Stereo" and 6 reads "5.1
        // surround".
        var channels = audio is "libmp3lame" or "mp2" or "wmav2" ? new[] { 0, 1, 2 } :
                       audio == "ac3" ? new[] { 0, 1, 2, 6 } : new[] { 0, 1, 2, 6, 8 };
        SetItems(AudioChannelsCombo, channels.Select(v => v.ToString()),
            (requiredAudioRate && options.AudioChannels == 0 ? 2 : options.AudioChannels).ToString());
        // Lossless, PCM, copy and no-audio choices take no bitrate. Copy and no audio also leave
        // sample rate and channels unset.
        AudioBitrateCombo.IsEnabled = audio is not null and not "None" and not "flac" and not "alac" and not "copy" && !audio.StartsWith("pcm_", StringComparison.Ordinal);
        AudioSampleRateCombo.IsEnabled = AudioChannelsCombo.IsEnabled = audio is not null and not "None" and not "copy";
        var pcmAudio = audio is null or "None" or "flac" or "alac" or "copy" || audio.StartsWith("pcm_", StringComparison.Ordinal);
        AudioBitrateTypeCombo.IsEnabled = !pcmAudio;
        ((ComboBoxItem)AudioBitrateTypeCombo.Items[2]).IsEnabled = ProEncodingOptions.SupportsVariableAudio(audio);
        // The third bitrate-type item is disabled when the codec lacks variable support, and a
        // Variable choice carried in from the options drops back to Auto.
        if (options.AudioBitrateType == "Variable" && !ProEncodingOptions.SupportsVariableAudio(audio))
            SelectComboByContent(AudioBitrateTypeCombo, "Auto", 0, false);
        AudioHelpText.Text = T(pcmAudio
            ? "The selected codec does not use a lossy bitrate or quality setting."
            : "Auto follows the preset or source bitrate. VBR chooses quality instead of a fixed bitrate; the resulting size varies with the audio.");
    }

    /// <summary>
    /// MPEG-1/2/4, H.263, FLV1 and MJPEG get 2 to 31, Theora gets 1 to 10, and everything else gets
    /// 1 to 51. Every range except Theora's is shown reversed, so lower numbers sit toward the
    /// right.
    /// </summary>
    private void UpdateQualityRange()
    {
        var video = SelectedContent(VideoCodecCombo) == "Auto" ? SelectedPreset.VideoEncoder : SelectedContent(VideoCodecCombo);
        QualitySlider.Minimum = video is "mpeg4" or "mpeg2video" or "mpeg1video" or "h263" or "flv1" or "mjpeg" ? 2 : 1;
        QualitySlider.Maximum = video is "mpeg4" or "mpeg2video" or "mpeg1video" or "h263" or "flv1" or "mjpeg" ? 31 : video == "libtheora" ? 10 : 51;
        QualitySlider.IsDirectionReversed = video != "libtheora";
    }

    /// <summary>
    /// A custom profile's stored values take precedence over the base preset's defaults. Without
    /// one, hardware acceleration keeps the current checkbox state, metadata and tracks are
    /// switched on, and the join strategy always keeps its current value. The audio bitrate is
    /// formatted as text, so 192 becomes "192 kbps".
    /// </summary>
    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PresetCombo.SelectedItem is not PresetChoice presetChoice) return;
        _loading = true;
        try
        {
            var preset = presetChoice.Preset;
            var custom = presetChoice.Profile;
            SetValues(custom?.Resolution ?? preset.DefaultResolution, custom?.FrameRate ?? preset.DefaultFrameRate,
                $"{custom?.AudioBitrate ?? preset.DefaultAudioBitrate} kbps", custom?.Quality ?? preset.DefaultQuality,
                custom?.UseHardwareAcceleration ?? HardwareCheck.IsChecked == true, custom?.PreserveMetadata ?? true,
                custom?.PreserveAllTracks ?? true, custom?.HdrHandling ?? HdrHandling.Auto,
                custom?.RateMode ?? preset.DefaultRateMode, custom?.VideoBitrateKbps ?? preset.DefaultVideoBitrateKbps,
                custom?.TargetSizeMb ?? preset.DefaultTargetSizeMb, custom?.TwoPass ?? preset.DefaultTwoPass, JoinStrategy,
                custom?.EncodingOptions ?? ProPresetCatalog.CreateEncodingDefaults(preset));
        }
        finally { _loading = false; }
        RefreshControls();
    }

    /// <summary>
    /// The null checks cover events raised while InitializeComponent is still creating controls.
    /// The options are read before SetEncoderDetails rebuilds the lists, so earlier profile, speed
    /// and tune picks carry over when they remain valid.
    /// </summary>
    private void Codec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || VideoProfileCombo is null || AudioSampleRateCombo is null) return;
        var options = EncodingOptions;
        _loading = true;
        try { SetEncoderDetails(options); }
        finally { _loading = false; }
        RefreshControls();
    }

    private void FrameSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var mode = SelectedContent(ResolutionCombo);
        if (mode.StartsWith("Size:", StringComparison.Ordinal))
        {
            // "Size:1280x720" leaves "1280x720" after the five-character prefix, which sets width
            // 1280 and height 720. The guard flag stops the keep-ratio logic from rewriting the
            // height while the width is written.
            var dimensions = mode[5..].Split('x');
            _proResizeUpdating = true;
            FrameWidthText.Text = dimensions[0];
            FrameHeightText.Text = dimensions[1];
            _proResizeUpdating = false;
        }
        RememberProFrameRatio();
        RefreshControls();
    }

    private void RememberProFrameRatio()
    {
        // Parses with the current culture. The ratio changes only when both values are positive,
        // so an empty box keeps the previous ratio.
        if (double.TryParse(FrameWidthText?.Text, out var width)
            && double.TryParse(FrameHeightText?.Text, out var height)
            && width > 0 && height > 0)
        {
            _proFrameRatio = width / height;
        }
    }

    private void ProKeepRatio_Click(object sender, RoutedEventArgs e)
    {
        // Captures the ratio at the moment keep-ratio is toggled, so later edits preserve the
        // current shape.
        RememberProFrameRatio();
    }

    private void ProFrameWidth_Changed(object sender, TextChangedEventArgs e)
    {
        SyncProFrameRatio(true);
        UpdateResizePreview();
    }

    private void ProFrameHeight_Changed(object sender, TextChangedEventArgs e)
    {
        SyncProFrameRatio(false);
        UpdateResizePreview();
    }

    private void SyncProFrameRatio(bool widthChanged)
    {
        // Does nothing while loading, during a write from code, or when keep-ratio is off. Values
        // below 2 are also ignored, which lets the user clear or retype a box.
        if (_loading || _proResizeUpdating || KeepFrameRatioCheck?.IsChecked != true)
            return;
        if (!int.TryParse(widthChanged ? FrameWidthText.Text : FrameHeightText.Text, out var changedValue)
            || changedValue < 2)
            return;
        _proResizeUpdating = true;
        // Computes the other side and rounds it to an even number, clamped to 2 to 16384. At 16:9,
        // a width of 1000 gives 562.5, halved to 281.25, rounded to 281 and doubled to 562.
        var calculated = widthChanged
            ? changedValue / _proFrameRatio
            : changedValue * _proFrameRatio;
        var calculatedValue = Math.Clamp((int)Math.Round(calculated / 2, MidpointRounding.AwayFromZero) * 2,
            2, 16384);
        if (widthChanged) FrameHeightText.Text = calculatedValue.ToString(CultureInfo.InvariantCulture);
        else FrameWidthText.Text = calculatedValue.ToString(CultureInfo.InvariantCulture);
        _proResizeUpdating = false;
    }

    private void BitrateType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || RateModeCombo is null) return;
        _loading = true;
        var type = SelectedContent(BitrateTypeCombo);
        // Variable maps to the Quality rate mode, and any other type maps to AverageBitrate. Auto
        // also ticks the automatic video bitrate box, and _loading stops the rate-mode handler
        // from refreshing partway through.
        SelectComboByContent(RateModeCombo, type == "Variable" ? "Quality" : "AverageBitrate", 0, false);
        if (type == "Auto") VideoBitrateAutoCheck.IsChecked = true;
        _loading = false;
        RefreshControls();
    }

    private void RateModeCombo_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (!_loading) RefreshControls();
    }

    private void Quality_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (QualityValueText is null) return;
        // Maps the slider onto 0 to 1, with 1 as best quality. On 1 to 51 reversed, a value of 22
        // gives 21 / 50 = 0.42, then 1 - 0.42 = 0.58, so "Medium". Math.Max keeps the divisor at
        // least 1.
        var normalized = (QualitySlider.Value - QualitySlider.Minimum)
            / Math.Max(1, QualitySlider.Maximum - QualitySlider.Minimum);
        if (QualitySlider.IsDirectionReversed) normalized = 1 - normalized;
        QualityValueText.Text = T("Quality: {0} ({1})", QualitySlider.Value.ToString("0", LocalizationService.Current.Culture),
            T(normalized >= .70 ? "High" : normalized >= .35 ? "Medium" : "Low"));
    }

    private void AudioQuality_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers calls made before the text block exists.
        if (AudioQualityValueText is not null)
            AudioQualityValueText.Text = T("Quality: {0} / 10", AudioQualitySlider.Value.ToString("0", LocalizationService.Current.Culture));
    }

    private void AudioRateMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || AudioBitrateCombo is null) return;
        // Constant bitrate cannot stay on Auto, because RefreshControls disables the first bitrate
        // item for Constant, so 192 kbps is selected instead.
        if (SelectedContent(AudioBitrateTypeCombo) == "Constant" && AudioBitrate == "Auto")
            SelectComboByContent(AudioBitrateCombo, "192 kbps", 5, false);
        RefreshControls();
    }

    private void EncodingType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mirrors the encoding-type choice into the checkbox that the TwoPass property reads.
        if (!_loading && TwoPassCheck is not null) TwoPassCheck.IsChecked = SelectedContent(EncodingTypeCombo) == "Two";
    }

    private void SettingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from combo boxes inside the tabs, so only changes raised by
        // the tab control itself are handled.
        if (!ReferenceEquals(e.OriginalSource, SettingsTabs) || AdvancedToggleButton is null)
            return;
        AdvancedToggleButton.Visibility = SettingsTabs.SelectedItem == VideoTab
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ResizePreview_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateResizePreview();
    }

    private void UpdateResizePreview()
    {
        // Without a known source size, the preview assumes 1920 × 1080. Original, Half and Quarter
        // show the output at the source size.
        if (_loading || ResizeSourceFrame is null || ResizeOutputFrame is null) return;
        var sourceWidth = _sourceItem?.Width is > 0 ? _sourceItem.Width : 1920;
        var sourceHeight = _sourceItem?.Height is > 0 ? _sourceItem.Height : 1080;
        var width = ReadDimension(FrameWidthText);
        var height = ReadDimension(FrameHeightText);
        var mode = SelectedFrameMode;
        if (mode is "Original" or "Half" or "Quarter") { width = sourceWidth; height = sourceHeight; }
        else if (mode is "SmartFit" or "UpToSize")
        {
            // The scale is capped at 1, so the preview never enlarges. A 1920 × 1080 source fitted
            // into 1280 × 1280 gets scale min(1, 0.667, 1.185) and becomes 1280 × 720.
            var scale = Math.Min(1, Math.Min((double)width / sourceWidth, (double)height / sourceHeight));
            width = Math.Max(2, (int)(sourceWidth * scale));
            height = Math.Max(2, (int)(sourceHeight * scale));
        }
        (ResizeSourceFrame.Width, ResizeSourceFrame.Height) = PreviewSize(sourceWidth, sourceHeight);
        (ResizeOutputFrame.Width, ResizeOutputFrame.Height) = PreviewSize(width, height);
        // Crop fills and clips the frame, Stretch distorts the picture, and any other method
        // letterboxes.
        ResizeOutputImage.Stretch = SelectedContent(ResizeMethodCombo) switch
        {
            "Crop" => System.Windows.Media.Stretch.UniformToFill,
            "Stretch" => System.Windows.Media.Stretch.Fill,
            _ => System.Windows.Media.Stretch.Uniform
        };
    }

    private void RefreshControls()
    {
        if (PresetCombo.SelectedItem is not PresetChoice presetChoice) return;
        // Auto and Constant bitrate types cannot run in Quality mode, so the rate mode switches to
        // AverageBitrate.
        if (SelectedContent(BitrateTypeCombo) is "Auto" or "Constant" && RateMode == EncodingRateMode.Quality)
        {
            _loading = true;
            SelectComboByContent(RateModeCombo, "AverageBitrate", 0, false);
            if (SelectedContent(BitrateTypeCombo) == "Auto") VideoBitrateAutoCheck.IsChecked = true;
            _loading = false;
        }
        var preset = presetChoice.Preset;
        var video = preset.SupportsVideo && !preset.IsRemux;
        var isImage = preset.Extension is ".jpg" or ".png" or ".bmp" or ".tif" or ".jpeg" or ".tiff" or ".webp";
        var isGif = preset.Extension is ".gif";
        var selectedVideoCodec = SelectedContent(VideoCodecCombo) == "Auto" ? preset.VideoEncoder : SelectedContent(VideoCodecCombo);
        // Image, GIF and ProRes output always use quality-based encoding, so the bitrate controls
        // are forced to Variable and Quality.
        if (isImage || isGif || selectedVideoCodec == "prores_ks")
        {
            _loading = true;
            SelectComboByContent(BitrateTypeCombo, "Variable", 1, false);
            SelectComboByContent(RateModeCombo, "Quality", 0, false);
            VideoBitrateAutoCheck.IsChecked = false;
            _loading = false;
        }
        var proVideoControlsEnabled = video && !isGif
            && selectedVideoCodec is not ("png" or "bmp" or "tiff" or "prores_ks" or "wmv2");
        var bitrateTypeEnabled = video && !isImage && !isGif && selectedVideoCodec != "prores_ks";
        VideoCodecCombo.IsEnabled = video;
        ResolutionCombo.IsEnabled = FrameRateCombo.IsEnabled = video;
        QualitySlider.IsEnabled = proVideoControlsEnabled;
        BitrateTypeCombo.IsEnabled = RateModeCombo.IsEnabled = bitrateTypeEnabled;
        // Narrows the frame-rate enablement set two lines up, so image presets leave it disabled.
        FrameRateCombo.IsEnabled = video && !isImage;
        AudioTab.IsEnabled = !isImage && preset.Extension != ".gif";
        PresetDescriptionText.Text = preset.LocalizedDescription;
        DeletePresetButton.IsEnabled = presetChoice.Profile is not null;
        var customMode = SelectedFrameMode is "Custom" or "SmartFit" or "UpToSize";
        FrameWidthText.IsEnabled = FrameHeightText.IsEnabled = KeepFrameRatioCheck.IsEnabled = video && customMode;
        ResizeQualityCombo.IsEnabled = video && SelectedFrameMode != "Original";
        ResizeMethodCombo.IsEnabled = video && SelectedFrameMode == "Custom";
        ResizeHelpText.Text = T(SelectedFrameMode is "SmartFit" or "UpToSize" ? "Fit within these dimensions without enlarging the source."
            : "Letter Box keeps the picture and fills empty edges; Crop fills the frame; Stretch changes the aspect ratio.");
        QualityPanel.Visibility = RateMode == EncodingRateMode.Quality ? Visibility.Visible : Visibility.Collapsed;
        BitratePanel.Visibility = RateMode == EncodingRateMode.Quality ? Visibility.Collapsed : Visibility.Visible;
        TargetSizePanel.Visibility = RateMode == EncodingRateMode.TargetSize ? Visibility.Visible : Visibility.Collapsed;
        // Bitrate can be typed only in AverageBitrate mode with the automatic box unticked.
        VideoBitrateText.IsEnabled = RateMode == EncodingRateMode.AverageBitrate && VideoBitrateAutoCheck.IsChecked != true;
        var currentVideo = SelectedContent(VideoCodecCombo) == "Auto" ? preset.VideoEncoder : SelectedContent(VideoCodecCombo);
        var twoPassSupported = currentVideo is "libx264" or "libx265" or "mpeg4" or "mpeg2video" or "libvpx-vp9";
        // Two-pass needs one of the listed codecs and a bitrate-based mode. It is cleared whenever
        // it is not allowed.
        TwoPassCheck.IsEnabled = video && twoPassSupported && RateMode != EncodingRateMode.Quality;
        if (!TwoPassCheck.IsEnabled) TwoPassCheck.IsChecked = false;
        // Target-size mode with a supported codec always uses two passes, and the box is locked
        // on.
        if (RateMode == EncodingRateMode.TargetSize && twoPassSupported)
        {
            TwoPassCheck.IsChecked = true;
            TwoPassCheck.IsEnabled = false;
        }
        // Syncs the encoding-type combo under _loading, so its handler does not write back to the
        // checkbox.
        _loading = true;
        SelectComboByContent(EncodingTypeCombo, TwoPassCheck.IsChecked == true ? "Two" : "One", 0, false);
        _loading = false;
        EncodingTypeCombo.IsEnabled = TwoPassCheck.IsEnabled;
        EncodingTypeCombo.ToolTip = RateMode == EncodingRateMode.TargetSize
            ? T("Target-size conversion uses two passes.")
            : !TwoPassCheck.IsEnabled ? T("Two-pass encoding requires a supported codec and bitrate-based conversion.") : null;
        var variableAudio = SelectedContent(AudioBitrateTypeCombo) == "Variable";
        AudioBitratePanel.Visibility = variableAudio ? Visibility.Collapsed : Visibility.Visible;
        AudioQualityPanel.Visibility = variableAudio ? Visibility.Visible : Visibility.Collapsed;
        var currentAudio = SelectedContent(AudioCodecCombo) == "Auto" ? preset.AudioEncoder : SelectedContent(AudioCodecCombo);
        var pcmAudio = currentAudio is null or "None" or "flac" or "alac" or "copy" || currentAudio.StartsWith("pcm_", StringComparison.Ordinal);
        AudioBitrateTypeCombo.IsEnabled = !pcmAudio;
        AudioBitrateCombo.IsEnabled = !pcmAudio;
        ((ComboBoxItem)AudioBitrateCombo.Items[0]).IsEnabled = SelectedContent(AudioBitrateTypeCombo) != "Constant";
        AudioQualitySlider.IsEnabled = !pcmAudio && variableAudio;
        HardwareCheck.IsEnabled = video && SelectedContent(BitrateTypeCombo) != "Constant";
        HdrCombo.IsEnabled = video;
        // Presets without video switch the view to the Audio tab.
        if (!video) SettingsTabs.SelectedItem = AudioTab;
        UpdateLocalizedCaptions();
        UpdateResizePreview();
    }

    private void AdvancedToggle_Click(object sender, RoutedEventArgs e)
    {
        _advanced = !_advanced;
        VideoAdvancedPanel.Visibility = _advanced ? Visibility.Visible : Visibility.Collapsed;
        EncodingTypePanel.Visibility = _advanced ? Visibility.Visible : Visibility.Collapsed;
        AdditionalExpander.Visibility = _advanced ? Visibility.Visible : Visibility.Collapsed;
        // The advanced view allows up to 850 pixels of height instead of 770, still limited by the
        // work area.
        Height = Math.Min(_advanced ? 850 : 770, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 64));
        LocalizationService.Current.SetLocalizedContent(AdvancedToggleButton, _advanced ? "Hide Advanced" : "Show Advanced");
        SettingsTabs.SelectedItem = VideoTab;
    }

    /// <summary>
    /// Refreshing the items redraws each PresetChoice through ToString in the new language. The
    /// refresh can raise selection events, so _loading is raised during it and then restored to its
    /// earlier value rather than cleared.
    /// </summary>
    public void ApplyLocalization()
    {
        LocalizationService.Current.Apply(this);
        var wasLoading = _loading;
        _loading = true;
        try { PresetCombo.Items.Refresh(); }
        finally { _loading = wasLoading; }
        UpdateLocalizedCaptions();
    }

    /// <summary>
    /// Rebuilds every caption made through T, so code-set texts follow the current language. The
    /// quality handlers are called directly with placeholder event arguments to regenerate their
    /// labels.
    /// </summary>
    private void UpdateLocalizedCaptions()
    {
        Title = T("{0} Settings", SelectedPreset.Extension.TrimStart('.').ToUpperInvariant());
        LocalizationService.Current.SetLocalizedContent(AdvancedToggleButton, _advanced ? "Hide Advanced" : "Show Advanced");
        PresetDescriptionText.Text = SelectedPreset.LocalizedDescription;
        Quality_Changed(this, new(0, QualitySlider.Value));
        AudioQuality_Changed(this, new(0, AudioQualitySlider.Value));
        ResizeHelpText.Text = T(SelectedFrameMode is "SmartFit" or "UpToSize" ? "Fit within these dimensions without enlarging the source."
            : "Letter Box keeps the picture and fills empty edges; Crop fills the frame; Stretch changes the aspect ratio.");
        EncodingTypeCombo.ToolTip = RateMode == EncodingRateMode.TargetSize
            ? T("Target-size conversion uses two passes.")
            : !TwoPassCheck.IsEnabled ? T("Two-pass encoding requires a supported codec and bitrate-based conversion.") : null;
        var video = SelectedContent(VideoCodecCombo) == "Auto" ? SelectedPreset.VideoEncoder : SelectedContent(VideoCodecCombo);
        AdvancedCodecHelpText.Text = T(video == "mpeg4"
            ? "MPEG-4 supports Simple and Advanced Simple profiles. Simple uses no B-frames. Speed and tune use encoder defaults."
            : video is "libx264" or "libx265"
                ? "Explicit profile, speed or tune options use the software encoder. Auto keeps hardware acceleration available."
                : "This codec uses its supported encoder defaults. H.264 and HEVC expose profile, speed and tune controls.");
        var audio = SelectedContent(AudioCodecCombo) == "Auto" ? SelectedPreset.AudioEncoder : SelectedContent(AudioCodecCombo);
        var pcmAudio = audio is null or "None" or "flac" or "alac" or "copy" || audio.StartsWith("pcm_", StringComparison.Ordinal);
        AudioHelpText.Text = T(pcmAudio
            ? "The selected codec does not use a lossy bitrate or quality setting."
            : "Auto follows the preset or source bitrate. VBR chooses quality instead of a fixed bitrate; the resulting size varies with the audio.");
    }

    private void LocalizationService_LanguageChanged(object? sender, EventArgs e) => ApplyLocalization();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // Opens in the current folder if it exists, and otherwise in the user's Videos folder.
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose output folder"),
            InitialDirectory = Directory.Exists(OutputFolder) ? OutputFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true) OutputFolderText.Text = dialog.FolderName;
    }

    /// <summary>
    /// The preview event runs before the focused control handles the key. The modifier test
    /// requires exactly Control, so Ctrl+Shift+S does not save.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
        {
            Complete(false);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.B)
        {
            Browse_Click(sender, e);
            e.Handled = true;
        }
    }
    private void Save_Click(object sender, RoutedEventArgs e) => Complete(false);
    private void Convert_Click(object sender, RoutedEventArgs e) => Complete(false);
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Complete(bool convert)
    {
        // Closes the dialog with a true result only after validation passes.
        if (!TryValidateDraft()) return;
        ConvertRequested = false;
        DialogResult = true;
    }

    /// <summary>
    /// Any exception, whether from option validation, folder creation or the frame-rate check,
    /// becomes an information message translated through T, and the method returns false. As a side
    /// effect, the output folder is created.
    /// </summary>
    private bool TryValidateDraft()
    {
        try
        {
            EncodingOptions.Validate();
            if (string.IsNullOrWhiteSpace(OutputFolder))
                throw new InvalidDataException("Choose an output folder.");
            Directory.CreateDirectory(OutputFolder);
            if (RateMode == EncodingRateMode.AverageBitrate && VideoBitrateAutoCheck.IsChecked != true
                && (!int.TryParse(VideoBitrateText.Text, out var bitrate) || bitrate is < 100 or > 200_000))
                throw new InvalidDataException("Video bitrate must be between 100 and 200000 kbps.");
            if (RateMode == EncodingRateMode.TargetSize
                && (!int.TryParse(TargetSizeText.Text, out var target) || target is < 1 or > 1_000_000))
                throw new InvalidDataException("Target size must be between 1 and 1000000 MiB.");
            FrameRateValue.ValidateSetting(FrameRate);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, T(ex.Message), T("Preset settings"), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }

    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // Validates the current settings before asking for a name.
        if (!TryValidateDraft()) return;
        var dialog = new Window
        {
            Title = T("Save preset"),
            Width = 410,
            Height = 190,
            ResizeMode = ResizeMode.NoResize,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = new StackPanel { Margin = new(20) }
        };
        var stack = (StackPanel)dialog.Content!;
        stack.Children.Add(new TextBlock { Text = T("Preset name"), Margin = new(0, 0, 0, 8) });
        var name = new TextBox { Text = T("{0} (custom)", SelectedPreset.Name) };
        stack.Children.Add(name);
        var button = new Button { Content = T("Save"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 90, Margin = new(0, 14, 0, 0) };
        // The small window closes with a true result only for a name that is not blank and has at
        // most 80 characters. Otherwise, clicking Save does nothing.
        button.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(name.Text) && name.Text.Length <= 80) dialog.DialogResult = true; };
        stack.Children.Add(button);
        if (dialog.ShowDialog() != true) return;
        try
        {
            var settings = new ConversionSettings
            {
                Preset = SelectedPreset,
                OutputDirectory = OutputFolder,
                Resolution = Resolution,
                FrameRate = FrameRate,
                AudioBitrate = ParseNonNegative(AudioBitrate.Replace(" kbps", ""), 192),
                Quality = Quality,
                UseHardwareAcceleration = UseHardwareAcceleration,
                PreserveMetadata = PreserveMetadata,
                PreserveAllTracks = PreserveAllTracks,
                HdrHandling = HdrHandling,
                RateMode = RateMode,
                VideoBitrateKbps = VideoBitrateKbps,
                TargetSizeMb = TargetSizeMb,
                TwoPass = TwoPass,
                JoinStrategy = JoinStrategy,
                EncodingOptions = EncodingOptions
            };
            var profile = CustomPresetProfile.FromSettings(name.Text.Trim(), settings);
            // The appended list is built from a fresh load of the store rather than from
            // _profiles.
            var profiles = _customPresets.Load().Append(profile).ToList();
            _customPresets.Save(profiles);
            _profiles = profiles;
            _loading = true;
            // Rebuilds the list and selects the new profile by its id.
            PopulatePresets(SelectedPreset, profile.Id);
            _loading = false;
            RefreshControls();
        }
        catch (Exception ex)
        {
            // An exception may arrive partway through the update, so the flag is cleared here too.
            _loading = false;
            MessageBox.Show(this, T(ex.Message), T("Save preset"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        // Only custom profiles can be deleted. The pattern returns when a built-in preset is
        // selected.
        if (PresetCombo.SelectedItem is not PresetChoice { Profile: { } profile }) return;
        if (MessageBox.Show(this, T("Delete custom preset “{0}”?", profile.Name), T("Delete preset"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var profiles = _profiles.Where(p => p.Id != profile.Id).ToList();
            _customPresets.Save(profiles);
            _profiles = profiles;
            _loading = true;
            // Reselects the deleted profile's base preset, which PopulatePresets finds among the
            // built-in entries.
            PopulatePresets(((PresetChoice)PresetCombo.SelectedItem).Preset);
            _loading = false;
            RefreshControls();
        }
        catch (Exception ex)
        {
            _loading = false;
            MessageBox.Show(this, T(ex.Message), T("Delete preset"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Turns codec, profile, speed, tune and channel identifiers into readable labels. Unknown
    /// values are shown as they are.
    /// </summary>
    private static string Friendly(string value) => value switch
    {
        "libx264" => "H.264",
        "libx265" => "HEVC (H.265)",
        "libaom-av1" => "AV1",
        "libvpx-vp9" => "VP9",
        "mpeg4" => "MPEG-4",
        "mpeg2video" => "MPEG-2",
        "libmp3lame" => "MP3",
        "aac" => "AAC",
        "libopus" => "Opus",
        "libvorbis" => "Vorbis",
        "flac" => "FLAC",
        "pcm_s16le" => "PCM",
        "ac3" => "AC-3",
        "mp2" => "MP2",
        "wmav2" => "WMA",
        "0" => "Auto",
        "1" => "Mono",
        "2" => "Stereo",
        "6" => "5.1 surround",
        "8" => "7.1 surround",
        "simple" => "Simple",
        "advanced_simple" => "Advanced Simple",
        "baseline" => "Baseline",
        "main" => "Main",
        "high" => "High",
        "main10" => "Main 10",
        "ultrafast" => "Ultrafast",
        "superfast" => "Superfast",
        "veryfast" => "Very fast",
        "faster" => "Faster",
        "fast" => "Fast",
        "medium" => "Medium",
        "slow" => "Slow",
        "slower" => "Slower",
        "veryslow" => "Very slow",
        "film" => "Film",
        "animation" => "Animation",
        "grain" => "Grain",
        "stillimage" => "Still image",
        "fastdecode" => "Fast decode",
        "zerolatency" => "Zero latency",
        _ => value
    };

    /// <summary>
    /// Replaces the items, then selects the matching one or the first.
    /// </summary>
    private static void SetItems(ComboBox combo, IEnumerable<string> values, string selected)
    {
        combo.Items.Clear();
        foreach (var value in values)
            AddLocalizedItem(combo, value);
        SelectComboByContent(combo, selected, 0);
    }

    private static void AddLocalizedItem(ComboBox combo, string value)
    {
        // The tag keeps the raw value that SelectedContent returns, while the visible content is
        // the localized friendly label.
        var item = new ComboBoxItem { Tag = value };
        LocalizationService.Current.SetLocalizedContent(item, Friendly(value));
        combo.Items.Add(item);
    }

    private static string T(string english, params object[] arguments)
        => LocalizationService.Current.Text(english, arguments);

    /// <summary>
    /// ToString provides the combo's display text. Custom names are shown as typed, and built-in
    /// names are localized.
    /// </summary>
    private sealed record PresetChoice(ConversionPreset Preset, CustomPresetProfile? Profile = null)
    {
        public override string ToString() => Profile?.Name
            ?? LocalizationService.Current.PresetName(Preset.Name);
    }

    private static string SelectedContent(ComboBox combo)
    {
        // In an editable combo, typed text that differs from the selected item wins. The tag is
        // preferred over the content, with "Auto" as the last fallback, and blank text also reads
        // as "Auto".
        if (combo.SelectedItem is ComboBoxItem item && (!combo.IsEditable || combo.Text == item.Content?.ToString()))
            return item.Tag?.ToString() ?? item.Content?.ToString() ?? "Auto";
        return string.IsNullOrWhiteSpace(combo.Text) ? "Auto" : combo.Text.Trim();
    }

    private static void SelectComboByContent(ComboBox combo, string content, int fallback, bool add = false)
    {
        // Matches by tag or by displayed content, ignoring case. With add set, an unmatched value
        // becomes a new item. Otherwise the fallback index is clamped into the item range.
        var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x =>
            string.Equals(x.Tag?.ToString(), content, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase));
        if (item is null && add)
        {
            item = new ComboBoxItem { Content = content, Tag = content };
            combo.Items.Add(item);
        }
        combo.SelectedItem = item ?? combo.Items[Math.Clamp(fallback, 0, combo.Items.Count - 1)];
    }

    /// <summary>
    /// Uses the invariant culture and accepts surrounding whitespace. Anything unparsable reads as
    /// 0.
    /// </summary>
    private static int ReadDimension(TextBox box) =>
        int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static int ParseNonNegative(string text, int fallback) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;

    internal static (double Width, double Height) PreviewSize(int width, int height)
    {
        // Fits the size into a 68 × 68 box, keeping its shape, with each side at least 8. A 1920 ×
        // 1080 size gives scale 68 / 1920, about 68 × 38.3.
        var scale = Math.Min(68.0 / Math.Max(1, width), 68.0 / Math.Max(1, height));
        return (Math.Max(8, width * scale), Math.Max(8, height * scale));
    }
}
