/*
 * Handles the advanced editor's preview and controls: it renders single edited frames and short
 * edited playback clips through ProEditorPreviewService, builds effect thumbnails, and wires up
 * the watermark, color, audio-analysis, subtitle and page-navigation handlers. Still frames and
 * playback share one cancellation source tied to the dialog lifetime, plus a generation counter.
 * Starting playback bumps that counter so a still that finishes later is thrown away. Most edit
 * handlers call ObserveEditorChange and then ScheduleProPreview, and a later render reads the
 * changed controls through CreateProDraft. Page selection lives in EditTabs, while the radio rail
 * mirrors it under the _syncingProPages guard.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class EditMediaDialog
{
    /// <summary>
    /// Renders one still frame of the current draft and shows it in place of the media element.
    /// Only one render runs at a time. A request that arrives during a render only sets
    /// _proFramePending, and the finally block restarts _proFrameDebounce, so many quick edits lead
    /// to one extra render rather than overlapping ones.
    /// </summary>
    private async Task RenderProFrameAsync()
    {
        if (!_item.HasVideo || _isClosing || !_proControlsReady) return;
        if (_proFrameRenderRunning) { _proFramePending = true; return; }
        _proFrameRenderRunning = true;
        _proFramePending = false;
        // Cancels and disposes the previous render's source before making a new one linked to
        // _lifetime, so closing the dialog also cancels this render.
        _proRenderCancellation?.Cancel();
        _proRenderCancellation?.Dispose();
        _proRenderCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _proRenderCancellation.Token;
        // Captured before the await; PlayProPreviewAsync increments _proFrameGeneration, which
        // marks this result as stale.
        long generation = _proFrameGeneration;
        // Keeps the request at least one frame before the end. With a 10 s clip and a 0.04 s
        // frame, a playhead at 10 renders 9.96; a clip shorter than one frame renders at 0.
        double requestedPosition = Math.Min(Timeline.Position, Math.Max(0, _item.Duration.TotalSeconds - FrameDuration));
        try
        {
            // Before mode or an active crop mode renders the unedited frame.
            bool original = !_proShowAfter || _cropModeActive;
            var draft = CreateProDraft(original);
            // While the watermark page is open, the overlay is drawn on the
            // canvas instead of being rendered into the frame.
            bool overlayEditing = !original && EditTabs.SelectedIndex == 2;
            if (overlayEditing)
            {
                // Both the image and the text watermark are removed from the draft; the `with`
                // expression builds a changed copy of the ProEditing record.
                draft.WatermarkPath = null;
                draft.ProEditing = draft.ProEditing with { TextWatermarkEnabled = false };
            }
            SetEditorLiveText(PreviewStatusText, original ? "Loading original frame…" : "Rendering edited frame…");
            var preview = new ProEditorPreviewService(_locator);
            string path = await preview.RenderAsync(draft, requestedPosition, false, false, token);
            // A cancelled, closing or out-of-date render leaves the current preview untouched.
            if (token.IsCancellationRequested || _isClosing || generation != _proFrameGeneration) return;
            // Keeps the draft's color analysis and peak-gain values in the cached options once a
            // frame has rendered successfully.
            _proCachedOptions = _proCachedOptions with
            {
                ColorAnalysis = draft.ProEditing.ColorAnalysis,
                PeakNormalizationGainDb = draft.ProEditing.PeakNormalizationGainDb,
                PeakAnalysisSourceKey = draft.ProEditing.PeakAnalysisSourceKey
            };
            PreviewImage.Source = LoadBitmap(path);
            PreviewImage.Visibility = Visibility.Visible;
            PreviewMedia.Visibility = Visibility.Collapsed;
            // The canvas is shown only while editing the overlay, so the watermark can be drawn on
            // top of a frame rendered without it.
            WatermarkCanvas.Visibility = overlayEditing ? Visibility.Visible : Visibility.Collapsed;
            if (overlayEditing) UpdateWatermarkPreview();
            BusyOverlay.Visibility = Visibility.Collapsed;
            PlayPauseButton.IsEnabled = true;
            SetEditorLiveText(PreviewStatusText, original ? "Before · original" : "After · edits applied");
            _proAppliedFrameCount++;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors are reported only when the render was not cancelled and the dialog is still
            // open; playback stays disabled and the message goes into the status tooltip.
            if (!token.IsCancellationRequested && !_isClosing)
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
                PlayPauseButton.IsEnabled = false;
                SetEditorLiveText(PreviewStatusText, "Preview unavailable · check edit settings");
                LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, exception.Message);
            }
        }
        finally
        {
            _proFrameRenderRunning = false;
            // Restarts the debounce rather than rendering directly, so a pending request waits for
            // the timer like any other edit.
            if (_proFramePending && !_isClosing && _proFrameDebounce != null)
                _proFrameDebounce.Start();
        }
    }

    /// <summary>
    /// Renders a clip of up to eight seconds from the playhead and opens it as the media source.
    /// _proPreviewPreparing blocks re-entry. The pending still request is dropped, the generation
    /// bumped and any running still render cancelled, so a late still cannot replace the clip.
    /// </summary>
    private async Task PlayProPreviewAsync()
    {
        if (_proPreviewPreparing || _isClosing) return;
        _proPreviewPreparing = true;
        Pause();
        _proFrameDebounce?.Stop();
        _proFramePending = false;
        _proFrameGeneration++;
        _proRenderCancellation?.Cancel();
        _proRenderCancellation?.Dispose();
        _proRenderCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _proRenderCancellation.Token;

        try
        {
            // A playhead outside the trim range [LowerValue, UpperValue) snaps to LowerValue
            // without notifying. With a range of 5 to 20, a playhead at 20 moves to 5.
            if (Timeline.Position < Timeline.LowerValue || Timeline.Position >= Timeline.UpperValue)
                Timeline.SetPosition(Timeline.LowerValue, notify: false);
            double start = Timeline.Position;
            bool original = !_proShowAfter || _cropModeActive;
            var draft = CreateProDraft(original);
            ShowBusy("Preparing edited playback…");
            var preview = new ProEditorPreviewService(_locator);
            string path = await preview.RenderAsync(draft, start, true, false, token);
            if (token.IsCancellationRequested || _isClosing) return;
            _proClipMode = true;
            _proClipStart = start;
            // The clip end is capped at the duration: starting at 26 s in a 30 s file gives 26 to
            // 30.
            _proClipEnd = Math.Min(_item.Duration.TotalSeconds, start + 8);
            _usingProxy = true;
            _previewDescription = _proShowAfter ? "After · edited playback" : "Before · original playback";
            WatermarkCanvas.Visibility = Visibility.Collapsed;
            // Playback begins once OpenMediaSource has opened the rendered file.
            _playWhenOpened = true;
            OpenMediaSource(new PreviewSource(path, true, _previewDescription));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
            SetEditorLiveText(PreviewStatusText, "Edited playback unavailable");
            LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, exception.Message);
        }
        finally
        {
            _proPreviewPreparing = false;
        }
    }

    /// <summary>
    /// Renders one thumbnail per effect button in turn. Each shows the source at min(1, duration/4)
    /// seconds with only that effect applied: a 2 s clip uses 0.5 s and a 60 s clip uses 1 s.
    /// Audio-only items disable the video pages instead. Each button's content is a StackPanel
    /// whose first child is the Image and whose second is the label.
    /// </summary>
    private async Task LoadProEffectThumbnailsAsync()
    {
        if (!_item.HasVideo)
        {
            EffectsNav.IsEnabled = AdjustmentsNav.IsEnabled =
                CropNav.IsEnabled = WatermarkNav.IsEnabled = false;
            return;
        }
        foreach (var pair in _proEffects)
        {
            try
            {
                var draft = CreateProDraft(true);
                // Replaces all editing options, so the thumbnail shows this effect alone on the
                // original frame and not the user's other edits.
                draft.ProEditing = new ProEditingOptions { Effects = [pair.Key] };
                var preview = new ProEditorPreviewService(_locator);
                string path = await preview.RenderAsync(
                    draft,
                    Math.Min(1, Math.Max(0, _item.Duration.TotalSeconds / 4)),
                    false,
                    false,
                    _lifetime.Token);
                if (_isClosing) return;
                var panel = (StackPanel)pair.Value.Content;
                ((Image)panel.Children[0]).Source = LoadBitmap(path);
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the loop; any other failure only sets that button's tooltip,
                // and the remaining effects still render.
                break;
            }
            catch (Exception exception)
            {
                pair.Value.ToolTip = T(exception.Message);
            }
        }
    }

    private void ProEffect_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton button)
        {
            // Resource references keep the highlight tied to the theme brushes, so a later theme
            // change re-colors checked buttons too.
            button.SetResourceReference(Control.BackgroundProperty,
                button.IsChecked == true ? "ProAccentSoftBrush" : "PanelBrush");
            button.SetResourceReference(Control.BorderBrushProperty,
                button.IsChecked == true ? "AccentBrush" : "LineBrush");
        }
        if (_proControlsReady) { ObserveEditorChange(); ScheduleProPreview(); }
    }

    private void ProPreviewMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!_proControlsReady) return;
        // _proShowAfter drives the still renders, playback and snapshots.
        _proShowAfter = ProAfterRadio.IsChecked == true;
        ScheduleProPreview();
    }

    private void ProApplyAll_Changed(object sender, RoutedEventArgs e)
    {
        if (!_proControlsReady) return;
        // Pages are stored by tab index; CaptureProApplyAll turns these indices into batch
        // categories.
        if (ProApplyAllCheck.IsChecked == true)
            _proApplyAllPages.Add(EditTabs.SelectedIndex);
        else
            _proApplyAllPages.Remove(EditTabs.SelectedIndex);
    }

    /// <summary>
    /// Switches between text and image watermark. The size slider is disabled in text mode. In
    /// image mode, _watermarkPath goes back to the remembered image, normalized when the file
    /// exists and otherwise kept as the raw path, which may be null. Text mode instead renders the
    /// text into an image through UpdateProTextWatermark.
    /// </summary>
    private void ProWatermarkMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!_proControlsReady) return;
        bool text = TextWatermarkRadio.IsChecked == true;
        TextWatermarkPanel.Visibility = text ? Visibility.Visible : Visibility.Collapsed;
        ImageWatermarkPanel.Visibility = text ? Visibility.Collapsed : Visibility.Visible;
        WatermarkSizeSlider.IsEnabled = !text;
        if (!text)
        {
            _watermarkPath = File.Exists(_proImageWatermarkPath)
                ? ProEditingAssetService.NormalizeImage(_proImageWatermarkPath!)
                : _proImageWatermarkPath;
            WatermarkPathText.Text = _proImageWatermarkPath ?? "";
            if (File.Exists(_watermarkPath)) LoadWatermarkPreview(_watermarkPath);
            else WatermarkPreviewImage.Source = null;
        }
        else UpdateProTextWatermark();
        ObserveEditorChange();
        ScheduleProPreview();
    }

    private void ProTextWatermark_Changed(object sender, RoutedEventArgs e)
    {
        // Text edits are ignored while image mode is selected, so they cannot replace the image
        // watermark path.
        if (!_proControlsReady || TextWatermarkRadio.IsChecked != true) return;
        UpdateProTextWatermark();
        ObserveEditorChange();
        ScheduleProPreview();
    }

    /// <summary>
    /// Lists the sliders whose drag gestures are grouped into one undo step and previewed only on
    /// release.
    /// </summary>
    private bool IsLiveAdjustmentSlider(Slider? slider)
        => slider != null && (
            slider == BrightnessSlider ||
            slider == ContrastSlider ||
            slider == SaturationSlider ||
            slider == GammaSlider ||
            slider == HueSlider ||
            slider == FadeInSlider ||
            slider == FadeOutSlider ||
            slider == AudioVolumeSlider ||
            slider == AudioNoiseLevelSlider ||
            slider == AudioNoiseStrengthSlider);

    private void ProAdjustmentDragStarted(object sender, DragStartedEventArgs e)
    {
        // The drag event comes from the thumb, so the walk up the tree finds its owning Slider;
        // undo is not recorded while a saved state is being restored.
        var slider = FindAncestor<Slider>(e.OriginalSource as DependencyObject);
        if (_restoringEditorState || !IsLiveAdjustmentSlider(slider)) return;
        // Capture one baseline for the whole gesture so undo/redo creates one step.
        RememberUndo();
        _proAdjustmentGestureActive = true;
    }

    private void ProAdjustmentDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Only a gesture started on a live slider schedules a preview, once the thumb is released.
        if (!_proAdjustmentGestureActive) return;
        _proAdjustmentGestureActive = false;
        ScheduleProPreview();
    }

    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag names which color field to edit, and the picker opens with that field's
        // current text.
        if (sender is not Button { Tag: string target }) return;
        var dialog = new ColorPickerDialog(ProColorField(target).Text) { Owner = this };
        if (dialog.ShowDialog() == true) ApplyProChosenColor(target, dialog.SelectedColor);
    }

    /// <summary>
    /// Any tag not listed, including a missing one, edits the watermark text color.
    /// </summary>
    private TextBox ProColorField(string target)
        => target switch
        {
            "Outline" => WatermarkOutlineColorText,
            "SubtitleText" => SubtitleColorText,
            "SubtitleOutline" => SubtitleOutlineColorText,
            _ => WatermarkColorText
        };

    private void ApplyProChosenColor(string target, string? color)
    {
        // Accepts only "#RRGGBB": "#ff8800" passes and is stored as "#FF8800", while "#FF880" or
        // "red" is ignored.
        if (color == null || color.Length != 7 || color[0] != '#'
            || !color.Skip(1).All(Uri.IsHexDigit)) return;
        var field = ProColorField(target);
        // Choosing the same color, ignoring case, records no undo step.
        if (field.Text.Equals(color, StringComparison.OrdinalIgnoreCase)) return;
        RememberUndo();
        field.Text = color.ToUpperInvariant();
        RefreshProColorSwatches();
    }

    private void RefreshProColorSwatches()
    {
        SetProColorSwatch(WatermarkColorSwatch, WatermarkColorText.Text);
        SetProColorSwatch(WatermarkOutlineColorSwatch, WatermarkOutlineColorText.Text);
        // The subtitle swatches are null-checked before use; the watermark swatches are not.
        if (SubtitleColorSwatch != null)
            SetProColorSwatch(SubtitleColorSwatch, SubtitleColorText.Text);
        if (SubtitleOutlineColorSwatch != null)
            SetProColorSwatch(SubtitleOutlineColorSwatch, SubtitleOutlineColorText.Text);
    }

    /// <summary>
    /// Renders the text watermark settings to an image, with TextWatermarkEnabled forced on, and
    /// makes it the current watermark path. A failure keeps the previous path and shows the message
    /// as the status tooltip.
    /// </summary>
    private void UpdateProTextWatermark()
    {
        try
        {
            var options = ReadProEditingOptions() with { TextWatermarkEnabled = true };
            _watermarkPath = ProEditingAssetService.RenderTextWatermark(options);
            LoadWatermarkPreview(_watermarkPath);
            UpdateWatermarkPreview();
        }
        catch (Exception exception)
        {
            LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, exception.Message);
        }
    }

    /// <summary>
    /// Runs a full-track peak analysis when the box is checked; unchecking does nothing here.
    /// Checking it also clears NormalizeAudioCheck. Exceptions are caught here because this is an
    /// async void handler.
    /// </summary>
    private async void ProPeakNormalize_Changed(object sender, RoutedEventArgs e)
    {
        if (!_proControlsReady || _restoringEditorState) return;
        if (PeakNormalizeCheck.IsChecked != true) return;
        NormalizeAudioCheck.IsChecked = false;
        try
        {
            SetEditorLiveText(PeakNormalizeStatus, "Analyzing the complete audio track…");
            var analysis = await new LowVolumeDetectionService(_locator).AnalyzeAsync(_item, _lifetime.Token);
            // The analysis can take several seconds. A late completion
            // must not restore the gain the user disabled while waiting.
            if (_isClosing || PeakNormalizeCheck.IsChecked != true) return;
            _proCachedOptions = _proCachedOptions with
            {
                PeakNormalizationGainDb = analysis.SuggestedPeakGainDb,
                PeakAnalysisSourceKey = analysis.SourceKey
            };
            SetEditorLiveText(PeakNormalizeStatus, "Peak gain: {0:0.0} dB", analysis.SuggestedPeakGainDb);
            // Takes a new observed-state baseline that includes the analysis result.
            _lastObservedState = CaptureEditorState();
            ScheduleProPreview();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Clearing the box raises this handler again, and it returns early because the box is
            // no longer checked.
            PeakNormalizeCheck.IsChecked = false;
            SetEditorLiveText(PeakNormalizeStatus, "Audio analysis unavailable");
            LocalizationService.Current.SetLocalizedToolTip(PeakNormalizeStatus, exception.Message);
        }
    }

    private void ProSearchOnlineSubtitles_Click(object sender, RoutedEventArgs e)
    {
        // Only a confirmed search with a non-blank path changes the editor. Undo is recorded
        // first, any pending candidate is released and burning is turned on.
        var dialog = new OnlineSubtitleSearchDialog(_item) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SubtitlePath)) return;
        RememberUndo();
        ReleasePendingSubtitleCandidate();
        SubtitleText.Text = dialog.SubtitlePath;
        BurnSubtitleCheck.IsChecked = true;
        ScheduleProPreview();
    }

    /// <summary>
    /// Empty, non-numeric or negative text yields 0: "-5" and "abc" both give 0, and "12" gives 12.
    /// </summary>
    private static int ProCropValue(string text)
        => int.TryParse(text, out int value) ? Math.Max(0, value) : 0;

    /// <summary>
    /// Maps effect ids to the display keys passed to T; any other id is used as it is.
    /// </summary>
    private static string ProEffectNameKey(string id) => id switch
    {
        "BlackWhite" => "B&W",
        "ElGreco" => "El Greco",
        "Fisheye" => "Fish eye",
        "FillEdges" => "Fill edges",
        _ => id
    };

    /// <summary>
    /// The default arm covers BottomRight and any other value.
    /// </summary>
    internal static string ProSubtitlePositionKey(SubtitlePosition position) => position switch
    {
        SubtitlePosition.TopLeft => "Top left",
        SubtitlePosition.TopCenter => "Top center",
        SubtitlePosition.TopRight => "Top right",
        SubtitlePosition.MiddleLeft => "Middle left",
        SubtitlePosition.Center => "Center",
        SubtitlePosition.MiddleRight => "Middle right",
        SubtitlePosition.BottomLeft => "Bottom left",
        SubtitlePosition.BottomCenter => "Bottom center",
        _ => "Bottom right"
    };

    /// <summary>
    /// Reapplies translated labels and tooltips. It relies on the label being the second child of
    /// each effect button's panel, and on the subtitle and encoding items carrying their Tag
    /// values.
    /// </summary>
    private void RefreshProEditingTranslations()
    {
        foreach (var pair in _proEffects)
        {
            var panel = (StackPanel)pair.Value.Content;
            ((TextBlock)panel.Children[1]).Text = T(ProEffectNameKey(pair.Key));
            pair.Value.ToolTip = T("Apply {0}", T(ProEffectNameKey(pair.Key)));
        }
        foreach (var item in SubtitlePositionCombo.Items.OfType<ComboBoxItem>())
            if (item.Tag is SubtitlePosition position) item.Content = T(ProSubtitlePositionKey(position));
        foreach (var item in SubtitleEncodingCombo.Items.OfType<ComboBoxItem>())
            if (item.Tag?.ToString() == "Auto") item.Content = T("Auto");
    }

    /// <summary>
    /// Width of the picture after cropping. Rotations that swap the axes use the height and the
    /// top/bottom crops: a 1920x1080 source at Clockwise90 with 40 px cropped from the top and
    /// bottom gives 1080 - 80 = 1000. Otherwise, 100 px left and 20 px right give 1920 - 120 =
    /// 1800.
    /// </summary>
    private int GetProEditedSourceWidth()
    {
        string? rotation = (RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        bool swapsAxes = rotation is "Clockwise90" or "Clockwise270" or "Transpose" or "Transverse";
        return swapsAxes
            ? _item.Height - ProCropValue(CropTopText.Text) - ProCropValue(CropBottomText.Text)
            : _item.Width - ProCropValue(CropLeftText.Text) - ProCropValue(CropRightText.Text);
    }

    private BatchEditOptions? CaptureProApplyAll()
    {
        // No checked page means no batch options at all, not an all-false object.
        if (_proApplyAllPages.Count == 0) return null;
        return new BatchEditOptions
        {
            Picture = _proApplyAllPages.Contains(0),
            Watermark = _proApplyAllPages.Contains(2),
            Audio = _proApplyAllPages.Contains(1),
            Subtitles = _proApplyAllPages.Contains(6),
            VideoEffects = _proApplyAllPages.Contains(3),
            Adjustments = _proApplyAllPages.Contains(5),
            TrimAndSegments = _proApplyAllPages.Contains(7)
        };
    }

    #region Editor layout, pages and media commands

    /// <summary>
    /// Sizes the window to the work area less 64 px, between the minimum size and 1240x840. A 1366
    /// px wide work area gives min(1240, 1302) = 1240. Navigation and timeline zoom are
    /// synchronized once the window has loaded.
    /// </summary>
    private void InitializeProEditorLayout()
    {
        Title = _item.FileName;
        Width = Math.Min(1240, Math.Max(MinWidth, SystemParameters.WorkArea.Width - 64));
        Height = Math.Min(840, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 64));
        EditorSnapshotButton.IsEnabled = _item.HasVideo;
        PreviewMuteButton.IsEnabled = _item.HasAudio;
        // The hidden legacy tab control remains the authoritative editor
        // state, but the visible command rail owns navigation.
        EditTabs.SelectedItem = TrimTab;
        Loaded += (_, _) =>
        {
            UpdateProPageNavigation();
            UpdateTimelineZoom();
        };
    }

    private void EditorPage_Checked(object sender, RoutedEventArgs e)
    {
        // _syncingProPages is set while UpdateProPageNavigation checks radios, so that
        // programmatic check does not feed back into the tab selection.
        if (_syncingProPages || EditTabs == null || sender is not RadioButton radio) return;
        // Unknown or missing tags fall back to Trim; Watermark is chosen by index 2, matching the
        // index checks used elsewhere.
        EditTabs.SelectedItem = radio.Tag?.ToString() switch
        {
            "Audio" => AudioSubtitleTab,
            "Adjustments" => AdjustmentsTab,
            "Effects" => EffectsTab,
            "Subtitles" => SubtitlesTab,
            "Watermark" => EditTabs.Items[2],
            "Crop" => CropTab,
            _ => TrimTab
        };
    }

    private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Child controls can bubble their own standard TabControl
        // selection changes. Only react to the editor TabControl itself;
        // otherwise the legacy Crop tab ID can be written back as Trim.
        if (e.Source != EditTabs || TrimNav == null) return;
        // Entering or leaving crop mode waits until the crop controls are ready.
        if (_cropControlsReady)
        {
            if (EditTabs.SelectedItem == CropTab) EnterCropMode();
            else if (_cropModeActive) ExitCropMode();
        }
        UpdateProPageNavigation();
    }

    /// <summary>
    /// Checks the radio that matches the selected tab. While the Chapters tab is selected, none of
    /// them is checked.
    /// </summary>
    private void UpdateProPageNavigation()
    {
        _syncingProPages = true;
        try
        {
            AudioNav.IsChecked = EditTabs.SelectedItem == AudioSubtitleTab;
            AdjustmentsNav.IsChecked = EditTabs.SelectedItem == AdjustmentsTab;
            EffectsNav.IsChecked = EditTabs.SelectedItem == EffectsTab;
            SubtitlesNav.IsChecked = EditTabs.SelectedItem == SubtitlesTab;
            WatermarkNav.IsChecked = EditTabs.SelectedIndex == 2;
            CropNav.IsChecked = EditTabs.SelectedItem == CropTab;
            TrimNav.IsChecked = EditTabs.SelectedItem == TrimTab;
        }
        finally { _syncingProPages = false; }
    }

    private void EditorMore_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu directly below it on a normal click.
        if (sender is not Button { ContextMenu: { } menu }) return;
        menu.PlacementTarget = (UIElement)sender;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void EditorChapters_Click(object sender, RoutedEventArgs e)
        => EditTabs.SelectedItem = ChaptersTab;

    private void EditorMaximize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void EditorMute_Click(object sender, RoutedEventArgs e)
    {
        // The mute state only affects preview playback, and the icon, tooltip and 0.45 opacity
        // show it.
        _previewMuted = !_previewMuted;
        PreviewMedia.IsMuted = _previewMuted;
        IconAssist.SetName(PreviewMuteButton, _previewMuted ? "volume-x" : "volume-2");
        LocalizationService.Current.SetLocalizedToolTip(
            PreviewMuteButton,
            _previewMuted ? "Unmute preview" : "Mute preview");
        PreviewMuteButton.Opacity = _previewMuted ? 0.45 : 1;
    }

    private void EditorJumpStart_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        SetTimelinePosition(0, seek: true);
    }

    private void EditorJumpEnd_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        // Jumps one frame before the timeline maximum, clamped at 0.
        SetTimelinePosition(Math.Max(0, Timeline.Maximum - FrameDuration), seek: true);
    }

    private void EditorJumpSelectionStart_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        // With no segment selected, the jump uses the trim range bounds.
        var segment = SegmentList.SelectedItem as MediaSegment;
        SetTimelinePosition(segment?.Start.TotalSeconds ?? Timeline.LowerValue, seek: true);
    }

    private void EditorJumpSelectionEnd_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        var segment = SegmentList.SelectedItem as MediaSegment;
        SetTimelinePosition(segment?.End.TotalSeconds ?? Timeline.UpperValue, seek: true);
    }

    /// <summary>
    /// Saves the frame at the playhead as PNG. The frame is rendered to the path RenderAsync
    /// returns and then copied over the chosen file. Cancellation is swallowed only while closing;
    /// any other cancellation or failure is shown in a warning box.
    /// </summary>
    private async void EditorSnapshot_Click(object sender, RoutedEventArgs e)
    {
        if (!_item.HasVideo || _isClosing) return;
        Pause();
        var save = new SaveFileDialog
        {
            Title = T("Save current frame"),
            Filter = "PNG image|*.png",
            DefaultExt = ".png",
            FileName = Path.GetFileNameWithoutExtension(_item.FileName) + "-frame.png"
        };
        if (save.ShowDialog(this) != true) return;
        try
        {
            // Default to the original. Only an explicit After radio
            // selection saves the edited composition.
            bool original = !_proShowAfter;
            // Unlike the on-screen still, an active crop mode does not force the original here.
            string frame = await
                new ProEditorPreviewService(_locator)
                    .RenderAsync(CreateProDraft(original), Timeline.Position,
                        false, true, _lifetime.Token);
            File.Copy(frame, save.FileName, overwrite: true);
            SetEditorLiveText(PreviewStatusText, "Frame saved");
        }
        catch (OperationCanceledException) when (_isClosing) { }
        catch (Exception exception)
        {
            MessageBox.Show(this, T(exception.Message), T("Save current frame"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TimelineScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateTimelineZoom();

    private void TimelineZoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => UpdateTimelineZoom();

    /// <summary>
    /// Zooms out in 0.5 steps without going below 1: 1.2 becomes 1.
    /// </summary>
    private void EditorZoomOut_Click(object sender, RoutedEventArgs e)
        => TimelineZoomSlider.Value = Math.Max(1, TimelineZoomSlider.Value - .5);

    #endregion
}
