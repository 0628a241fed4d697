/*
 * Extends a WPF media-editing dialog with three things: aspect-locked crop-box resizing, status
 * text that can be re-translated later, and the effects, watermark, audio and subtitle controls
 * that map to and from ProEditingOptions. InitializeProEditingControls builds those controls and
 * fills them through RestoreProEditingControls, which stores the options in _proCachedOptions.
 * Only after that does it set _proControlsReady. ReadProEditingOptions returns the cache until
 * that flag is set, and ScheduleProPreview does nothing before it. CreateProDraft merges the
 * captured editor state into a full-length copy of the item. Preview renders go through a one-shot
 * 90 ms timer that calls RenderProFrameAsync.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class EditMediaDialog
{
    /// <summary>
    /// Resizes a crop rectangle from one handle while keeping width/height equal to aspect and
    /// staying inside frame. The opposite corner or edge stays fixed; an edge drag keeps the box
    /// centred on the other axis. Example: aspect 16/9, BottomRight, start (100,100,160,90), point
    /// (300,150), frame 640x360: anchor (100,100), drag 200 wide versus 50*1.78≈89, so width 200,
    /// height 112.5 at (100,100).
    /// </summary>
    private static Rect ResizeCropWithAspect(
        Rect start,
        Point point,
        Rect frame,
        CropDragMode mode,
        double aspect)
    {
        // A zero or non-finite aspect would make the width/height conversion meaningless, so the
        // box is left unchanged.
        if (start.IsEmpty || frame.IsEmpty || !double.IsFinite(aspect) || aspect <= 0)
            return start;

        // True for left-side handles, whose fixed anchor is the right edge; verticalAnchor does
        // the same for top handles and the bottom edge.
        var horizontalAnchor = mode is CropDragMode.TopLeft or CropDragMode.Left or CropDragMode.BottomLeft;
        var verticalAnchor = mode is CropDragMode.Top or CropDragMode.TopLeft or CropDragMode.TopRight;
        var horizontalEdge = mode is CropDragMode.Left or CropDragMode.Right;
        var verticalEdge = mode is CropDragMode.Top or CropDragMode.Bottom;
        // Top/Bottom edge drags keep the horizontal centre fixed, so the anchor is the midpoint
        // rather than a side.
        var anchorX = verticalEdge ? start.Left + start.Width / 2
            : horizontalAnchor ? start.Right
            : start.Left;
        var anchorY = horizontalEdge ? start.Top + start.Height / 2
            : verticalAnchor ? start.Bottom
            : start.Top;
        // A centred box may grow only twice its distance to the nearer frame side; otherwise the
        // limit is the room between the anchor and the frame in the growth direction.
        var maxWidth = verticalEdge ? 2 * Math.Min(
            anchorX - frame.Left,
            frame.Right - anchorX)
            : horizontalAnchor ? anchorX - frame.Left
            : frame.Right - anchorX;
        var maxHeight = horizontalEdge ? 2 * Math.Min(
            anchorY - frame.Top,
            frame.Bottom - anchorY)
            : verticalAnchor ? anchorY - frame.Top
            : frame.Bottom - anchorY;
        // Negative when the pointer has crossed the anchor; the clamp below then holds the box at
        // its minimum size instead of flipping it.
        var dragWidth = horizontalAnchor ? anchorX - point.X : point.X - anchorX;
        var dragHeight = verticalAnchor ? anchorY - point.Y : point.Y - anchorY;
        // Corner drags follow whichever axis the pointer has pushed further, expressed as an
        // equivalent width.
        var proposedWidth = verticalEdge ? dragHeight * aspect
            : horizontalEdge ? dragWidth
            : Math.Max(dragWidth, dragHeight * aspect);
        // Converts the height limit into width so one clamp enforces both frame bounds; it is
        // floored at 0 if the anchor lies outside the frame.
        var maxEquivalentWidth = Math.Max(0, Math.Min(
            maxWidth,
            maxHeight * aspect));
        // Keeps the shorter side at least 14 units (14*aspect wide when aspect ≥ 1). It is capped
        // by the maximum so the clamp bounds never cross.
        var minEquivalentWidth = Math.Min(
            maxEquivalentWidth,
            14 * Math.Max(1, aspect));
        var width = Math.Clamp(proposedWidth, minEquivalentWidth, maxEquivalentWidth);
        var height = width / aspect;
        var left = verticalEdge ? anchorX - width / 2
            : horizontalAnchor ? anchorX - width
            : anchorX;
        var top = horizontalEdge ? anchorY - height / 2
            : verticalAnchor ? anchorY - height
            : anchorY;
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Registers the fixed status blocks and sets their first messages through SetEditorLiveText,
    /// so a later RefreshEditorLiveText can re-translate them.
    /// </summary>
    private void InitializeEditorLiveText()
    {
        LocalizationService.MarkLiveText(RangeSummaryText);
        LocalizationService.MarkLiveText(FileNameText);
        LocalizationService.MarkLiveText(MediaInfoText);
        SetEditorLiveText(PreviewStatusText, "Opening preview…");
        SetEditorLiveText(
            PeakNormalizeStatus,
            "Raises quiet audio without changing its dynamics.");
        SetEditorLiveText(BusyText, "Preparing preview…");
    }

    private void SetEditorLiveText(
        TextBlock target,
        string englishKey,
        params object[] arguments)
    {
        LocalizationService.MarkLiveText(target);
        // Stores the English key and a copy of the arguments per TextBlock. A later call for the
        // same block replaces its entry, so only the latest message is re-translated.
        _editorLiveStatuses[target] = (englishKey, arguments.ToArray());
        target.Text = T(englishKey, arguments);
    }

    /// <summary>
    /// Re-runs T on every stored key, for example after the UI language changes.
    /// </summary>
    private void RefreshEditorLiveText()
    {
        foreach (var entry in _editorLiveStatuses)
            entry.Key.Text = T(entry.Value.Key, entry.Value.Arguments);
    }

    /// <summary>
    /// The progress message arrives already translated, so it is matched against the translated
    /// forms of three known keys to recover the English key. Any other message becomes the percent
    /// template: Percent 42.6 shows "Preparing smooth preview — 43%". Math.Round rounds halves to
    /// even, so 42.5 shows 42.
    /// </summary>
    private void SetEditorPreparationProgress(PreviewPreparationProgress progress)
    {
        var candidates =
            new[] {
                "Using cached smooth preview",
                "Preparing smooth preview",
                "Smooth preview ready"
            };
        var candidate = candidates.FirstOrDefault(value =>
            progress.Message == T(value));
        object[] arguments = candidate is null
            ? new object[] { Math.Round(progress.Percent) }
            : [];
        candidate ??= "Preparing smooth preview — {0}%";
        ShowBusy(
            candidate,
            progress.IsIndeterminate ? null : progress.Percent,
            arguments);
        SetEditorLiveText(PreviewStatusText, candidate, arguments);
    }

    public BatchEditOptions? ApplyToAllOptions { get; private set; }

    /// <summary>
    /// The call order matters: build the combos and effect cards, restore values, create the timer,
    /// and only then mark the controls ready. Until the flag is set, previews and option reads stay
    /// inert.
    /// </summary>
    private void InitializeProEditingControls()
    {
        AudioNav.IsEnabled = _item.HasAudio;
        // A single deduplicated, sorted font-name array backs both font combos, so restoring a
        // family name selects it by string equality.
        var fonts = Fonts.SystemFontFamilies
            .Select(font => font.Source)
            .Distinct()
            .OrderBy(font => font)
            .ToArray();
        WatermarkFontCombo.ItemsSource = fonts;
        SubtitleFontCombo.ItemsSource = fonts;
        foreach (var position in Enum.GetValues<SubtitlePosition>())
            SubtitlePositionCombo.Items.Add(new ComboBoxItem
            {
                Tag = position,
                Content = T(ProSubtitlePositionKey(position))
            });
        // The Tag holds the raw encoding name, which ReadProEditingOptions stores and
        // SelectComboByTag matches. Only the "Auto" label is translated.
        foreach (var encoding in new[]
        {
            "Auto", "UTF-8", "UTF-16", "windows-1252",
            "GB18030", "Shift-JIS", "windows-1251"
        })
            SubtitleEncodingCombo.Items.Add(new ComboBoxItem
            {
                Tag = encoding,
                Content = encoding == "Auto" ? T("Auto") : encoding
            });

        foreach (var effectId in ProEditingOptions.EffectIds)
        {
            // The thumbnail starts empty; LoadProEffectThumbnailsAsync runs once the window has
            // loaded.
            var thumbnail = new Image
            {
                Height = 60,
                Stretch = Stretch.UniformToFill,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var stack = new StackPanel();
            stack.Children.Add(thumbnail);
            var label = new TextBlock
            {
                Text = T(ProEffectNameKey(effectId)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            LocalizationService.MarkLiveText(label);
            stack.Children.Add(label);
            var button = new ToggleButton
            {
                Content = stack,
                Tag = effectId,
                Margin = new Thickness(3),
                Padding = new Thickness(5),
                MinHeight = 92,
                ToolTip = T("Apply {0}", T(ProEffectNameKey(effectId)))
            };
            button.SetResourceReference(Control.ForegroundProperty, "InkBrush");
            button.SetResourceReference(Control.BackgroundProperty, "PanelBrush");
            button.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
            button.Checked += ProEffect_Changed;
            button.Unchecked += ProEffect_Changed;
            EffectCardsPanel.Children.Add(button);
            // _proEffects maps effect id to its toggle. Read and Restore go through this map, so
            // its keys are the only effects the dialog can express.
            _proEffects.Add(effectId, button);
        }

        RestoreProEditingControls(_item.ProEditing);
        // The handler stops the timer before awaiting the render, making each start a single
        // delayed render. The timer begins disabled so nothing fires until ScheduleProPreview
        // starts it.
        _proFrameDebounce = new DispatcherTimer(
            TimeSpan.FromMilliseconds(90),
            DispatcherPriority.Background,
            async (_, _) =>
            {
                _proFrameDebounce.Stop();
                await RenderProFrameAsync();
            },
            Dispatcher)
        { IsEnabled = false };
        _proControlsReady = true;
        // Runs after the ready flag is set because the watermark update relies on live control
        // values.
        if (_item.ProEditing.TextWatermarkEnabled &&
            EnableWatermarkCheck.IsChecked == true)
            UpdateProTextWatermark();
        EditTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from combo boxes inside the tabs, so only the tab
            // control's own changes are handled.
            if (!ReferenceEquals(e.OriginalSource, EditTabs)) return;
            // Page index 4 cannot be applied to all items. For every other page, the checkbox
            // reflects whether that page index is in _proApplyAllPages.
            ProApplyAllCheck.IsEnabled = EditTabs.SelectedIndex != 4;
            ProApplyAllCheck.IsChecked =
                _proApplyAllPages.Contains(EditTabs.SelectedIndex);
            ScheduleProPreview();
        };
        // Loudness normalisation and peak normalisation are kept mutually exclusive for user
        // clicks only, not while restoring state or building the controls.
        NormalizeAudioCheck.Checked += (_, _) =>
        {
            if (_proControlsReady && !_restoringEditorState &&
                NormalizeAudioCheck.IsChecked == true)
                PeakNormalizeCheck.IsChecked = false;
        };
        Loaded += (_, _) =>
        {
            // Fire-and-forget thumbnail loading. The preview is scheduled here because
            // ScheduleProPreview ignores calls until IsLoaded is true.
            _ = LoadProEffectThumbnailsAsync();
            ScheduleProPreview();
        };
        Closing += (_, _) =>
        {
            // Stops pending renders and cancels any in-flight render so neither runs against a
            // closing window.
            _proFrameDebounce.Stop();
            _proRenderCancellation?.Cancel();
        };
    }

    private ProEditingOptions ReadProEditingOptions()
    {
        // Before the controls are built and filled, the stored options are the only valid source.
        if (!_proControlsReady)
            return _proCachedOptions;
        // Built with `with` from the cached style, so any fields not shown in controls keep their
        // restored values.
        var subtitleStyle = _proCachedOptions.SubtitleStyle with
        {
            FontFamily = SubtitleFontCombo.SelectedItem?.ToString() ?? "Segoe UI",
            FontSize = SubtitleFontSizeSlider.Value,
            PrimaryColor = SubtitleColorText.Text.Trim(),
            OutlineColor = SubtitleOutlineColorText.Text.Trim(),
            OutlineWidth = SubtitleOutlineSlider.Value,
            MarginVertical = (int)SubtitleMarginSlider.Value,
            Position = SubtitlePositionCombo.SelectedItem is ComboBoxItem {
                // An empty selection or an unknown tag falls back to BottomCenter.
                Tag: SubtitlePosition position
            } ? position : SubtitlePosition.BottomCenter
        };
        return _proCachedOptions with
        {
            AutoContrast = AutoContrastCheck.IsChecked == true,
            AutoWhiteBalance = AutoWhiteBalanceCheck.IsChecked == true,
            AutoEnhance = AutoEnhanceCheck.IsChecked == true,
            Effects = _proEffects.Where(e => e.Value.IsChecked == true)
                .Select(e => e.Key).ToArray(),
            TextWatermarkEnabled = TextWatermarkRadio.IsChecked == true &&
                EnableWatermarkCheck.IsChecked == true,
            WatermarkText = WatermarkTextBox.Text,
            WatermarkFontFamily = WatermarkFontCombo.SelectedItem?.ToString() ?? "Segoe UI",
            WatermarkFontSize = WatermarkFontSizeSlider.Value,
            WatermarkTextColor = WatermarkColorText.Text.Trim(),
            WatermarkOutlineColor = WatermarkOutlineColorText.Text.Trim(),
            WatermarkOutlineWidth = WatermarkOutlineSlider.Value,
            WatermarkOutlineEnabled = WatermarkOutlineCheck.IsChecked == true,
            ImageWatermarkPath = _proImageWatermarkPath,
            NormalizePeak = PeakNormalizeCheck.IsChecked == true,
            AudioMuted = AudioVolumeSlider.Value <= 0,
            AudioNoiseLevelDb = AudioNoiseLevelSlider.Value,
            AudioNoiseReductionStrengthDb = AudioNoiseStrengthSlider.Value,
            OverrideSubtitleStyle = SubtitleStyleCheck.IsChecked == true,
            SubtitleStyle = subtitleStyle,
            SubtitleEncoding = (SubtitleEncodingCombo.SelectedItem as ComboBoxItem)
                ?.Tag?.ToString() ?? "Auto",
            SubtitleDelayMilliseconds = int.TryParse(
                SubtitleDelayText.Text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var delay) ? delay : 0
        };
    }

    /// <summary>
    /// Clears _proControlsReady while assigning controls so their change handlers don't schedule
    /// previews or read half-restored state. The finally block puts back the previous flag even if
    /// an assignment throws.
    /// </summary>
    private void RestoreProEditingControls(ProEditingOptions options)
    {
        var wasReady = _proControlsReady;
        _proControlsReady = false;
        try
        {
            _proCachedOptions = options;
            // Without an explicit image path, the dialog-level watermark path is used only when
            // text watermarking is off.
            _proImageWatermarkPath = options.ImageWatermarkPath ??
                (!options.TextWatermarkEnabled ? _watermarkPath : null);
            AutoContrastCheck.IsChecked = options.AutoContrast;
            AutoWhiteBalanceCheck.IsChecked = options.AutoWhiteBalance;
            AutoEnhanceCheck.IsChecked = options.AutoEnhance;
            PeakNormalizeCheck.IsChecked = options.NormalizePeak;
            AudioNoiseStrengthSlider.Value = options.AudioNoiseReductionStrengthDb;
            // Lowers the slider minimum to fit stored values below -30 dB. Otherwise the slider
            // would coerce them upward; for example, -45 sets Minimum to -45.
            AudioNoiseLevelSlider.Minimum = Math.Min(
                -30,
                options.AudioNoiseLevelDb);
            AudioNoiseLevelSlider.Value = options.AudioNoiseLevelDb;
            foreach (var effect in _proEffects)
                effect.Value.IsChecked = options.Effects.Contains(effect.Key);
            WatermarkTextBox.Text = options.WatermarkText;
            WatermarkFontCombo.SelectedItem = options.WatermarkFontFamily;
            WatermarkFontSizeSlider.Value = options.WatermarkFontSize;
            WatermarkColorText.Text = options.WatermarkTextColor;
            WatermarkOutlineColorText.Text = options.WatermarkOutlineColor;
            // A stored width of 0 shows as 1 with the outline check cleared, so turning the
            // outline back on starts at a visible width.
            WatermarkOutlineSlider.Value = options.WatermarkOutlineWidth > 0
                ? options.WatermarkOutlineWidth
                : 1;
            WatermarkOutlineCheck.IsChecked =
                options.WatermarkOutlineEnabled &&
                options.WatermarkOutlineWidth > 0;
            RefreshProColorSwatches();
            TextWatermarkRadio.IsChecked = options.TextWatermarkEnabled;
            ImageWatermarkRadio.IsChecked = !options.TextWatermarkEnabled;
            SubtitleStyleCheck.IsChecked = options.OverrideSubtitleStyle;
            SubtitleFontCombo.SelectedItem = options.SubtitleStyle.FontFamily;
            SubtitleFontSizeSlider.Value = options.SubtitleStyle.FontSize;
            SubtitleColorText.Text = options.SubtitleStyle.PrimaryColor;
            SubtitleOutlineColorText.Text = options.SubtitleStyle.OutlineColor;
            SubtitleOutlineSlider.Value = options.SubtitleStyle.OutlineWidth;
            SubtitleMarginSlider.Value = options.SubtitleStyle.MarginVertical;
            // If no item matches, the selection becomes null and ReadProEditingOptions falls back
            // to BottomCenter.
            SubtitlePositionCombo.SelectedItem = SubtitlePositionCombo.Items
                .OfType<ComboBoxItem>().FirstOrDefault(item =>
                    Equals(item.Tag, options.SubtitleStyle.Position));
            SelectComboByTag(SubtitleEncodingCombo, options.SubtitleEncoding);
            SubtitleDelayText.Text = options.SubtitleDelayMilliseconds
                .ToString(CultureInfo.InvariantCulture);
            TextWatermarkPanel.Visibility = options.TextWatermarkEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            ImageWatermarkPanel.Visibility = options.TextWatermarkEnabled
                ? Visibility.Collapsed : Visibility.Visible;
            WatermarkSizeSlider.IsEnabled = !options.TextWatermarkEnabled;
            // Runs after the subtitle colour texts are assigned, so their swatches reflect the
            // restored values too.
            RefreshProColorSwatches();
        }
        finally { _proControlsReady = wasReady; }
    }

    /// <summary>
    /// Produces a working copy of the item spanning its full duration. With original set, every
    /// edit is neutral: multipliers at 1, everything else off or 0.
    /// </summary>
    private MediaItem CreateProDraft(bool original = false)
    {
        var draft = _item.CreateSegmentVariant(new MediaSegment
        {
            Start = TimeSpan.Zero,
            End = _item.Duration
        });
        if (original)
        {
            draft.ProEditing = new ProEditingOptions();
            draft.Rotation = Rotation.None;
            draft.CropLeft = draft.CropTop = draft.CropRight = draft.CropBottom = 0;
            draft.WatermarkPath = draft.SubtitlePath = null;
            draft.Deinterlace = draft.Detelecine = draft.Grayscale =
                draft.AudioCompressor = draft.AudioNoiseReduction =
                draft.NormalizeAudio = draft.BurnSubtitles = false;
            draft.FadeInSeconds = draft.FadeOutSeconds = draft.AudioGainDb =
                draft.HueDegrees = draft.Brightness = 0;
            draft.Gamma = draft.Saturation = draft.Contrast = 1;
            draft.DenoiseStrength = draft.DebandStrength =
                draft.SharpenStrength = 0;
            return draft;
        }
        // Strict check: non-integer delay text stops the draft with a localised message before any
        // state is captured.
        if (!int.TryParse(SubtitleDelayText.Text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var subtitleDelay))
            throw new InvalidOperationException(T(
                "Enter subtitle synchronization in whole milliseconds."));

        var state = CaptureEditorState();
        draft.ProEditing = state.ProEditing;
        draft.TrimStart = TimeSpan.FromSeconds(state.Lower);
        draft.TrimEnd = TimeSpan.FromSeconds(state.Upper);
        draft.Rotation = Enum.TryParse<Rotation>(state.Rotation, out var rotation)
            ? rotation : Rotation.None;
        draft.CropLeft = ParseCrop(state.CropLeft, "left");
        draft.CropTop = ParseCrop(state.CropTop, "top");
        draft.CropRight = ParseCrop(state.CropRight, "right");
        draft.CropBottom = ParseCrop(state.CropBottom, "bottom");
        // Percent values become factors; for example, contrast 100 gives 1.0, the same neutral
        // value used in the original branch.
        draft.Brightness = state.Brightness / 100;
        draft.Contrast = state.Contrast / 100;
        draft.Saturation = state.Saturation / 100;
        draft.Gamma = state.Gamma / 100;
        draft.HueDegrees = state.Hue;
        draft.FadeInSeconds = state.FadeIn;
        draft.FadeOutSeconds = state.FadeOut;
        draft.Grayscale = state.Grayscale;
        draft.Deinterlace = state.Deinterlace;
        draft.Detelecine = state.Detelecine;
        draft.DenoiseStrength = state.Denoise;
        draft.DebandStrength = state.Deband;
        draft.SharpenStrength = state.Sharpen;
        draft.NormalizeAudio = state.NormalizeAudio;
        draft.AudioGainDb = state.AudioGain;
        draft.AudioNoiseReduction = state.AudioNoiseReduction;
        draft.AudioCompressor = state.AudioCompressor;
        // The watermark file is carried only when the watermark is enabled in the captured state.
        draft.WatermarkPath = state.WatermarkEnabled ? _watermarkPath : null;
        draft.WatermarkScalePercent = state.WatermarkSize;
        draft.WatermarkOpacityPercent = state.WatermarkOpacity;
        draft.WatermarkX = state.WatermarkX;
        draft.WatermarkY = state.WatermarkY;
        draft.SubtitlePath = string.IsNullOrWhiteSpace(state.SubtitlePath)
            ? null : state.SubtitlePath;
        draft.BurnSubtitles = state.BurnSubtitles;
        // Validation runs last, after all fields are set.
        draft.ProEditing.Validate();
        return draft;
    }

    /// <summary>
    /// Pauses playback and requests a fresh preview frame. A normal change advances
    /// _proFrameGeneration, cancels the running render and restarts the 90 ms wait. A live
    /// adjustment (slider drag) leaves a running timer alone, so continuous dragging still renders
    /// roughly every 90 ms instead of postponing indefinitely.
    /// </summary>
    private void ScheduleProPreview(bool liveAdjustment = false)
    {
        if (!_proControlsReady || _isClosing || !IsLoaded ||
            _proFrameDebounce is null) return;
        Pause();
        _proFramePending = true;
        if (!liveAdjustment)
        {
            _proFrameGeneration++;
            _proRenderCancellation?.Cancel();
            _proFrameDebounce.Stop();
        }
        // The timer is not started while a render is running or while it is already counting down.
        if (!_proFrameRenderRunning && !_proFrameDebounce.IsEnabled)
            _proFrameDebounce.Start();
    }
}
