/*
 * Drives the editor's timeline, preview, trim ranges, keep segments, keyboard shortcuts and undo
 * history. A playhead change goes to one of three preview paths, checked in this order: the pro
 * preview when `_proControlsReady` is set, a direct seek of `PreviewMedia` when `_mediaReady` is
 * set, or a single extracted frame otherwise. Playback runs on `_playbackTimer`, which mirrors the
 * player position onto the timeline and falls back to a proxy preview when progress stalls.
 * Segment commands edit `_segments` and then call `RefreshSegments` to redraw the list and
 * summary. Undo works on whole `EditorState` snapshots: `RememberUndo` records one before an
 * explicit action, and `ObserveEditorChangeCore` pushes `_lastObservedState` after a change.
 */
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace FreeVideoConverter;

public partial class EditMediaDialog
{
    /// <summary>
    /// With pro controls the pro preview is the only path, and `_resumeAfterScrub` is cleared
    /// before the await. Otherwise the player seeks, or a frame is fetched at once, and playback
    /// resumes only if the scrub interrupted it. The flag is cleared on every path.
    /// </summary>
    private async void Timeline_PositionDragCompleted(object sender, EventArgs e)
    {
        if (_proControlsReady)
        {
            var resume = _resumeAfterScrub;
            _resumeAfterScrub = false;
            if (resume) await PlayProPreviewAsync(); else ScheduleProPreview(false);
            return;
        }
        if (_mediaReady)
        {
            SeekMediaImmediate(Timeline.Position);
        }
        else
        {
            ScheduleFramePreview(immediate: true);
        }

        if (_resumeAfterScrub && _mediaReady)
        {
            StartPlayback();
        }
        _resumeAfterScrub = false;
    }

    private void UpdateTimelineText()
    {
        // Raising `_restoringEditorState` makes `ObserveEditorChangeCore` and `RememberUndo`
        // ignore these text updates made by code. The previous value is restored rather than
        // false, so an outer restore stays in effect.
        var wasRestoring = _restoringEditorState;
        _restoringEditorState = true;
        try
        {
            StartText.Text = FormatTime(TimeSpan.FromSeconds(Timeline.LowerValue));
            EndText.Text = FormatTime(TimeSpan.FromSeconds(Timeline.UpperValue));
        }
        finally
        {
            _restoringEditorState = wasRestoring;
        }
        CurrentTimeText.Text = FormatTime(TimeSpan.FromSeconds(Timeline.Position));
        TotalTimeText.Text = FormatTime(_item.Duration);
        PreviewPositionOverlay.Text = CurrentTimeText.Text;
        // The segment total sums ticks, so segments of 2 s and 3.5 s are reported together as 5.5
        // s.
        if (_segments.Count > 0)
        {
            RangeSummaryText.Text = T("{0} keep segment(s) — {1} total",
                _segments.Count,
                FormatTime(TimeSpan.FromTicks(_segments.Sum(segment => segment.Duration.Ticks))));
        }
        else
        {
            // Clamped at zero so an inverted range never shows a negative length.
            var keep = Math.Max(0, Timeline.UpperValue - Timeline.LowerValue);
            RangeSummaryText.Text = T("Keeping {0}  •  {1} to {2}", FormatTime(TimeSpan.FromSeconds(keep)),
                FormatTime(TimeSpan.FromSeconds(Timeline.LowerValue)),
                FormatTime(TimeSpan.FromSeconds(Timeline.UpperValue)));
        }
    }

    /// <summary>
    /// Only the latest target is kept in `_pendingSeek`. A running timer is not restarted, so a
    /// drag seeks at most once per timer interval instead of waiting for the drag to stop. An
    /// immediate request cancels the timer and seeks now.
    /// </summary>
    private void ScheduleSeek(double seconds, bool immediate)
    {
        if (!_mediaReady) return;
        _pendingSeek = seconds;
        if (immediate)
        {
            _seekTimer.Stop();
            ApplyPendingSeek();
        }
        else if (!_seekTimer.IsEnabled)
        {
            _seekTimer.Start();
        }
    }

