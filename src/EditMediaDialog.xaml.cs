/*
 * Handles the audio volume and noise-level inputs and the crop-ratio buttons of the media edit
 * dialog, and maps a crop rectangle drawn on the preview to source-pixel crop edges. The volume
 * slider works in percent, and converters translate that to and from decibel gain. Each text box
 * mirrors its slider, and a syncing flag stops the text box's own commit handler from reacting
 * while code writes the text. The crop handlers set the crop controls with _restoringEditorState
 * raised so those writes are not treated as separate edits. They then run the aspect selection
 * handler once and record a single editor change.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class EditMediaDialog : Window
{
    /// <summary>
    /// True only while RefreshAudioVolumeText writes the text box, so a commit fired by that write
    /// returns early instead of writing the slider back.
    /// </summary>
    private bool _syncingAudioVolume;
    private bool _syncingAudioNoiseLevel;
    /// <summary>
    /// Chooses whether the three ratio buttons show portrait or landscape ratios, and survives
    /// across refreshes so that free and 1:1 selections keep the last orientation.
    /// </summary>
    private bool _cropRatiosPortrait;
    private bool _proControlsReady;
    private bool _proClipMode;
    private bool _proPreviewPreparing;
    private double _proClipStart;
    private double _proClipEnd;
    private string? _proImageWatermarkPath;
    private DispatcherTimer? _proFrameDebounce;
    private CancellationTokenSource? _proRenderCancellation;
    private bool _proFramePending;
    private bool _proFrameRenderRunning;
    private long _proFrameGeneration;
    private long _proAppliedFrameCount;
    private bool _proAdjustmentGestureActive;
    private bool _syncingProPages;
    private bool _previewMuted;
    private readonly MediaItem _item;
    private readonly FfmpegLocator _locator;
    private bool _subtitleDefault;
    private bool _subtitleForced;
    private OwnedSubtitleCandidate? _pendingSubtitleCandidate;
    private readonly PreviewFrameService _frameService;
    private readonly PreviewProxyService _proxyService;
    private readonly DispatcherTimer _playbackTimer;
    private readonly DispatcherTimer _previewDebounce;
    private readonly DispatcherTimer _seekTimer;
    private readonly DispatcherTimer _openWatchdog;
    private bool _restoringEditorState;
    private EditorState _lastObservedState;
    private CancellationTokenSource? _previewCancellation;
    private bool _mediaReady;
    private bool _isPlaying;
    private bool _usingProxy;
    private bool _proxyRecoveryStarted;
    private bool _resumeAfterScrub;
    private bool _playWhenOpened;
    private bool _isClosing;
    private double? _pendingSeek;
    private double _lastPlaybackPosition;
    private int _stalledPlaybackTicks;
    private string? _frameSourcePath;
    private string? _watermarkPath;
    private bool _watermarkControlsReady;
    private bool _suppressWatermarkPositionChange;
    private bool _isDraggingWatermark;
    private Point _watermarkDragOffset;
    private bool _cropModeActive;
    private bool _isDraggingCrop;
    private CropDragMode _cropDragMode;
    private Point _cropDragStart;
    private Rect _cropDragStartRect;
    private Rect _cropSelection;
    private (int CropLeft, int CropTop, int CropRight, int CropBottom) _cropBeforeMode;
    private bool _cropControlsReady;

    /// <summary>
    /// Converts slider percent to gain: 50% gives 20·log10(0.5) ≈ -6.02 dB and 200% gives ≈ +6.02
    /// dB. Zero or negative returns 0 dB instead of negative infinity, so silence must be carried
    /// by the separate muted flag.
    /// </summary>
    private static double VolumePercentToGainDb(double percent) =>
        percent <= 0 ? 0 : 20 * Math.Log10(percent / 100);

    /// <summary>
    /// Inverse of VolumePercentToGainDb, so -6.02 dB gives ≈ 50% and 0 dB gives 100%.
    /// </summary>
    private static double GainDbToVolumePercent(double gainDb) =>
        100 * Math.Pow(10, gainDb / 20);

    /// <summary>
    /// Keeps the gain within -60 to +20 dB. The default 400% maximum is ≈ +12.04 dB, so only a
    /// raised maximum can reach the upper clamp.
    /// </summary>
    private double ReadAudioGainDb() => Math.Clamp(
        VolumePercentToGainDb(AudioVolumeSlider.Value),
        -60, 20);

    private void RestoreAudioVolume(double gainDb, bool muted)
    {
        // Muted shows 0%. A stored gain above 400% raises the slider maximum, so the slider does
        // not clip the value: +20 dB gives 1000%, and the maximum becomes 1000.
        double percent = muted ? 0 : GainDbToVolumePercent(gainDb);
        AudioVolumeSlider.Maximum = Math.Max(400, Math.Ceiling(percent));
        AudioVolumeSlider.Value = percent;
        RefreshAudioVolumeText();
    }

    private void RefreshAudioVolumeText()
    {
        // Slider changes can fire while the window is still being built and before both controls
        // exist.
        if (AudioVolumeText == null || AudioVolumeSlider == null) return;
        _syncingAudioVolume = true;
        try
        {
            AudioVolumeText.Text = AudioVolumeSlider.Value.ToString("0.##", CultureInfo.CurrentCulture);
        }
        finally
        {
            _syncingAudioVolume = false;
        }
    }

    private void AudioVolumeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => RefreshAudioVolumeText();

    private void AudioVolumeText_Commit(object sender, RoutedEventArgs e)
    {
        if (_syncingAudioVolume) return;
        // Strips a trailing percent sign, so "150 %" parses as 150.
        string text = AudioVolumeText.Text.Trim().TrimEnd('%').Trim();
        // Tries the current culture first and then the invariant one, so "1.5" still parses in a
        // comma-decimal locale. Unparsable or infinite input leaves the slider unchanged. A
        // positive value below 0.1 is raised to 0.1, so only zero or a negative value sets 0%.
        if ((double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ||
             double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
            double.IsFinite(value))
            AudioVolumeSlider.Value = value <= 0 ? 0 : Math.Clamp(value, 0.1, AudioVolumeSlider.Maximum);
        // Always rewrites the text from the slider, so rejected or clamped input is replaced by
        // the value that actually applies.
        RefreshAudioVolumeText();
    }

    private void AudioVolumeText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AudioVolumeText_Commit(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key is not (Key.Up or Key.Down)) return;
        // Commits typed text first, so Up and Down step from what the user typed rather than from
        // the old slider value.
        AudioVolumeText_Commit(sender, e);
        AudioVolumeSlider.Value = Math.Clamp(
            AudioVolumeSlider.Value + (e.Key == Key.Up ? 1 : -1), 0, AudioVolumeSlider.Maximum);
        e.Handled = true;
    }

    private void AudioVolumeStep_Click(object sender, RoutedEventArgs e)
    {
        AudioVolumeText_Commit(sender, e);
        // Only a button tagged "-1" steps down; any other sender steps up.
        int direction = sender is Button { Tag: "-1" } ? -1 : 1;
        // Rounds before stepping, so 37.4% goes to 38% on up and to 36% on down, landing on whole
        // numbers.
        AudioVolumeSlider.Value = Math.Clamp(
            Math.Round(AudioVolumeSlider.Value) + direction, 0, AudioVolumeSlider.Maximum);
    }

    private void AudioNoiseLevelSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (AudioNoiseLevelText == null || AudioNoiseLevelSlider == null) return;
        _syncingAudioNoiseLevel = true;
        try
        {
            AudioNoiseLevelText.Text =
                AudioNoiseLevelSlider.Value.ToString("0.##", CultureInfo.CurrentCulture);
        }
        finally
        {
            _syncingAudioNoiseLevel = false;
        }
    }

    private void AudioNoiseLevelText_Commit(object sender, RoutedEventArgs e)
    {
        // Same parse path as the volume box, but the level is clamped to the slider minimum and a
        // fixed upper bound of 0.
        if (_syncingAudioNoiseLevel) return;
        string text = AudioNoiseLevelText.Text.Trim();
        if ((double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ||
             double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
            double.IsFinite(value))
            AudioNoiseLevelSlider.Value = Math.Clamp(
                value, AudioNoiseLevelSlider.Minimum, 0);
        // Calls the changed handler directly, because setting an unchanged value raises no event
        // and the text would otherwise keep rejected input.
        AudioNoiseLevelSlider_Changed(sender, new RoutedPropertyChangedEventArgs<double>(
            AudioNoiseLevelSlider.Value, AudioNoiseLevelSlider.Value));
    }

    private void AudioNoiseLevelText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AudioNoiseLevelText_Commit(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key is not (Key.Up or Key.Down)) return;
        AudioNoiseLevelText_Commit(sender, e);
        AudioNoiseLevelSlider.Value = Math.Clamp(
            AudioNoiseLevelSlider.Value + (e.Key == Key.Up ? 1 : -1),
            AudioNoiseLevelSlider.Minimum, 0);
        e.Handled = true;
    }

    private void AudioNoiseLevelStep_Click(object sender, RoutedEventArgs e)
    {
        AudioNoiseLevelText_Commit(sender, e);
        int direction = sender is Button { Tag: "-1" } ? -1 : 1;
        AudioNoiseLevelSlider.Value = Math.Clamp(
            Math.Round(AudioNoiseLevelSlider.Value) + direction,
            AudioNoiseLevelSlider.Minimum, 0);
    }

    private void RefreshCropRatioButtons()
    {
        if (CropRatioFirstButton == null) return;

        string tag = (CropAspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "free";
        // Preferred orientation = the ratio's own orientation: 9:16 / 3:4 / 2:3
        // are portrait at rest and 16:9 / 4:3 / 3:2 landscape, so a clean click
        // never jumps the frame between portrait and landscape. The 1:1
        // Orientation button is the explicit way to swap; free / original
        // ratios have no orientation of their own and follow the video.
        if (tag is "9:16" or "3:4" or "2:3") _cropRatiosPortrait = true;
        else if (tag is "16:9" or "4:3" or "3:2") _cropRatiosPortrait = false;
        else if (tag is "free" or "original") _cropRatiosPortrait = _item.Height > _item.Width;
        else if (tag == "original-rotated") _cropRatiosPortrait = _item.Width > _item.Height;
        bool portrait = _cropRatiosPortrait;
        string[] ratios = portrait
            ? ["9:16", "3:4", "2:3", "1:1"]
            : ["16:9", "4:3", "3:2", "1:1"];
        var buttons = new[] { CropRatioFirstButton, CropRatioSecondButton, CropRatioThirdButton, CropRatioSquareButton };

        // Setting Tag, content and IsChecked can fire the crop handlers. The flag marks those as
        // restoring, and it is put back to its previous value rather than false so that an outer
        // restore stays intact.
        bool restoring = _restoringEditorState;
        _restoringEditorState = true;
        try
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Tag = ratios[i];
                LocalizationService.Current.SetLocalizedContent(buttons[i], ratios[i]);
                buttons[i].IsChecked = tag == ratios[i];
            }
            // The original button stays checked for free, original and original-rotated, since
            // none of them has a fixed ratio button.
            CropRatioOriginalButton.IsChecked = tag is "free" or "original" or "original-rotated";
            IconAssist.SetName(CropOrientationButton,
                portrait ? "rectangle-horizontal" : "rectangle-vertical");
        }
        finally
        {
            _restoringEditorState = restoring;
        }
    }

    private void CropRatio_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string ratio }) return;
        bool restoring = _restoringEditorState;
        // Undo is captured before any control changes, so undo returns to the crop as it was
        // before the click.
        RememberUndo();
        _restoringEditorState = true;
        try
        {
            MaintainCropAspectCheck.IsChecked = true;
            SelectComboByTag(CropAspectCombo, ratio);
        }
        finally
        {
            _restoringEditorState = restoring;
        }
        // Runs once with empty change lists after the flag is restored, so the aspect change
        // applies as a normal edit and is not skipped as restoring.
        CropAspectCombo_SelectionChanged(CropAspectCombo, new SelectionChangedEventArgs(
            Selector.SelectionChangedEvent, Array.Empty<object>(), Array.Empty<object>()));
        // Skipped when an outer caller is already restoring state, so no editor change is recorded
        // during a restore.
        if (!restoring) ObserveEditorChange();
    }

    private void CropOrientation_Click(object sender, RoutedEventArgs e)
    {
        if (!_cropControlsReady || !_item.HasVideo) return;
        RememberUndo();
        string? ratio = (CropAspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // 1:1 has no rotated counterpart, so the only effect is flipping which ratio set the
        // buttons show.
        if (ratio == "1:1") _cropRatiosPortrait = !_cropRatiosPortrait;
        // Fixed ratios swap with their transpose. Original-rotated returns to original, and free
        // or original goes to original-rotated.
        string target = ratio switch
        {
            "16:9" => "9:16",
            "9:16" => "16:9",
            "4:3" => "3:4",
            "3:4" => "4:3",
            "3:2" => "2:3",
            "2:3" => "3:2",
            "1:1" => "1:1",
            "original-rotated" => "original",
            _ => "original-rotated"
        };
        bool restoring = _restoringEditorState;
        _restoringEditorState = true;
        try
        {
            MaintainCropAspectCheck.IsChecked = true;
            SelectComboByTag(CropAspectCombo, target);
        }
        finally
        {
            _restoringEditorState = restoring;
        }
        CropAspectCombo_SelectionChanged(CropAspectCombo, new SelectionChangedEventArgs(
            Selector.SelectionChangedEvent, Array.Empty<object>(), Array.Empty<object>()));
        if (!restoring) ObserveEditorChange();
    }

    /// <summary>
    /// Returns null when aspect is not kept. The selected ratio takes precedence. Otherwise it uses
    /// the frame at drag start so the ratio does not drift while resizing, and then falls back to
    /// the video's own ratio, or null if its size is unknown.
    /// </summary>
    private double? GetActiveCropDragAspect()
    {
        if (MaintainCropAspectCheck.IsChecked != true) return null;

        if (GetSelectedCropAspect() is { } selectedAspect) return selectedAspect;

        Rect frame = _isDraggingCrop ? _cropDragStartRect : _cropSelection;
        if (!frame.IsEmpty && frame.Height > 0.001) return frame.Width / frame.Height;
        return _item.Width > 0 && _item.Height > 0 ? (double)_item.Width / _item.Height : null;
    }

    private static (int CropLeft, int CropTop, int CropRight, int CropBottom) CalculateAspectCropEdges(
        Rect frame,
        Rect selection,
        int sourceWidth,
        int sourceHeight)
    {
        // Each source dimension needs at least 2 pixels, so that a crop of the minimum 2-pixel
        // width fits.
        if (frame.IsEmpty || selection.IsEmpty || sourceWidth < 2 || sourceHeight < 2) return (0, 0, 0, 0);

        // Clips the selection to the displayed frame. A selection lying fully outside it yields no
        // crop.
        selection.Intersect(frame);
        if (selection.IsEmpty) return (0, 0, 0, 0);

        // Rounds the limits down to even, so a source 1921 wide allows crops up to 1920.
        int maximumWidth = (sourceWidth / 2) * 2;
        int maximumHeight = (sourceHeight / 2) * 2;
        // Worked numbers: a 960×540 frame at the origin over a 1920×1080 source, with a selection
        // of 480×270 at (240,135). This gives a crop of 960×540 centred at (960,540), so cropLeft
        // = 480 and cropTop = 270, each within its bound of 960 and 540.
        int cropWidth = SnapEven(selection.Width / frame.Width * sourceWidth, 2, maximumWidth);
        int cropHeight = SnapEven(selection.Height / frame.Height * sourceHeight, 2, maximumHeight);
        double centerX = (selection.Left + selection.Width / 2 - frame.Left) / frame.Width * sourceWidth;
        double centerY = (selection.Top + selection.Height / 2 - frame.Top) / frame.Height * sourceHeight;
        int cropLeft = SnapEven(
            centerX - cropWidth / 2d,
            0,
            ((sourceWidth - cropWidth) / 2) * 2);
        int cropTop = SnapEven(
            centerY - cropHeight / 2d,
            0,
            ((sourceHeight - cropHeight) / 2) * 2);

        // Right and bottom are the remainders, so left + width + right always equals the source
        // size. In the example this gives (480, 270, 480, 270).
        return (
            cropLeft,
            cropTop,
            sourceWidth - cropLeft - cropWidth,
            sourceHeight - cropTop - cropHeight
        );
    }
}
