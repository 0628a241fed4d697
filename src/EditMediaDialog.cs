/*
 * Hosts the editor window for one media item. The constructor copies the item's settings into the
 * controls, clamping each value into its control's range, and builds working copies of the item's
 * segments and chapters. It then attaches window-level routed handlers that watch every control
 * and takes a baseline state for undo. Preview opening runs from Loaded through the proxy service
 * to OpenMediaSource, then waits for MediaOpened, MediaFailed or an eight-second watchdog. A
 * failure leads to at most one forced-proxy retry, then to a still-frame preview. The reset
 * handlers record an undo state first and raise the _restoringEditorState flag, so the many
 * control changes are observed once at the end.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class EditMediaDialog : Window
{
    private readonly Dictionary<TextBlock, (string Key, object[] Arguments)> _editorLiveStatuses = [];
    private bool _proShowAfter = true;
    private ProEditingOptions _proCachedOptions = new();
    private readonly Dictionary<string, ToggleButton> _proEffects = [];
    /// <summary>
    /// Per-slot flags read by the pro layout; nothing in this class body writes them.
    /// </summary>
    private readonly HashSet<int> _proApplyAllPages = [];
    /// <summary>
    /// Last zoom that UpdateTimelineZoom re-centred for; starting at 1 means the first layout at
    /// the default zoom sizes the timeline without scrolling it.
    /// </summary>
    private double _previousTimelineZoom = 1;
    /// <summary>
    /// Default subtitle language; the constructor overwrites it with the item's own value.
    /// </summary>
    private string _subtitleLanguage = "und";
    private string _subtitleTitle = string.Empty;
    /// <summary>
    /// Its token is passed to the proxy preparation; a cancellation seen while closing is swallowed
    /// rather than treated as a preview failure.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Filled in the constructor with new MediaSegment objects built from the item's segments, so
    /// edits in the list do not touch the item's own segment objects.
    /// </summary>
    private readonly ObservableCollection<MediaSegment> _segments = [];
    /// <summary>
    /// Filled with clones of the item's chapters and bound to ChapterGrid.
    /// </summary>
    private readonly ObservableCollection<MediaChapter> _chapters = [];
    private readonly Stack<EditorState> _undoStates = [];
    private readonly Stack<EditorState> _redoStates = [];
    /// <summary>
    /// Status text shown once media opens; PrepareAndOpenPreviewAsync sets it from the source it
    /// obtained.
    /// </summary>
    private string _previewDescription = "Preview";
    private WatermarkPlacement _watermarkPlacement = WatermarkPlacement.BottomRight;
    /// <summary>
    /// Watermark position as a fraction of the frame from 0 to 1; 0.98 puts it near the right edge,
    /// matching the BottomRight default used by the resets.
    /// </summary>
    private double _watermarkX = 0.98;
    private double _watermarkY = 0.98;
    private double _watermarkAspect = 2;

    /// <summary>
    /// The order matters: named elements exist only after InitializeComponent, and localization is
    /// applied after the editor and pro layouts have built their extra controls.
    /// </summary>
    public EditMediaDialog(MediaItem item, FfmpegLocator locator)
    {
        _item = item;
        _locator = locator;
        InitializeComponent();
        BuildEditorLayout();
        InitializeEditorLiveText();
        InitializeProEditorLayout();
        LocalizationService.Current.Apply(this);
        _frameSourcePath = item.FilePath;
        _frameService = new PreviewFrameService(locator);
        _proxyService = new PreviewProxyService(locator);
        // This DispatcherTimer overload starts the timer at once, so the 100 ms playback tick runs
        // from construction; the three timers below set IsEnabled to false and stay idle until
        // started.
        _playbackTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, PlaybackTimer_Tick, Dispatcher);
        _previewDebounce = new DispatcherTimer(TimeSpan.FromMilliseconds(110), DispatcherPriority.Background, PreviewDebounce_Tick, Dispatcher) { IsEnabled = false };
        // The seek timer uses Input priority so scrub seeks are not starved by Background work
        // such as the preview debounce.
        _seekTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(70), DispatcherPriority.Input, SeekTimer_Tick, Dispatcher) { IsEnabled = false };
        _openWatchdog = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background, OpenWatchdog_Tick, Dispatcher) { IsEnabled = false };
        FileNameText.Text = item.FileName;
        MediaInfoText.Text = item.MediaSummary + "  •  " + item.DurationText;

        // Picks the rotation entry whose Tag matches the item's rotation by ordinal string
        // comparison; if none matches, SelectedIndex stays -1 and the next line falls back to the
        // first entry.
        foreach (var comboItem in RotationCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(comboItem.Tag?.ToString(), item.Rotation.ToString(), StringComparison.Ordinal))
            {
                RotationCombo.SelectedItem = comboItem;
            }
        }
        RotationCombo.SelectedIndex = Math.Max(0, RotationCombo.SelectedIndex);
        // Invariant culture keeps the crop fields free of locale-specific formatting.
        CropLeftText.Text = item.CropLeft.ToString(CultureInfo.InvariantCulture);
        CropTopText.Text = item.CropTop.ToString(CultureInfo.InvariantCulture);
        CropRightText.Text = item.CropRight.ToString(CultureInfo.InvariantCulture);
        CropBottomText.Text = item.CropBottom.ToString(CultureInfo.InvariantCulture);
        // Crop selection needs a video stream with a real frame size; a 1×1 or missing size leaves
        // both crop controls disabled.
        CropSelectButton.IsEnabled = item.HasVideo && item.Width > 1 && item.Height > 1;
        CropAspectCombo.IsEnabled = CropSelectButton.IsEnabled;
        // Raised only after the crop fields hold the item's values, so RefreshCropRatioButtons
        // sees the loaded state.
        _cropControlsReady = true;
        RefreshCropRatioButtons();
        BurnSubtitleCheck.IsChecked = item.BurnSubtitles;
        SubtitleText.Text = item.SubtitlePath ?? string.Empty;
        _subtitleLanguage = item.SubtitleLanguage;
        _subtitleTitle = item.SubtitleTitle;
        _subtitleDefault = item.SubtitleDefault;
        _subtitleForced = item.SubtitleForced;
        NormalizeAudioCheck.IsChecked = item.NormalizeAudio;
        RestoreAudioVolume(item.AudioGainDb, item.ProEditing.AudioMuted);
        AudioNoiseReductionCheck.IsChecked = item.AudioNoiseReduction;
        AudioCompressorCheck.IsChecked = item.AudioCompressor;
        DeinterlaceCheck.IsChecked = item.Deinterlace;
        DetelecineCheck.IsChecked = item.Detelecine;
        // Strengths are clamped to 0–3 before becoming a tag, e.g. a stored 5 selects the "3"
        // entry.
        SelectComboByTag(DenoiseCombo, Math.Clamp(item.DenoiseStrength, 0, 3).ToString());
        SelectComboByTag(DebandCombo, Math.Clamp(item.DebandStrength, 0, 3).ToString());
        SelectComboByTag(SharpenCombo, Math.Clamp(item.SharpenStrength, 0, 3).ToString());
        // The item stores factors and the sliders show percent: brightness 0.25 becomes 25, and
        // contrast 1.0 becomes 100 within the 10–300 range.
        BrightnessSlider.Value = Math.Clamp(item.Brightness * 100, -100, 100);
        ContrastSlider.Value = Math.Clamp(item.Contrast * 100, 10, 300);
        SaturationSlider.Value = Math.Clamp(item.Saturation * 100, 0, 300);
        GammaSlider.Value = Math.Clamp(item.Gamma * 100, 10, 300);
        HueSlider.Value = Math.Clamp(item.HueDegrees, -180, 180);
        FadeInSlider.Value = Math.Clamp(item.FadeInSeconds, 0, 10);
        FadeOutSlider.Value = Math.Clamp(item.FadeOutSeconds, 0, 10);
        GrayscaleCheck.IsChecked = item.Grayscale;
        _watermarkPath = item.WatermarkPath;
        _watermarkPlacement = item.WatermarkPlacement;
        _watermarkX = Math.Clamp(item.WatermarkX, 0, 1);
        _watermarkY = Math.Clamp(item.WatermarkY, 0, 1);
        WatermarkPathText.Text = item.WatermarkPath ?? string.Empty;
        EnableWatermarkCheck.IsChecked = item.HasWatermark;
        EnableWatermarkCheck.IsEnabled = item.HasVideo;
        WatermarkSizeSlider.Value = Math.Clamp(item.WatermarkScalePercent, 5, 50);
        WatermarkOpacitySlider.Value = Math.Clamp(item.WatermarkOpacityPercent, 10, 100);
        SelectWatermarkPlacement(item.WatermarkPlacement);
        // The watermark image is loaded only when the watermark is enabled and its file still
        // exists; otherwise the preview simply has no image.
        if (item.HasWatermark && File.Exists(item.WatermarkPath))
        {
            LoadWatermarkPreview(item.WatermarkPath!);
        }
        // Set after all watermark controls are filled, just before the first
        // UpdateWatermarkPreview call.
        _watermarkControlsReady = true;
        UpdateWatermarkPreview();
        const double minimumDuration = 0.001;
        // A zero-length or unknown duration becomes 0.001 s so the timeline maximum is never zero.
        var sourceSeconds = Math.Max(minimumDuration, item.Duration.TotalSeconds);
        var lower = Math.Clamp(item.TrimStart?.TotalSeconds ?? 0, 0, sourceSeconds);
        // Example on a 60 s source: TrimStart 30 and TrimEnd 20 give lower 30 and upper clamped up
        // to 30, an empty range rather than an inverted one; with no trims the range is 0–60.
        var upper = Math.Clamp(item.TrimEnd?.TotalSeconds ?? sourceSeconds, lower, sourceSeconds);
        Timeline.Maximum = sourceSeconds;
        // notify false, and the handlers are attached only afterwards, so loading the stored trim
        // does not count as an edit.
        Timeline.SetRange(lower, upper, lower, notify: false);
        Timeline.ValuesChanged += Timeline_ValuesChanged;
        Timeline.PositionDragStarted += Timeline_PositionDragStarted;
        Timeline.PositionDragCompleted += Timeline_PositionDragCompleted;
        // Records an undo state as a range drag begins, so the whole drag can be undone as one
        // step.
        Timeline.RangeDragStarted += (_, _) => RememberUndo();

        foreach (var segment in item.Segments)
        {
            _segments.Add(new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End });
        }

        SegmentList.ItemsSource = _segments;
        foreach (var chapter in item.Chapters)
        {
            _chapters.Add(chapter.Clone());
        }

        ChapterGrid.ItemsSource = _chapters;
        ApplyChapterLocalization();
        UpdateTimelineText();
        InitializeProEditingControls();
        // Passing true for handledEventsToo lets the dialog see mouse-downs that the tab's
        // controls have already handled.
        EditTabs.AddHandler(PreviewMouseDownEvent, new System.Windows.Input.MouseButtonEventHandler(EditorControl_PreviewMouseDown), true);
        // These window-level handlers catch value, toggle, selection, text, click and thumb-drag
        // events from every descendant, so new controls are tracked for undo without wiring each
        // one.
        AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(EditorValue_Changed), true);
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(EditorToggle_Changed), true);
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(EditorToggle_Changed), true);
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(EditorSelection_Changed), true);
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(EditorText_Changed), true);
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(EditorButton_Click), true);
        AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(ProAdjustmentDragStarted), true);
        AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(ProAdjustmentDragCompleted), true);
        // Baseline captured only after every control holds the item's values, so loading counts as
        // no change.
        _lastObservedState = CaptureEditorState();
        Loaded += EditMediaDialog_Loaded;
        PreviewKeyDown += EditMediaDialog_PreviewKeyDown;
        LocalizationService.Current.LanguageChanged += LocalizationService_LanguageChanged;
    }

    /// <summary>
    /// Each click adds 0.5× zoom, capped at 8×.
    /// </summary>
    private void EditorZoomIn_Click(object sender, RoutedEventArgs e) =>
        TimelineZoomSlider.Value = Math.Min(8.0, TimelineZoomSlider.Value + 0.5);

    private void UpdateTimelineZoom()
    {
        // Returns quietly while any of the three elements is not yet assigned.
        if (Timeline == null || TimelineScroll == null || TimelineZoomSlider == null)
        {
            return;
        }

        var viewport = TimelineScroll.ViewportWidth;
        // An unmeasured or infinite viewport falls back to the scroll viewer's actual width; if
        // that is also under 1 there is nothing to size against.
        if (viewport < 1 || double.IsInfinity(viewport))
        {
            viewport = TimelineScroll.ActualWidth;
        }

        if (viewport < 1)
        {
            return;
        }

        // Example: a 400 px viewport at 2× makes the timeline 800 px wide; at any zoom it stays at
        // least 260 px.
        Timeline.Width = Math.Max(260, viewport * TimelineZoomSlider.Value);
        TimelineZoomSlider.ToolTip = $"{TimelineZoomSlider.Value:0.0}×";
        if (Math.Abs(_previousTimelineZoom - TimelineZoomSlider.Value) > 0.001)
        {
            _previousTimelineZoom = TimelineZoomSlider.Value;
            // Keeps the playhead centred: position 30 of 60 on an 800 px timeline with a 400 px
            // viewport gives 400 − 200 = 200.
            var center = (Timeline.Position / Timeline.Maximum * Timeline.Width) - (viewport / 2);
            // Scrolling is deferred to Loaded priority so it runs after layout has applied the new
            // width; done at once, the old extent could clamp the offset.
            _ = Dispatcher.BeginInvoke(
                () => TimelineScroll.ScrollToHorizontalOffset(Math.Max(0, center)),
                DispatcherPriority.Loaded);
        }
    }

    private void ResetAdjustments_Click(object sender, RoutedEventArgs e)
    {
        // The undo state is taken before the flag is raised, so it holds the values from before
        // the reset.
        RememberUndo();
        _restoringEditorState = true;
        try
        {
            AutoWhiteBalanceCheck.IsChecked = AutoEnhanceCheck.IsChecked = AutoContrastCheck.IsChecked = false;
            BrightnessSlider.Value = 0;
            SaturationSlider.Value = GammaSlider.Value = ContrastSlider.Value = 100;
            // Zero for brightness, hue and fades and 100 for saturation, gamma and contrast are
            // the neutral slider values.
            HueSlider.Value = FadeInSlider.Value = FadeOutSlider.Value = 0;
        }
        finally
        {
            // Cleared in finally so a throwing setter cannot leave change tracking switched off;
            // the single ObserveEditorChange then records the whole reset at once.
            _restoringEditorState = false;
            ObserveEditorChange();
        }
    }

    private void ResetAllEdits_Click(object sender, RoutedEventArgs e)
    {
        // Crop mode is cancelled first so its pending selection is discarded rather than kept in
        // the restored state.
        if (_cropModeActive)
        {
            ExitCropMode(cancel: true);
        }

        Pause();
        _proAdjustmentGestureActive = false;
        RememberUndo();
        // Members not set here keep EditorState's defaults; Upper is set to the full length so the
        // trim range covers the whole source.
        RestoreEditorState(new EditorState
        {
            Upper = Timeline.Maximum,
            Contrast = 100,
            Saturation = 100,
            Gamma = 100,
            WatermarkSize = 20,
            WatermarkOpacity = 85,
            WatermarkX = 0.98,
            WatermarkY = 0.98,
            WatermarkPlacement = WatermarkPlacement.BottomRight
        });
        SetEditorLiveText(PeakNormalizeStatus, string.Empty);
        // After the restore the playhead goes back to the start and the player seeks there.
        SetTimelinePosition(0, seek: true);
        UpdateUndoButtons();
    }

    private void ResetCurrentPage_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        _restoringEditorState = true;
        try
        {
            // Snapshot of the pro options, so each case below can reset only its own page's fields
            // with a with-expression and keep the rest.
            var before = ReadProEditingOptions();
            // Tab indexes follow the tab order: crop and rotation, audio, watermark, effects,
            // chapters, adjustments, subtitles, segments; any other index changes nothing but
            // still runs the finally block.
            switch (EditTabs.SelectedIndex)
            {
                case 0:
                    if (_cropModeActive)
                    {
                        ExitCropMode(cancel: true);
                    }

                    SelectComboByTag(RotationCombo, "None");
                    SelectComboByTag(CropAspectCombo, "free");
                    MaintainCropAspectCheck.IsChecked = true;
                    CropLeftText.Text = CropTopText.Text = CropRightText.Text = CropBottomText.Text = "0";
                    // showErrors false, because the all-zero fields are a valid full-frame crop
                    // and need no message.
                    UpdateCropSelectionFromFields(showErrors: false);
                    break;
                case 1:
                    NormalizeAudioCheck.IsChecked = false;
                    PeakNormalizeCheck.IsChecked = false;
                    AudioNoiseReductionCheck.IsChecked = false;
                    AudioCompressorCheck.IsChecked = false;
                    RestoreAudioVolume(0, muted: false);
                    AudioNoiseStrengthSlider.Value = 12;
                    RestoreProEditingControls(before with
                    {
                        AudioMuted = false,
                        NormalizePeak = false,
                        PeakNormalizationGainDb = 0,
                        PeakAnalysisSourceKey = null,
                        AudioNoiseLevelDb = -30,
                        AudioNoiseReductionStrengthDb = 12
                    });
                    break;
                case 2:
                    EnableWatermarkCheck.IsChecked = false;
                    // Both the basic and the pro image watermark paths are cleared, so neither can
                    // bring the old image back.
                    _watermarkPath = _proImageWatermarkPath = null;
                    WatermarkPathText.Clear();
                    WatermarkPreviewImage.Source = null;
                    WatermarkSizeSlider.Value = 20;
                    WatermarkOpacitySlider.Value = 85;
                    _watermarkX = _watermarkY = 0.98;
                    _watermarkPlacement = WatermarkPlacement.BottomRight;
                    SelectWatermarkPlacement(_watermarkPlacement);
                    RestoreProEditingControls(before with
                    {
                        TextWatermarkEnabled = false,
                        ImageWatermarkPath = null,
                        WatermarkText = "Your text",
                        WatermarkFontFamily = "Segoe UI",
                        WatermarkFontSize = 48,
                        WatermarkTextColor = "#FFFFFF",
                        WatermarkOutlineColor = "#000000",
                        WatermarkOutlineWidth = 1,
                        WatermarkOutlineEnabled = true
                    });
                    UpdateWatermarkPreview();
                    break;
                case 3:
                    ResetEffects_Click(sender, e);
                    break;
                case 4:
                    _chapters.Clear();
                    break;
                case 5:
                    ResetAdjustments_Click(sender, e);
                    break;
                case 6:
                    SubtitleText.Clear();
                    BurnSubtitleCheck.IsChecked = false;
                    RestoreProEditingControls(before with
                    {
                        OverrideSubtitleStyle = false,
                        SubtitleStyle = new SubtitleStyle { FontFamily = "Segoe UI" },
                        SubtitleEncoding = "Auto",
                        SubtitleDelayMilliseconds = 0
                    });
                    break;
                case 7:
                    _segments.Clear();
                    SegmentList.SelectedIndex = -1;
                    // Resets the range to the whole source with the playhead at 0; notify false
                    // skips the range handler, which would otherwise push the range into a
                    // segment.
                    Timeline.SetRange(0, Timeline.Maximum, 0, notify: false);
                    RefreshSegments();
                    UpdateTimelineText();
                    break;
            }
        }
        finally
        {
            _restoringEditorState = false;
            // Runs for every tab, so the crop buttons, change tracking and pro preview follow
            // whatever the selected case did.
            RefreshCropRatioButtons();
            ObserveEditorChange();
            ScheduleProPreview();
        }
    }

    private async void EditMediaDialog_Loaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Current.Apply(this);
        ShowInitialThumbnail();
        // Audio-only items skip proxy preparation and open the original file directly, with the
        // no-video panel shown.
        if (!_item.HasVideo)
        {
            NoVideoPanel.Visibility = Visibility.Visible;
            ShowBusy("Opening audio preview");
            OpenMediaSource(new PreviewSource(_item.FilePath, false, "Audio preview"));
            return;
        }
        await PrepareAndOpenPreviewAsync(false);
    }

    private async Task PrepareAndOpenPreviewAsync(bool forceProxy)
    {
        // Returns at once while the window is closing, so no new player work starts.
        if (_isClosing) return;
        Pause();
        _mediaReady = false;
        PlayPauseButton.IsEnabled = false;
        ShowBusy(forceProxy ? "Optimizing preview for smooth playback" : "Checking preview compatibility");
        // Progress reports are dropped once closing begins.
        var progress = new Progress<PreviewPreparationProgress>(value => { if (!_isClosing) SetEditorPreparationProgress(value); });
        try
        {
            var source = await _proxyService.PrepareAsync(_item, progress, _lifetime.Token, forceProxy);
            if (_isClosing) return;
            _frameSourcePath = source.FilePath;
            _usingProxy = source.IsProxy;
            _previewDescription = source.IsProxy ? "Optimized preview" : _item.HasVideo ? "Native preview" : "Audio preview";
            OpenMediaSource(source);
        }
        catch (OperationCanceledException) when (_isClosing || _lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Any other failure falls back to still frames from the original file, not the proxy.
            _frameSourcePath = _item.FilePath;
            LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, "Preview playback could not start. A still-frame preview is available.");
            ActivateFramePreview("Frame preview — playback unavailable");
        }
    }

    private void OpenMediaSource(PreviewSource source)
    {
        try
        {
            // The watchdog is restarted for each open so a timeout belongs to the newest source;
            // the previous media is stopped and closed before the new Source is set.
            _openWatchdog.Stop();
            _mediaReady = false;
            PreviewMedia.Stop();
            PreviewMedia.Close();
            PreviewMedia.Source = new Uri(source.FilePath);
            PreviewMedia.Volume = 0.75;
            SetEditorLiveText(PreviewStatusText, source.IsProxy ? "Opening optimized preview" : "Opening preview");
            ShowBusy(source.IsProxy ? "Opening optimized preview" : "Opening preview");
            _openWatchdog.Start();
            // Keep rendering enabled while the player loads. WPF expects media to be
            // actively attempted before MediaOpened/NaturalVideoWidth are raised.
            PreviewMedia.Play();
        }
        catch (Exception)
        {
            LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, "Preview playback could not start. A still-frame preview is available.");
            // Only one forced-proxy attempt ever happens: _proxyRecoveryStarted is shared with
            // MediaFailed and the watchdog, and a proxy that also fails goes to frame preview.
            if (_item.HasVideo && !source.IsProxy && !_proxyRecoveryStarted)
            {
                _proxyRecoveryStarted = true;
                _ = PrepareAndOpenPreviewAsync(forceProxy: true);
            }
            else
            {
                ActivateFramePreview("Frame preview — playback unavailable");
            }
        }
    }

    private void PreviewMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        _openWatchdog.Stop();
        // Release the load-time play warm-up and render the first real frame.
        PreviewMedia.Pause();
        // From here on timeline moves seek the player instead of rendering still frames.
        _mediaReady = true;
        _stalledPlaybackTicks = 0;
        _lastPlaybackPosition = Timeline.Position;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewMedia.Visibility = Visibility.Visible;
        BusyOverlay.Visibility = Visibility.Collapsed;
        PlayPauseButton.IsEnabled = true;
        SetEditorLiveText(PreviewStatusText, _previewDescription);
        if (_proControlsReady && !_proClipMode)
        {
            ScheduleProPreview(false);
        }
        // Brings the player to wherever the playhead was moved while the media was still opening.
        SeekMediaImmediate(Timeline.Position);
        // A play request made before the media was ready is honoured once and then cleared.
        if (_playWhenOpened)
        {
            _playWhenOpened = false;
            StartPlayback();
        }
    }

    private async void PreviewMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _openWatchdog.Stop();
        LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, "Preview playback could not start. A still-frame preview is available.");
        if (_item.HasVideo && !_usingProxy && !_proxyRecoveryStarted)
        {
            _proxyRecoveryStarted = true;
            await PrepareAndOpenPreviewAsync(forceProxy: true);
            return;
        }
        ActivateFramePreview("Frame preview — playback unavailable");
    }

    /// <summary>
    /// In clip mode playback resumes at min(clip end, range end) and goes on while more than 0.05 s
    /// remains; e.g. clip end 12 with range end 20 plays on, but 19.97 only schedules a preview.
    /// Outside clip mode the playhead returns to the range start.
    /// </summary>
    private void PreviewMedia_MediaEnded(object sender, RoutedEventArgs e)
    { if (_proClipMode) { Pause(); var resumeAt = Math.Min(_proClipEnd, Timeline.UpperValue); Timeline.SetPosition(resumeAt, false); UpdateTimelineText(); if (resumeAt < Timeline.UpperValue - .05) PlayProPreviewAsync(); else ScheduleProPreview(false); } else { Pause(); SetTimelinePosition(Timeline.LowerValue, seek: true); } }

    private async void OpenWatchdog_Tick(object? sender, EventArgs e)
    {
        _openWatchdog.Stop();
        // Does nothing if the media opened in time or the window is closing.
        if (_mediaReady || _isClosing)
        {
            return;
        }
        // A player that has not opened after eight seconds gets the same one-time proxy retry as a
        // failed open, then frame preview.
        if (_item.HasVideo && !_usingProxy && !_proxyRecoveryStarted)
        {
            _proxyRecoveryStarted = true;
            await PrepareAndOpenPreviewAsync(forceProxy: true);
            return;
        }
        ActivateFramePreview("Frame preview — player timed out");
    }

    private void ActivateFramePreview(string status)
    {
        Pause();
        _openWatchdog.Stop();
        _mediaReady = false;
        // A failure while stopping the player is ignored, since the player is being abandoned
        // anyway.
        try { PreviewMedia.Stop(); } catch { }
        PreviewMedia.Visibility = Visibility.Collapsed;
        // The still image is shown only for video; audio items keep the no-video panel.
        PreviewImage.Visibility = _item.HasVideo ? Visibility.Visible : Visibility.Collapsed;
        BusyOverlay.Visibility = Visibility.Collapsed;
        PlayPauseButton.IsEnabled = false;
        SetEditorLiveText(PreviewStatusText, status);
        ScheduleFramePreview(immediate: true);
    }

    private void Timeline_ValuesChanged(object? sender, TimelineChangedEventArgs e)
    {
        UpdateTimelineText();
        if (e.Kind == TimelineChangeKind.Range)
        {
            // Range changes made while restoring state are ignored here, so an undo or reset does
            // not rewrite the selected segment.
            if (_restoringEditorState)
            {
                return;
            }

            // The selected segment follows the range handles, so dragging the range edits that
            // segment.
            if (SegmentList.SelectedItem is MediaSegment segment)
            {
                segment.Start = TimeSpan.FromSeconds(Timeline.LowerValue);
                segment.End = TimeSpan.FromSeconds(Timeline.UpperValue);
                SegmentList.Items.Refresh();
            }
            ObserveEditorChange();
            RefreshSegments();
            return;
        }
        // Moving the playhead by other means stops playback; a drag is left alone because the
        // drag-start handler has already paused.
        if (_isPlaying && !Timeline.IsPositionDragging)
        {
            Pause();
        }

        // The pro preview takes priority over seeking, then a direct player seek, then still-frame
        // rendering; during a drag seeks and frames are scheduled rather than done immediately.
        if (_proControlsReady)
        {
            ScheduleProPreview(false);
            return;
        }

        if (_mediaReady)
        {
            ScheduleSeek(Timeline.Position, immediate: !Timeline.IsPositionDragging);
            return;
        }

        ScheduleFramePreview(immediate: !Timeline.IsPositionDragging);
    }

    private void Timeline_PositionDragStarted(object? sender, EventArgs e)
    {
        // Remembers whether playback was running before this drag paused it.
        _resumeAfterScrub = _isPlaying;
        Pause();
        if (_mediaReady)
        {
            SetEditorLiveText(PreviewStatusText, "Seeking…");
        }
    }
}
