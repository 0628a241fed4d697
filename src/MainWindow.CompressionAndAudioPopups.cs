/*
 * Drives two popups in the main window: compression settings for one media item, and the choice of
 * which audio tracks to keep. The size slider, file size box and video bitrate box are kept in
 * step through bytes = (video kbps + audio kbps) × 1000 × seconds / 8. The _proUpdatingCompression
 * flag stops programmatic control updates from re-entering the change handlers.
 * ResetProCompressionControls must run first, because the handlers divide by the base and unit
 * byte fields it sets. Edits set _proCompressionChanged, and ApplyProCompression then writes
 * either the shared join settings or each item's JobOptions; audio choices are written back into
 * each target's AudioTracks list.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System.Windows;
using System.Windows.Controls;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the popup from _proOriginalCompression and recomputes the size scale; also used by the
    /// Reset button to discard edits.
    /// </summary>
    private void ResetProCompressionControls()
    {
        MediaItem? target = _proCompressionItem;
        if (target == null || _proOriginalCompression == null) return;
        // Set before any control is assigned so the slider and text change handlers below return
        // early instead of marking the popup as changed.
        _proUpdatingCompression = true;
        ConversionPreset preset = ProEffectivePreset(_proOriginalCompression);
        (double min, double max) = ProQualityRange(preset);
        ProQualitySlider.Minimum = min;
        ProQualitySlider.Maximum = max;
        // The saved quality may fall outside this preset's range, so it is clamped.
        ProQualitySlider.Value = Math.Clamp(_proOriginalCompression.Quality, min, max);
        // Every encoder except libtheora gets a reversed slider; ApplyProCompression reads this
        // flag back when it maps the slider onto other presets.
        ProQualitySlider.IsDirectionReversed = preset.VideoEncoder != "libtheora";
        bool variableQualitySupported = SupportsProQualitySlider(preset);
        ((ComboBoxItem)ProBitrateTypeCombo.Items[1]).IsEnabled = variableQualitySupported;
        // Quality mode is restored only when it was saved and is still supported; otherwise the
        // popup falls back to index 0, constant bitrate.
        ProBitrateTypeCombo.SelectedIndex = _proOriginalCompression.RateMode == EncodingRateMode.Quality
            && variableQualitySupported ? 1 : 0;
        double duration = ProOutputDuration(target);
        int audioKbps = ProTotalAudioBitrate(target, _proOriginalCompression, preset);
        int videoKbps = ProVideoBitrate(target, _proOriginalCompression, audioKbps);
        // Target size is read in MiB; 100 MB over 600 s is 104,857,600 × 8 / 600 / 1000 ≈ 1398
        // kbps, minus 128 kbps audio gives 1270 kbps video.
        if (_proOriginalCompression.RateMode == EncodingRateMode.TargetSize && duration > 0)
            videoKbps = Math.Clamp((int)(_proOriginalCompression.TargetSizeMb * 1_048_576.0 * 8 / duration / 1000 - audioKbps), 100, 200000);
        // Shown in Mb/s, so 1270 kbps becomes "1.27".
        ProVideoBitrateText.Text = (videoKbps / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // The base is the source size scaled to the trimmed length; for example, a 200 MB, 1200 s
        // source cut to 600 s gives 100 MB. Without a known size it falls back to the bitrate
        // estimate, and the 1000-byte floor keeps later divisions finite.
        _proCompressionBaseBytes = Math.Max(1000, target.FileSize > 0 ? target.FileSize * duration / Math.Max(0.001, target.Duration.TotalSeconds)
            : ((videoKbps + audioKbps) * 1000.0 * duration / 8));
        // The smallest reachable size uses the 100 kbps video floor plus audio; slider values are
        // percentages of the base size.
        double minimumBytes = (100 + audioKbps) * 1000.0 * duration / 8;
        ProSizeSlider.Minimum = minimumBytes / _proCompressionBaseBytes * 100;
        ProSizeSlider.Maximum = Math.Max(200, ProSizeSlider.Minimum * 2);
        // Sizes under 1,000,000 bytes are shown in kB and larger ones in MB; the file size box is
        // read back with the same unit.
        _proCompressionUnitBytes = _proCompressionBaseBytes < 1_000_000 ? 1000 : 1_000_000;
        CompressionSizeUnitText.Text = _proCompressionUnitBytes == 1000 ? "kB" : "MB";
        double bytes = (videoKbps + audioKbps) * 1000.0 * duration / 8;
        ProFileSizeText.Text = (bytes / _proCompressionUnitBytes).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ProSizeSlider.Value = ProClampSizeSlider(bytes / _proCompressionBaseBytes * 100);
        // While joining, the all-files option is forced on and locked.
        CompressionAllCheck.IsChecked = JoinCheck.IsChecked == true;
        CompressionAllCheck.IsEnabled = JoinCheck.IsChecked != true;
        _proUpdatingCompression = false;
        // Cleared after the guard is lifted so the Apply and Reset buttons start disabled.
        _proCompressionChanged = false;
        UpdateProCompressionText();
    }

    private void ProQuality_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => ProCompressionControlChanged();
    private void ProBitrateType_Changed(object sender, SelectionChangedEventArgs e) => ProCompressionControlChanged();
    /// <summary>
    /// Also returns while the window is still initialising, when XAML can raise events before
    /// ProBitrateTypeCombo exists.
    /// </summary>
    private void ProCompressionControlChanged()
    {
        if (_proUpdatingCompression || !IsInitialized || ProBitrateTypeCombo == null) return;
        _proCompressionChanged = true;
        UpdateProCompressionText();
    }

    /// <summary>
    /// Turns a slider percentage into bytes; for example, a 100 MB base at 50 gives 50,000,000
    /// bytes, which then fills the size box and the bitrate.
    /// </summary>
    private void ProSizeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_proUpdatingCompression || _proCompressionItem == null || ProFileSizeText == null) return;
        _proUpdatingCompression = true;
        double bytes = _proCompressionBaseBytes * ProSizeSlider.Value / 100;
        ProFileSizeText.Text = (bytes / _proCompressionUnitBytes).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        SetProBitrateFromBytes(bytes);
        _proUpdatingCompression = false;
        ProCompressionControlChanged();
    }

    /// <summary>
    /// Unparsable or non-positive text is ignored, so the other controls keep their last values
    /// while the user types.
    /// </summary>
    private void ProFileSize_Changed(object sender, TextChangedEventArgs e)
    {
        if (_proUpdatingCompression || _proCompressionItem == null || !ProPositiveDouble(ProFileSizeText.Text, out double size)) return;
        _proUpdatingCompression = true;
        double bytes = size * _proCompressionUnitBytes;
        ProSizeSlider.Value = ProClampSizeSlider(bytes / _proCompressionBaseBytes * 100);
        SetProBitrateFromBytes(bytes);
        _proUpdatingCompression = false;
        ProCompressionControlChanged();
    }

    /// <summary>
    /// For example, 50,000,000 bytes over 600 s is about 666.7 kbps; minus 128 kbps of audio leaves
    /// 538.7, shown as "0.539". The result is clamped to 100–200000 kbps.
    /// </summary>
    private void SetProBitrateFromBytes(double bytes)
    {
        if (_proCompressionItem == null) return;
        ConversionSettings settings = ProSettingsFor(_proCompressionItem);
        ConversionPreset preset = ProEffectivePreset(settings);
        int audio = ProTotalAudioBitrate(_proCompressionItem, settings, preset);
        double video = Math.Clamp(bytes * 8 / Math.Max(0.001, ProOutputDuration(_proCompressionItem)) / 1000 - audio, 100, 200000);
        ProVideoBitrateText.Text = (video / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The parsed value is in Mb/s and is multiplied by 1000 to get kbps.
    /// </summary>
    private void ProVideoBitrate_Changed(object sender, TextChangedEventArgs e)
    {
        if (_proUpdatingCompression || _proCompressionItem == null || !ProPositiveDouble(ProVideoBitrateText.Text, out double kbps)) return;
        _proUpdatingCompression = true;
        ConversionSettings settings = ProSettingsFor(_proCompressionItem);
        ConversionPreset preset = ProEffectivePreset(settings);
        // For example, 1.5 Mb/s video with 128 kbps audio over 600 s gives (1500 + 128) × 1000 ×
        // 600 / 8 = 122,100,000 bytes.
        double bytes = (kbps * 1000 + ProTotalAudioBitrate(_proCompressionItem, settings, preset)) * 1000 * ProOutputDuration(_proCompressionItem) / 8;
        ProFileSizeText.Text = (bytes / _proCompressionUnitBytes).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ProSizeSlider.Value = ProClampSizeSlider(bytes / _proCompressionBaseBytes * 100);
        _proUpdatingCompression = false;
        ProCompressionControlChanged();
    }

    private void UpdateProCompressionText()
    {
        // Null checks cover calls made during initialisation; index 1 of the combo means variable
        // quality.
        if (ProConstantSizePanel == null || ProBitrateTypeCombo == null) return;
        bool constantBitrate = ProBitrateTypeCombo.SelectedIndex != 1;
        ProConstantSizePanel.Visibility = constantBitrate ? Visibility.Visible : Visibility.Collapsed;
        ProVariableSizePanel.Visibility = constantBitrate ? Visibility.Collapsed : Visibility.Visible;
        ProVideoBitrateText.IsEnabled = constantBitrate;
        // The last argument tells the estimator which slider end is high quality.
        string key = ProEncodingQualityEstimate.ForQualityValue(ProQualitySlider.Value, ProQualitySlider.Minimum,
            ProQualitySlider.Maximum, !ProQualitySlider.IsDirectionReversed);
        ProQualitySlider.ToolTip = $"{T("Quality")}: {T(key)} ({ProQualitySlider.Value:0})";
        ProVariableQualityText.Text = T("Quality") + ": " + T(key);
        CompressionTitleText.Text = T(constantBitrate ? "Set the preferred output size:" : "Set the preferred quality:");
        CompressionEstimateText.Text = T(constantBitrate
            ? "File size is estimated from bitrate; the final container may differ slightly."
            : "Output size depends on the picture and the selected quality.");
        // The bitrate estimate is refreshed only when the box holds a valid positive number.
        if (_proCompressionItem != null && ProPositiveDouble(ProVideoBitrateText.Text, out double video))
            CompressionQualityText.Text = T(ProEncodingQualityEstimate.ForBitrate(_proCompressionItem,
                ProSettingsFor(_proCompressionItem), video * 1000));
        ProCompressionApplyButton.IsEnabled = _proCompressionChanged;
        ProCompressionResetButton.IsEnabled = _proCompressionChanged;
    }

    /// <summary>
    /// Tries invariant culture first and then the current culture, so both "1.5" and "1,5" can
    /// parse; NaN, infinity, zero and negative values are rejected.
    /// </summary>
    private static bool ProPositiveDouble(string value, out double result) =>
        (double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out result) || double.TryParse(value, out result))
        && double.IsFinite(result) && result > 0;

    private double ProClampSizeSlider(double value) =>
        Math.Clamp(value, ProSizeSlider.Minimum, ProSizeSlider.Maximum);

    /// <summary>
    /// Sums the cut segments when there are any, otherwise uses the trim range; the 0.001 s floor
    /// keeps every division by duration finite.
    /// </summary>
    private static double ProOutputDuration(MediaItem item) =>
        Math.Max(0.001, item.Segments.Count > 0 ? item.Segments.Sum(s => s.Duration.TotalSeconds)
            : ((item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero)).TotalSeconds);

    /// <summary>
    /// Gives the bitrate of one audio track, or 0 when there is no audio, no audio encoder, or no
    /// selected track. Track indices with no metadata entry count as selected.
    /// </summary>
    private static int ProAudioBitrate(MediaItem item, ConversionSettings settings, ConversionPreset preset)
    {
        if (!item.HasAudio || preset.AudioEncoder == null || !Enumerable.Range(0, item.AudioTrackCount)
            .Any(i => i >= item.AudioTracks.Count || item.AudioTracks[i].IsSelected)) return 0;
        // PCM is uncompressed, so its rate is sample rate × channels × bit depth; for example,
        // 48000 × 2 × 16 / 1000 = 1536 kbps. A "24" in the encoder name selects 24 bits.
        if (preset.AudioEncoder.StartsWith("pcm_", StringComparison.Ordinal))
        {
            int sampleRate = settings.EncodingOptions.AudioSampleRate > 0 ? settings.EncodingOptions.AudioSampleRate
                : item.AudioSampleRate > 0 ? item.AudioSampleRate : 48000;
            int channels = settings.EncodingOptions.AudioChannels > 0 ? settings.EncodingOptions.AudioChannels
                : Math.Max(1, item.AudioChannels);
            return sampleRate * channels * (preset.AudioEncoder.Contains("24", StringComparison.Ordinal) ? 24 : 16) / 1000;
        }
        // A manual bitrate is returned unchanged; in auto mode the source bitrate, or 192 when it
        // is unknown, is normalised for the encoder.
        if (!settings.EncodingOptions.AutoAudioBitrate) return settings.AudioBitrate;
        return ProEncodingOptions.NormalizeAudioBitrate(preset.AudioEncoder,
            item.AudioBitrateKbps > 0 ? item.AudioBitrateKbps : 192,
            settings.EncodingOptions.AudioSampleRate > 0 ? settings.EncodingOptions.AudioSampleRate
                : item.AudioSampleRate);
    }

    /// <summary>
    /// Without PreserveAllTracks only one track is counted, so three selected 128 kbps tracks count
    /// as 128 kbps, not 384.
    /// </summary>
    private static int ProTotalAudioBitrate(MediaItem item, ConversionSettings settings, ConversionPreset preset)
    {
        int selected = Enumerable.Range(0, item.AudioTrackCount)
            .Count(i => i >= item.AudioTracks.Count || item.AudioTracks[i].IsSelected);
        if (!settings.PreserveAllTracks) selected = Math.Min(1, selected);
        return ProAudioBitrate(item, settings, preset) * selected;
    }

    /// <summary>
    /// Runs when the size entry is committed and snaps the size to what the clamped bitrate can
    /// give. For example, 1 MB over 600 s with 128 kbps audio gives a negative video rate, which is
    /// clamped to 100; the box is then rewritten as (228 × 1000 × 600 / 8) / 10^6 = 17.1 MB.
    /// </summary>
    private void ProFileSize_Commit(object sender, RoutedEventArgs e)
    {
        if (_proUpdatingCompression || _proCompressionItem == null || !ProPositiveDouble(ProFileSizeText.Text, out double size)) return;
        ConversionSettings settings = ProSettingsFor(_proCompressionItem);
        ConversionPreset preset = ProEffectivePreset(settings);
        int audio = ProTotalAudioBitrate(_proCompressionItem, settings, preset);
        double video = Math.Clamp(size * _proCompressionUnitBytes * 8 / ProOutputDuration(_proCompressionItem)
                                  / 1000 - audio, 100, 200000);
        double normalizedBytes = (video + audio) * 1000 * ProOutputDuration(_proCompressionItem) / 8;
        _proUpdatingCompression = true;
        ProVideoBitrateText.Text = (video / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        ProFileSizeText.Text = (normalizedBytes / _proCompressionUnitBytes).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ProSizeSlider.Value = ProClampSizeSlider(normalizedBytes / _proCompressionBaseBytes * 100);
        _proUpdatingCompression = false;
        ProCompressionControlChanged();
    }

    /// <summary>
    /// Uses the manual setting unless auto mode is on and the source size and duration are known.
    /// Otherwise it takes the source's average rate minus audio; for example, 200,000,000 bytes
    /// over 1200 s is 1333 kbps, minus a default 192 kbps, giving 1141.
    /// </summary>
    private static int ProVideoBitrate(MediaItem item, ConversionSettings settings, int audioRate)
    {
        if (!settings.EncodingOptions.AutoVideoBitrate || item.FileSize <= 0 || item.Duration.TotalSeconds <= 0)
            return settings.VideoBitrateKbps;
        return (int)Math.Round(Math.Clamp(item.FileSize * 8 / item.Duration.TotalSeconds / 1000
            - (item.HasAudio ? (item.AudioBitrateKbps > 0 ? item.AudioBitrateKbps : 192) : 0), 100, 200000));
    }

    /// <summary>
    /// Returns false without changing anything when constant-bitrate input is outside 0.1–200 Mb/s.
    /// When joining it writes the shared window settings; otherwise it writes JobOptions for this
    /// item or for every item.
    /// </summary>
    private bool ApplyProCompression(bool close = true, bool showErrors = true)
    {
        if (_proCompressionItem == null) return false;
        bool constantBitrate = ProBitrateTypeCombo.SelectedIndex != 1;
        double videoKbps = 0;
        if (constantBitrate && (!ProPositiveDouble(ProVideoBitrateText.Text, out videoKbps) || videoKbps < 0.1 || videoKbps > 200))
        {
            if (showErrors) MessageBox.Show(this, T("Enter a video bitrate between 0.1 and 200 Mb/s."), T("Compress file"));
            return false;
        }
        if (_proCompressionChanged)
        {
            if (JoinCheck.IsChecked == true)
            {
                _rateMode = constantBitrate ? EncodingRateMode.AverageBitrate : EncodingRateMode.Quality;
                if (constantBitrate) _videoBitrateKbps = (int)Math.Round(videoKbps * 1000);
                QualitySlider.Value = ProQualitySlider.Value;
                _twoPass = false;
                _proEncodingOptions = _proEncodingOptions with { BitrateType = constantBitrate ? "Constant" : "Variable", AutoVideoBitrate = false };
                SaveSettings();
            }
            else
            {
                List<MediaItem> targets = CompressionAllCheck.IsChecked == true
                    ? _mediaItems.ToList() : new List<MediaItem> { _proCompressionItem };
                // Converts the slider position to 0–1 and flips it when the slider is reversed.
                // Each target preset then maps it onto its own range: with a reversed 0–51 slider
                // at 23, normalised is 0.451 and the flipped value is 0.549. A non-libtheora 0–51
                // target gets 23 back, while a libtheora 0–10 target gets round(5.49) = 5.
                // Math.Max keeps a zero-width range from dividing by zero.
                double range = ProQualitySlider.Maximum - ProQualitySlider.Minimum;
                double normalised = (ProQualitySlider.Value - ProQualitySlider.Minimum) / Math.Max(1, range);
                double libtheoraQuality = ProQualitySlider.IsDirectionReversed ? 1 - normalised : normalised;
                foreach (MediaItem item in targets)
                {
                    ConversionSettings itemSettings = ProSettingsFor(item);
                    ConversionPreset itemPreset = ProEffectivePreset(itemSettings);
                    // Presets without video re-encoding, or with image-style encoders, have no
                    // rate control to set, so they are left untouched, as are presets without a
                    // quality slider when quality mode is chosen.
                    bool streamCopy = !itemPreset.SupportsVideo || itemPreset.IsRemux
                        || itemPreset.VideoEncoder is "gif" or "mjpeg" or "png" or "bmp" or "tiff";
                    if (streamCopy || !constantBitrate && !SupportsProQualitySlider(itemPreset)) continue;
                    var options = JobConversionOptions.From(itemSettings);
                    (double qualityMin, double qualityMax) = ProQualityRange(itemPreset);
                    double qualityAmount = itemPreset.VideoEncoder == "libtheora" ? libtheoraQuality : 1 - libtheoraQuality;
                    options.Quality = (int)Math.Round(qualityMin + qualityAmount * (qualityMax - qualityMin));
                    options.RateMode = constantBitrate ? EncodingRateMode.AverageBitrate : EncodingRateMode.Quality;
                    if (constantBitrate) options.VideoBitrateKbps = (int)Math.Round(videoKbps * 1000);
                    options.TwoPass = false;
                    options.EncodingOptions = options.EncodingOptions with {
                        BitrateType = constantBitrate ? "Constant" : "Variable", AutoVideoBitrate = false };
                    item.JobOptions = options;
                }
            }
            // The file is marked dirty and recovery autosave is scheduled only when something
            // actually changed.
            _isDirty = true; _recoveryAutosave.Schedule();
        }
        _proCompressionChanged = false;
        // The flag tells ProCompressionPopup_Closed that this close came from here, so it does not
        // apply a second time.
        if (close) { _proClosingCompression = true; CompressionPopup.IsOpen = false; _proClosingCompression = false; }
        RefreshProRows();
        return true;
    }
    private void ProCompressionPopup_Closed(object sender, EventArgs e)
    {
        // Closing the popup by other means applies pending edits silently; invalid input is then
        // dropped without a message.
        if (!_proClosingCompression && _proCompressionChanged) ApplyProCompression(false, false);
    }
    private void ProCompressionApply_Click(object sender, RoutedEventArgs e) =>
        ApplyProCompression();
    private void ProCompressionReset_Click(object sender, RoutedEventArgs e) => ResetProCompressionControls();

    /// <summary>
    /// Applies first and stops on invalid input, then opens the output settings when joining, or
    /// the item's job settings through a Button whose Tag is the item.
    /// </summary>
    private void ProCompressionAdvanced_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyProCompression()) return;
        if (JoinCheck.IsChecked == true) ShowOutputSettings(false);
        else if (_proCompressionItem != null) JobSettings_Click(new Button { Tag = _proCompressionItem }, e);
        RefreshProRows();
    }

    private void ProCompressionSample_Click(object sender, RoutedEventArgs e)
    {
        if (_proCompressionItem == null) return;
        // The sample length is checked before any compression change is applied.
        if (!ProPositiveDouble(ProSampleMinutesText.Text, out double minutes)
            || minutes < 0.1 || minutes > 5)
        {
            MessageBox.Show(this, T("Choose a sample length between 0.1 and 5 minutes."), T("Convert sample"));
            return;
        }
        if (!ApplyProCompression()) return;
        _proSampleSeconds = minutes * 60;
        MediaList.SelectedItem = _proCompressionItem;
        CreateOutputSample();
    }

    private void ProAudioPopup_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing during conversion, or when the sender is not a button carrying an editable
        // item.
        if (_isConverting || sender is not Button { Tag: MediaItem item } || !item.CanEditSource) return;
        _proAudioItem = item; _proUpdatingAudio = true;
        // Tracks without a metadata entry start as selected, matching how the bitrate code counts
        // them.
        _proAudioChoices = Enumerable.Range(0, item.AudioTrackCount)
            .Select(i => new ProAudioTrackChoice(i, ProAudioTrackDescription(item, i),
                i >= item.AudioTracks.Count || item.AudioTracks[i].IsSelected)).ToList();
        ProAudioTrackItems.ItemsSource = _proAudioChoices;
        ProNoAudioCheck.IsChecked = !_proAudioChoices.Any(track => track.IsSelected);
        // "No audio" can only be chosen when the preset keeps video, so audio-only output always
        // keeps a track.
        ProNoAudioCheck.IsEnabled = ProSettingsFor(item).Preset.SupportsVideo;
        ProAudioAllCheck.IsChecked = false; _proUpdatingAudio = false;
        AudioTracksPopup.PlacementTarget = (Button)sender; AudioTracksPopup.IsOpen = true;
    }

    /// <summary>
    /// Builds a label such as "AAC 192 Kbps Stereo · eng · #2"; codec, language and title come from
    /// the track when known, while channels and bitrate come from the item. "und" is hidden, and
    /// the number appears only when there is more than one track.
    /// </summary>
    private static string ProAudioTrackDescription(MediaItem item, int index)
    {
        MediaTrackMetadata? track = index < item.AudioTracks.Count ? item.AudioTracks[index] : null;
        string codec = (track?.Codec ?? item.AudioCodec).ToUpperInvariant();
        string channels = item.AudioChannels switch { 1 => T("Mono"), 2 => T("Stereo"), > 2 => T("{0} channels", item.AudioChannels), _ => "" };
        string bitrate = item.AudioBitrateKbps > 0 ? item.AudioBitrateKbps + " Kbps" : "";
        string title = string.IsNullOrWhiteSpace(track?.Title) ? "" : " · " + track!.Title;
        string language = string.IsNullOrWhiteSpace(track?.Language) || track!.Language == "und" ? "" : " · " + track.Language;
        return string.Join(' ', new[] { codec, bitrate, channels }.Where(value => value.Length > 0)) + language + title +
               (item.AudioTrackCount > 1 ? $" · #{index + 1}" : "");
    }

    private void ProNoAudio_Click(object sender, RoutedEventArgs e)
    {
        if (_proUpdatingAudio) return;
        // Checking clears every track; unchecking with nothing selected re-selects the first
        // track.
        if (ProNoAudioCheck.IsChecked == true)
            foreach (ProAudioTrackChoice track in _proAudioChoices) track.IsSelected = false;
        else if (_proAudioChoices.Count > 0 && !_proAudioChoices.Any(track => track.IsSelected)) _proAudioChoices[0].IsSelected = true;
        ApplyProAudioSelection();
    }

    private void ProAudioTrack_Click(object sender, RoutedEventArgs e)
    {
        if (_proUpdatingAudio) return;
        // For presets without video, the last selected track cannot be cleared; the clicked box is
        // checked again.
        if (!_proAudioChoices.Any(track => track.IsSelected) && !ProSettingsFor(_proAudioItem!).Preset.SupportsVideo)
            ((ProAudioTrackChoice)((CheckBox)sender).Tag).IsSelected = true;
        ProNoAudioCheck.IsChecked = !_proAudioChoices.Any(track => track.IsSelected);
        ApplyProAudioSelection();
    }

    private void ProAudioAll_Click(object sender, RoutedEventArgs e) => ApplyProAudioSelection();

    /// <summary>
    /// Writes the chosen indices into each target that can be edited. Indices beyond a target's
    /// track count are dropped; if none remain but some were chosen, track 0 is kept, so a choice
    /// of {2} on a two-track file becomes {0}.
    /// </summary>
    private void ApplyProAudioSelection()
    {
        if (_proAudioItem == null) return;
        var selected = _proAudioChoices.Where(track => track.IsSelected).Select(track => track.Index).ToHashSet();
        foreach (MediaItem target in ProAudioAllCheck.IsChecked == true ? _mediaItems.ToList() : new List<MediaItem> { _proAudioItem })
        {
            if (!target.CanEditSource) continue;
            HashSet<int> keepers = selected.Where(index => index < target.AudioTrackCount).ToHashSet();
            if (selected.Count > 0 && keepers.Count == 0 && target.AudioTrackCount > 0) keepers.Add(0);
            // An empty selection is skipped for audio-only presets, leaving that target unchanged.
            if (keepers.Count == 0 && !ProSettingsFor(target).Preset.SupportsVideo) continue;
            while (target.AudioTracks.Count < target.AudioTrackCount) target.AudioTracks.Add(new MediaTrackMetadata(null, null, true));
            for (int i = 0; i < target.AudioTrackCount; i++) target.AudioTracks[i] = target.AudioTracks[i] with { IsSelected = keepers.Contains(i) };
            target.NotifyEditSummary();
        }
        _isDirty = true; _recoveryAutosave.Schedule(); RefreshProRows();
    }

    private void ProAudioAdvanced_Click(object sender, RoutedEventArgs e)
    {
        // The popup is closed before the full track dialog opens.
        AudioTracksPopup.IsOpen = false;
        if (_proAudioItem != null) TrackSelection_Click(new Button { Tag = _proAudioItem }, e);
        RefreshProRows();
    }
}