    private void SeekTimer_Tick(object sender, EventArgs e)
    {
        _seekTimer.Stop();
        ApplyPendingSeek();
    }

    private void ApplyPendingSeek()
    {
        // Clearing the pending value before seeking makes a later tick with nothing queued a
        // no-op.
        if (_pendingSeek is not double seconds || !_mediaReady) return;
        _pendingSeek = null;
        SeekMediaImmediate(seconds);
    }

    private void SeekMediaImmediate(double seconds)
    {
        if (!_mediaReady) return;
        try
        {
            // In pro clip mode the player holds a rendered clip that starts at `_proClipStart`, so
            // timeline seconds become clip offsets. For example, a clip start of 12 and a seek to
            // 15 set the player to 3 s. A target outside the clip asks for a new pro preview
            // instead.
            if (_proClipMode)
            {
                if (seconds < _proClipStart || seconds >= _proClipEnd) { ScheduleProPreview(false); return; }
                PreviewMedia.Position = TimeSpan.FromSeconds(Math.Clamp(seconds - _proClipStart, 0, 8));
            }
            else PreviewMedia.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Timeline.Maximum));
            // The stall detector in `PlaybackTimer_Tick` is reset so the jump is not counted as
            // stalled or as progress.
            _lastPlaybackPosition = seconds;
            _stalledPlaybackTicks = 0;
            SetEditorLiveText(PreviewStatusText, Timeline.IsPositionDragging ? "Seeking…" : _previewDescription);
        }
        catch
        {
            // The first seek failure on the original source switches, once, to a proxy preview.
            // Any later failure falls back to still frames.
            if (!_usingProxy && !_proxyRecoveryStarted)
            {
                _proxyRecoveryStarted = true;
                _ = PrepareAndOpenPreviewAsync(forceProxy: true);
            }
            else
            {
                ActivateFramePreview("Frame preview — seek unavailable");
            }
        }
    }

    private void ScheduleFramePreview(bool immediate = false)
    {
        // Audio-only items have no frames to extract. Stopping the debounce first means only the
        // last request in a burst loads.
        if (!_item.HasVideo) return;
        _previewDebounce.Stop();
        if (immediate) _ = LoadFramePreviewAsync();
        else _previewDebounce.Start();
    }

    private async void PreviewDebounce_Tick(object sender, EventArgs e)
    {
        _previewDebounce.Stop();
        await LoadFramePreviewAsync();
    }

    private async Task LoadFramePreviewAsync()
    {
        // Cancelling the previous request stops an out-of-date extraction. The new source is
        // linked to `_lifetime`, so closing the dialog also cancels it.
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var requestedPosition = Timeline.Position;

        try
        {
            if (!_mediaReady) SetEditorLiveText(PreviewStatusText, "Loading frame…");
            var frame = await _frameService.ExtractAsync(_frameSourcePath, TimeSpan.FromSeconds(requestedPosition), _previewCancellation.Token);
            // The frame is dropped if the dialog is closing or the playhead moved more than 0.05 s
            // while it was extracted. This stops a slow result from overwriting a newer position.
            if (_isClosing || Math.Abs(Timeline.Position - requestedPosition) > 0.05) return;
            PreviewImage.Source = LoadBitmap(frame);
            // While the media player is ready, the frame only refreshes the image source and does
            // not take over visibility or status.
            if (!_mediaReady)
            {
                PreviewImage.Visibility = Visibility.Visible;
                SetEditorLiveText(PreviewStatusText, "Frame preview");
            }
        }
        catch (OperationCanceledException)
        {
            // A newer slider position started.
        }
        catch (Exception)
        {
            // Errors are shown only when no player preview exists, because then the frame is the
            // only preview.
            if (!_mediaReady)
            {
                SetEditorLiveText(PreviewStatusText, "Preview unavailable");
                LocalizationService.Current.SetLocalizedToolTip(PreviewStatusText, "A preview frame could not be created.");
            }
        }
    }

    private async void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        // The pro preview pauses, then schedules a fresh pro render so the still matches the
        // paused position.
        if (_proControlsReady)
        {
            if (_isPlaying) { Pause(); ScheduleProPreview(false); }
            else await PlayProPreviewAsync();
            return;
        }
        if (!_mediaReady) return;
        if (_isPlaying) { Pause(); return; }

        // A playhead outside the half-open range [LowerValue, UpperValue) restarts from the range
        // start. With a range of 10–20 and the playhead at 20, playback begins at 10.
        if (Timeline.Position < Timeline.LowerValue || Timeline.Position >= Timeline.UpperValue)
        {
            SetTimelinePosition(Timeline.LowerValue, seek: true);
        }
        StartPlayback();
    }

    private void StartPlayback()
    {
        if (!_mediaReady) return;
        _isPlaying = true;
        _stalledPlaybackTicks = 0;
        // The stall baseline is stored in timeline seconds, which adds the clip start in pro clip
        // mode. This keeps it comparable with what `PlaybackTimer_Tick` computes.
        _lastPlaybackPosition = PreviewMedia.Position.TotalSeconds + (_proClipMode ? _proClipStart : 0); PreviewImage.Visibility = Visibility.Hidden;
        PreviewMedia.Visibility = Visibility.Visible;
        IconAssist.SetName(PlayPauseButton, "pause");
        SetEditorLiveText(PreviewStatusText, _previewDescription);
        PreviewMedia.Play();
        _playbackTimer.Start();
    }

    private void Pause()
    {
        _isPlaying = false;
        IconAssist.SetName(PlayPauseButton, "play");
        _playbackTimer.Stop();
        if (_mediaReady)
        {
            // Failures from the player while pausing are ignored, and the button and timer state
            // are updated either way.
            try { PreviewMedia.Pause(); } catch { }
        }
    }

    private void PlaybackTimer_Tick(object sender, EventArgs e)
    {
        if (!_mediaReady || !_isPlaying) return;
        var position = PreviewMedia.Position.TotalSeconds + (_proClipMode ? _proClipStart : 0);
        // Playback stops 10 ms before the range end and rewinds to the range start.
        if (position >= Timeline.UpperValue - 0.01)
        {
            Pause();
            SetTimelinePosition(Timeline.LowerValue, seek: true);
            return;
        }

        // The false argument appears to move the playhead without raising the change that would
        // trigger another seek.
        Timeline.SetPosition(position, false);
        UpdateTimelineText();

        // Progress of more than 15 ms since the baseline counts as healthy playback and resets the
        // stall counter.
        if (position > _lastPlaybackPosition + 0.015)
        {
            _lastPlaybackPosition = position;
            _stalledPlaybackTicks = 0;
            return;
        }

        _stalledPlaybackTicks++;
        // It takes 30 ticks in a row without progress, on an item with video, before recovery
        // starts.
        if (_stalledPlaybackTicks < 30 || !_item.HasVideo) return;

        _stalledPlaybackTicks = 0;
        // The first stall switches to a proxy and sets `_playWhenOpened` so playback resumes once
        // the proxy opens. Later stalls only report buffering.
        if (!_usingProxy && !_proxyRecoveryStarted)
        {
            _proxyRecoveryStarted = true;
            _playWhenOpened = true;
            Pause();
            _ = PrepareAndOpenPreviewAsync(forceProxy: true);
        }
        else
        {
            SetEditorLiveText(PreviewStatusText, "Preview is buffering…");
        }
    }

    /// <summary>
    /// Moves the playhead quietly, then seeks through the same pro, player and frame priority used
    /// elsewhere.
    /// </summary>
    private void SetTimelinePosition(double value, bool seek)
    {
        Timeline.SetPosition(value, false);
        UpdateTimelineText();
        if (seek && _proControlsReady) ScheduleProPreview(false);
        else if (seek && _mediaReady) SeekMediaImmediate(Timeline.Position);
        else if (seek) ScheduleFramePreview(immediate: true);
    }

    private void StepBack_Click(object sender, RoutedEventArgs e)
    {
        // Pausing first stops the playback timer from overwriting the stepped position on its next
        // tick.
        Pause();
        Timeline.Position -= 1;
    }

    private void StepForward_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        Timeline.Position += 1;
    }

    private void FrameBack_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        Timeline.Position -= FrameDuration;
    }

    private void FrameForward_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        Timeline.Position += FrameDuration;
    }

    private void SetStart_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        // The start stays at least 0.05 s before the end. With the playhead at 30 and the end at
        // 20, the start becomes 19.95.
        Timeline.LowerValue = Math.Min(Timeline.Position, Timeline.UpperValue - 0.05);
    }

    private void SetEnd_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        // The end stays at least 0.05 s after the start, mirroring `SetStart_Click`.
        Timeline.UpperValue = Math.Max(Timeline.Position, Timeline.LowerValue + 0.05);
    }

    private void ResetRange_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        Timeline.SetRange(0, Timeline.Maximum, 0);
        SetTimelinePosition(0, seek: true);
    }

    /// <summary>
    /// Falls back to 30 fps when the rate is unknown and limits the rate to 1–240. So 25 fps gives
    /// 0.04 s, and a rate of 0 gives about 0.0333 s.
    /// </summary>
    private double FrameDuration => 1.0 / Math.Clamp(_item.FrameRate > 0 ? _item.FrameRate : 30, 1, 240);

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        var start = TimeSpan.FromSeconds(Timeline.LowerValue);
        var end = TimeSpan.FromSeconds(Timeline.UpperValue);
        // Ranges shorter than 50 ms are not added.
        if (end - start < TimeSpan.FromMilliseconds(50)) return;

        var segment = new MediaSegment
        {
            Name = $"{T("Segment")} {_segments.Count + 1}",
            Start = start,
            End = end
        };
        _segments.Add(segment);
        SegmentList.SelectedItem = segment;
        RefreshSegments();
    }

    private void SplitSegment_Click(object sender, RoutedEventArgs e)
    {
        // With no segment selected, the current trim range is split instead of a list entry.
        var selected = SegmentList.SelectedItem as MediaSegment;
        var segmentStart = selected?.Start ?? TimeSpan.FromSeconds(Timeline.LowerValue);
        var segmentEnd = selected?.End ?? TimeSpan.FromSeconds(Timeline.UpperValue);
        var splitAt = TimeSpan.FromSeconds(Timeline.Position);
        // The split point must lie more than 50 ms inside both ends, so neither part becomes too
        // short to keep.
        if (splitAt <= segmentStart + TimeSpan.FromMilliseconds(50) ||
            splitAt >= segmentEnd - TimeSpan.FromMilliseconds(50))
        {
            MessageBox.Show(this,
                T("Move the playhead inside the selected segment before splitting."),
                T("Split segment"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        RememberUndo();
        // The selected segment is replaced in place by its two halves. With no selection, both
        // halves are appended. For example, splitting 10–20 at index 0 with the playhead at 14
        // gives "Segment 1A" 10–14 and "Segment 1B" 14–20, and the B half is selected.
        var index = selected is null ? _segments.Count : _segments.IndexOf(selected);
        if (selected is not null) _segments.RemoveAt(index);
        _segments.Insert(index, new MediaSegment
        {
            Name = $"{T("Segment")} {index + 1}A",
            Start = segmentStart,
            End = splitAt
        });
        _segments.Insert(index + 1, new MediaSegment
        {
            Name = $"{T("Segment")} {index + 1}B",
            Start = splitAt,
            End = segmentEnd
        });
        SegmentList.SelectedIndex = index + 1;
        RefreshSegments();
    }

    private void InvertSegments_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        // An empty segment list is treated as one segment spanning the current trim range.
        var sorted = (_segments.Count == 0
            ? [new MediaSegment { Start = TimeSpan.FromSeconds(Timeline.LowerValue), End = TimeSpan.FromSeconds(Timeline.UpperValue) }]
            : _segments.OrderBy(x => x.Start).ToList());
        var inverted = new List<MediaSegment>();
        var cursor = TimeSpan.Zero;
        // A sweep in start order moves `cursor` to the furthest end seen so far. Gaps of at least
        // 50 ms become keep segments. A start before the cursor is raised to it, so overlaps
        // create no gap. With a 60 s file and segments 10–20 and 15–30, the result is 0–10 and
        // 30–60.
        foreach (var segment in sorted)
        {
            var start = segment.Start < cursor ? cursor : segment.Start;
            if (start - cursor >= TimeSpan.FromMilliseconds(50))
            {
                inverted.Add(new MediaSegment { Start = cursor, End = start });
            }
            if (segment.End > cursor) cursor = segment.End;
        }
        // The tail after the last covered time is kept when it is at least 50 ms long.
        if (_item.Duration - cursor >= TimeSpan.FromMilliseconds(50))
        {
            inverted.Add(new MediaSegment { Start = cursor, End = _item.Duration });
        }

        // When the ranges cover everything, the existing segments are left untouched.
        if (inverted.Count == 0)
        {
            MessageBox.Show(this,
                T("There is no footage outside the selected ranges to keep. The current selection has been preserved."),
                T("Keep inverse"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _segments.Clear();
        // The new segments are renumbered from 1 in time order.
        for (var i = 0; i < inverted.Count; i++)
        {
            inverted[i].Name = $"{T("Segment")} {i + 1}";
            _segments.Add(inverted[i]);
        }
        SegmentList.SelectedIndex = _segments.Count > 0 ? 0 : -1;
        RefreshSegments();
    }

    private void DeleteSegment_Click(object sender, RoutedEventArgs e)
    {
        if (SegmentList.SelectedItem is not MediaSegment segment) return;
        RememberUndo();
        var index = _segments.IndexOf(segment);
        _segments.Remove(segment);
        // Selection moves to the segment now at the deleted index, or to the new last segment.
        SegmentList.SelectedIndex = _segments.Count == 0 ? -1 : Math.Min(index, _segments.Count - 1);
        RefreshSegments();
    }

    private void MoveSegmentUp_Click(object sender, RoutedEventArgs e)
    {
        MoveSegment(-1);
    }

    private void MoveSegmentDown_Click(object sender, RoutedEventArgs e)
    {
        MoveSegment(1);
    }

    private void MoveSegment(int offset)
    {
        if (SegmentList.SelectedItem is not MediaSegment segment) return;
        var oldIndex = _segments.IndexOf(segment);
        // Clamping turns a move past either end into a no-op, which returns before any undo state
        // is recorded.
        var newIndex = Math.Clamp(oldIndex + offset, 0, _segments.Count - 1);
        if (oldIndex == newIndex) return;
        RememberUndo();
        _segments.Move(oldIndex, newIndex);
        SegmentList.SelectedItem = segment;
        RefreshSegments();
    }

    private void SegmentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SegmentList.SelectedItem is not MediaSegment segment) return;
        // The segment is loaded into the trim range without notification, and the playhead moves
        // to its start.
        Timeline.SetRange(segment.Start.TotalSeconds, segment.End.TotalSeconds, segment.Start.TotalSeconds, notify: false);
        SetTimelinePosition(segment.Start.TotalSeconds, seek: true);
        // Updating the baseline stops this selection-driven range change from being recorded later
        // as a user edit.
        if (!_restoringEditorState) _lastObservedState = CaptureEditorState();
    }

    private void RefreshSegments()
    {
        // `Items.Refresh` is called to redisplay names and times, whatever else the list updates
        // on its own.
        SegmentList.Items.Refresh();
        RangeSummaryText.Text = _segments.Count == 0
            ? T("No segment list — the selected range will be exported")
            : T("{0} keep segment(s) — {1} total", _segments.Count,
                FormatTime(TimeSpan.FromTicks(_segments.Sum(x => x.Duration.Ticks))));
    }

    private void TimeText_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // Empty fields fall back to the start and the full duration.
            var start = ParseOptionalTime(StartText.Text, "start") ?? TimeSpan.Zero;
            var end = ParseOptionalTime(EndText.Text, "end") ?? _item.Duration;
            // The end may exceed the duration by up to 250 ms and is then clamped to the timeline
            // maximum.
            if (start < TimeSpan.Zero || end <= start || end > _item.Duration + TimeSpan.FromMilliseconds(250))
            {
                throw new InvalidOperationException(T("The trim range is outside this media file."));
            }
            Timeline.SetRange(start.TotalSeconds, Math.Min(end.TotalSeconds, Timeline.Maximum), Timeline.Position);
        }
        catch (Exception ex)
        {
            // The validation message is shown, then the text boxes are reset from the timeline
            // values.
            MessageBox.Show(this, T(ex.Message), T("Trim range"), MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateTimelineText();
        }
    }

    private void Rotate_Click(object sender, RoutedEventArgs e)
    {
        var values = new[] { "None", "Clockwise90", "Clockwise180", "Clockwise270" };
        var current = (RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
        // An unknown tag gives index -1, so the cycle restarts at "None". Clockwise270 is index 3,
        // and (3 + 1) % 4 = 0 wraps back to "None".
        var index = Array.IndexOf(values, current);
        var next = values[(index + 1) % values.Length];
        RotationCombo.SelectedItem = RotationCombo.Items.OfType<ComboBoxItem>().First(item => item.Tag?.ToString() == next);
    }

    private void EditMediaDialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Undo and redo shortcuts are checked first, so they work even while a text box has focus.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z)
        {
            Undo_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y)
        {
            Redo_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Typing in a text box records an undo snapshot before the text changes. `RememberUndo`
        // skips the snapshot if it matches the top of the stack.
        if (Keyboard.FocusedElement is TextBox && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            RememberUndo();
        }

        // Crop mode takes Escape and Enter and swallows every other shortcut.
        if (_cropModeActive)
        {
            if (e.Key == Key.Escape) { ExitCropMode(true); e.Handled = true; }
            else if (e.Key == Key.Enter) { ExitCropMode(false); e.Handled = true; }
            return;
        }

        // Keys aimed at text inputs, combo boxes, sliders or scroll bars, and grids are left to
        // those controls.
        var source = e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject;
        if (FindAncestor<TextBoxBase>(source) is not null
            || FindAncestor<ComboBox>(source) is not null
            || FindAncestor<RangeBase>(source) is not null
            || FindAncestor<DataGrid>(source) is not null)
        {
            return;
        }

        // Space is not taken over on buttons, so it still presses the focused button.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not ButtonBase
            and not TextBox and not ComboBox)
        {
            PlayPause_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Left && Keyboard.FocusedElement is not TextBox)
        {
            StepBack_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Right && Keyboard.FocusedElement is not TextBox)
        {
            StepForward_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.I && Keyboard.FocusedElement is not TextBox)
        {
            SetStart_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.O && Keyboard.FocusedElement is not TextBox)
        {
            SetEnd_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.FocusedElement is not TextBox)
        {
            AddSegment_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox)
        {
            DeleteSegment_Click(sender, e);
            e.Handled = true;
        }
    }

    private void EditorControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_restoringEditorState || e.OriginalSource is not DependencyObject source) return;

        var sourceButton = FindAncestor<Button>(source);
        // These four named buttons are skipped and do not record an undo snapshot.
        if (sourceButton?.Name is "WatermarkColorButton" or "WatermarkOutlineColorButton"
            or "SubtitleColorButton" or "SubtitleOutlineColorButton")
        {
            return;
        }

        // A snapshot is taken before any interaction with an editing control, so the value it
        // changes can be undone.
        if (FindAncestor<Button>(source) is not null
            || FindAncestor<CheckBox>(source) is not null
            || FindAncestor<ComboBox>(source) is not null
            || FindAncestor<Slider>(source) is not null
            || FindAncestor<TextBox>(source) is not null
            || FindAncestor<DataGridCell>(source) is not null)
        {
            RememberUndo();
        }
    }

    private void RememberUndo()
    {
        if (_restoringEditorState) return;
        const int maximumUndoStates = 100;
        // The history is capped at 100 entries. Taking 99 from the stack gives the newest states,
        // and reversing them before pushing them back keeps their order. Only the oldest state is
        // dropped.
        if (_undoStates.Count >= maximumUndoStates)
        {
            var keptStates = _undoStates.Take(maximumUndoStates - 1).Reverse().ToArray();
            _undoStates.Clear();
            foreach (var oldState in keptStates)
            {
                _undoStates.Push(oldState);
            }
        }

        var state = CaptureEditorState();
        // A snapshot equal to the top of the stack is not pushed twice. The new snapshot also
        // becomes the baseline for `ObserveEditorChangeCore`, and any new edit clears the redo
        // history.
        if (_undoStates.Count == 0 || !EditorStateEquals(_undoStates.Peek(), state))
        {
            _undoStates.Push(state);
        }
        _lastObservedState = state;
        _redoStates.Clear();
        UpdateUndoButtons();
    }

    private void EditorValue_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes from sliders marked as live adjustments are flagged, so a continuous drag can
        // become one undo step.
        ObserveEditorChangeCore(IsLiveAdjustmentSlider(e.OriginalSource as Slider));
    }

    private void EditorToggle_Changed(object sender, RoutedEventArgs e) => ObserveEditorChange();

    private void EditorSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` bubbles from other selectors such as the segment list, so only combo
        // box changes are counted.
        if (e.OriginalSource is ComboBox) ObserveEditorChange();
    }

    private void EditorText_Changed(object sender, TextChangedEventArgs e)
    {
        ObserveEditorChange();
    }

    private void EditorButton_Click(object sender, RoutedEventArgs e)
    {
        // Controls that bind two-way may update their property after their own
        // click handler has executed, so compare state on the next UI pass.
        Dispatcher.BeginInvoke(new Action(ObserveEditorChange), DispatcherPriority.DataBind);
    }

    private void ObserveEditorChange()
    {
        ObserveEditorChangeCore(false);
    }

    private void ObserveEditorChangeCore(bool liveAdjustment)
    {
        // Nothing is recorded during a restore, before the window is initialized, or before a
        // first baseline exists.
        if (_restoringEditorState || _lastObservedState is null || !IsInitialized) return;
        var current = CaptureEditorState();
        if (EditorStateEquals(_lastObservedState, current)) return;
        // The state before the change is pushed, not the new one, so undo returns to it. This push
        // is skipped during a crop drag and during an active live-adjustment gesture, which merges
        // a drag into one step. It is also skipped when the state is already on top of the stack.
        if (!_isDraggingCrop
            && (!liveAdjustment || !_proAdjustmentGestureActive)
            && (_undoStates.Count == 0 || !EditorStateEquals(_undoStates.Peek(), _lastObservedState)))
        {
            _undoStates.Push(_lastObservedState);
        }
        _redoStates.Clear();
        _lastObservedState = current;
        UpdateUndoButtons();
        // Every real change also schedules a pro preview, and the live flag is passed through with
        // it.
        ScheduleProPreview(liveAdjustment);
    }

    /// <summary>
    /// Both states are serialized to JSON and compared as text, so all serialized members take part
    /// in equality.
    /// </summary>
    private static bool EditorStateEquals(EditorState left, EditorState right)
    {
        return string.Equals(
            JsonSerializer.Serialize(left),
            JsonSerializer.Serialize(right),
            StringComparison.Ordinal);
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Undo ends any live-adjustment gesture. The current state goes onto the redo stack before
        // the previous one is restored.
        _proAdjustmentGestureActive = false;
        if (_undoStates.Count == 0) return;
        _redoStates.Push(CaptureEditorState());
        RestoreEditorState(_undoStates.Pop());
        UpdateUndoButtons();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        // Redo mirrors `Undo_Click`: the current state goes back onto the undo stack first.
        _proAdjustmentGestureActive = false;
        if (_redoStates.Count == 0) return;
        _undoStates.Push(CaptureEditorState());
        RestoreEditorState(_redoStates.Pop());
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = _undoStates.Count > 0;
        RedoButton.IsEnabled = _redoStates.Count > 0;
        // Accessible names report the number of steps available, so screen readers can announce
        // how far undo and redo reach.
        UndoButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
            T("Undo last edit; {0} step(s) available", _undoStates.Count));
        RedoButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
            T("Redo edit; {0} step(s) available", _redoStates.Count));
    }
}
