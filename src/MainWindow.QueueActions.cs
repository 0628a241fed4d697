/*
 * Runs the queue one item at a time, handles pausing between items, and makes short sample
 * previews. Other handlers edit, reorder, retry or remove queue items. For each item the queue
 * creates the output folder, prepares the source, converts it, and records the result and history.
 * Pausing is shared through _pauseAfterCurrent and _resumeQueueSignal. The pause button sets the
 * flag, and WaitForQueueResumeAsync waits on a TaskCompletionSource that resume, cancel or the
 * run's cleanup completes. Preview and retry share the _isConverting flag and
 * _conversionCancellation setup and undo both in finally blocks, and most handlers do nothing
 * while _isConverting is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    /// <summary>
    /// Returns one merged result per processed item, in queue order. Folder and preparation
    /// failures become failed results and the loop moves on. Cancellation ends the whole run by
    /// throwing, so a cancelled run returns no list.
    /// </summary>
    private async Task<IReadOnlyList<ConversionResult>> ConvertQueuedItemsAsync(
        IReadOnlyList<MediaItem> items,
        ConversionSettings queueSettings,
        bool isRetry,
        CancellationToken cancellationToken)
    {
        ResetOnlineFailureNotice();
        var results = new List<ConversionResult>(items.Count);

        for (var index = 0; index < items.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[index];
            // An item's own JobOptions replace the queue-wide settings. The result then passes
            // through ResolveProDestination, and its OutputDirectory is the folder created below.
            var settings = ResolveProDestination(item, item.JobOptions?.ToSettings(_joinStrategy) ?? queueSettings);

            try
            {
                // CreateDirectory returns quietly when the folder already exists. If it throws,
                // the item fails without reaching preparation or conversion, and no history entry
                // is written.
                Directory.CreateDirectory(settings.OutputDirectory);
            }
            catch (Exception ex)
            {
                var outputFailure = new ConversionResult(
                    item,
                    false,
                    null,
                    T("The selected output folder could not be created or opened."),
                    ex.ToString());
                item.SetLocalizedStatus("Failed");
                item.RecordJobResult(false, outputFailure.Error, outputFailure.DiagnosticLog, isRetry);
                results.Add(outputFailure);
                // The pause check runs only between items, because nothing follows the last one.
                // With three items, it is checked after index 0 and index 1 only.
                if (index < items.Count - 1)
                    await WaitForQueueResumeAsync(cancellationToken);
                continue;
            }

            try
            {
                await _onlineSourcePreparationService.PrepareAsync(item, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only online sources are marked Cancelled with progress reset to 0 and the flag
                // set. Other items keep their state, and the rethrow stops the whole run.
                if (item.IsOnlineSource)
                {
                    _cancelledDuringOnlinePreparation = true;
                    item.SetLocalizedStatus("Cancelled");
                    item.Progress = 0;
                }
                throw;
            }
            catch (Exception ex)
            {
                // A preparation failure records a failed result and also a history entry, unlike
                // the folder failure above.
                var preparationFailure = RecordOnlinePreparationFailure(item, ex, isRetry);
                results.Add(preparationFailure);
                TryRecordHistory(ConversionHistoryService.Create([item], settings, preparationFailure, isRetry));
                if (index < items.Count - 1)
                    await WaitForQueueResumeAsync(cancellationToken);
                continue;
            }

            // One item can produce several raw results. AggregateSegmentResults merges them into
            // the single result that is stored on the item and returned, while history gets one
            // entry per raw result.
            var batch = await _conversionService.ConvertBatchAsync([item], settings, _hardware, cancellationToken);
            var consolidated = ConversionService.AggregateSegmentResults(item, settings.OutputDirectory, batch);
            item.RecordJobResult(consolidated.Success, consolidated.Error, consolidated.DiagnosticLog, isRetry);
            foreach (var result in batch)
                TryRecordHistory(ConversionHistoryService.Create([item], settings, result, isRetry));
            results.Add(consolidated);

            if (index < items.Count - 1)
                await WaitForQueueResumeAsync(cancellationToken);
        }

        return results;
    }

    /// <summary>
    /// Returns a completed task when no pause was requested. Otherwise it publishes a
    /// TaskCompletionSource in _resumeQueueSignal, which PauseQueue_Click completes on resume and
    /// Cancel_Click or the finally blocks cancel. RunContinuationsAsynchronously keeps the
    /// continuation off the thread that completes the signal.
    /// </summary>
    private Task WaitForQueueResumeAsync(CancellationToken cancellationToken)
    {
        if (!_pauseAfterCurrent)
            return Task.CompletedTask;

        var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _resumeQueueSignal = signal;
        // Reapplies the paused look of the button and the status text on the UI thread.
        Dispatcher.Invoke(() =>
        {
            _pauseAfterCurrent = true;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Resume queue");
            IconAssist.SetName(PauseQueueButton, "play");
            DetailStatusText.Text = LocalizationService.Current.Text("The queue will pause safely after the current file finishes.");
        });

        // A cancelled token also ends the wait, so a paused queue can still be stopped.
        var registration = cancellationToken.Register(() =>
        {
            _pauseAfterCurrent = false;
            signal.TrySetCanceled(cancellationToken);
        });

        // The continuation runs whether the signal completed or was cancelled, so the registration
        // is disposed and the button reset in both cases. The returned task finishes normally even
        // after cancellation. The run then stops at ThrowIfCancellationRequested at the start of
        // the next item, which always exists because waits happen only between items.
        return signal.Task.ContinueWith(_ =>
        {
            registration.Dispose();
            _resumeQueueSignal = null;
            // The continuation runs on the thread pool (TaskScheduler.Default), so UI changes go
            // through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                _pauseAfterCurrent = false;
                LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
                IconAssist.SetName(PauseQueueButton, "pause");
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Toggles between requesting a pause and resuming, and is ignored when nothing is converting
    /// or during a join conversion.
    /// </summary>
    private void PauseQueue_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_isConverting || _isJoinConversion)
            return;

        // On resume, clearing the flag makes the next WaitForQueueResumeAsync return at once. A
        // wait that is already pending is released through the signal.
        if (_pauseAfterCurrent)
        {
            _pauseAfterCurrent = false;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
            IconAssist.SetName(PauseQueueButton, "pause");
            _resumeQueueSignal?.TrySetResult(true);
            DetailStatusText.Text = T("Queue resumed.");
            return;
        }

        _pauseAfterCurrent = true;
        LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Resume queue");
        IconAssist.SetName(PauseQueueButton, "play");
        DetailStatusText.Text = T("The queue will pause safely after the current file finishes.");
    }

    /// <summary>
    /// Builds queue-wide settings from the main window's controls and fields. The quality slider
    /// value is truncated by the cast, so 23.7 becomes 23. The preset's default audio bitrate is
    /// passed to ParseBitrate as its fallback, and PreferredHardwareEncoder is fixed to "Auto".
    /// </summary>
    private ConversionSettings CreateCurrentSettings(ConversionPreset preset, string outputDirectory, bool joinFiles)
        => new()
        {
            Preset = preset,
            OutputDirectory = outputDirectory,
            Resolution = SelectedContent(ResolutionCombo),
            FrameRate = SelectedContent(FrameRateCombo),
            AudioBitrate = ParseBitrate(SelectedContent(AudioBitrateCombo), preset.DefaultAudioBitrate),
            Quality = (int)QualitySlider.Value,
            UseHardwareAcceleration = HardwareCheck.IsChecked == true,
            PreferredHardwareEncoder = "Auto",
            PreserveMetadata = MetadataCheck.IsChecked == true,
            PreserveAllTracks = TracksCheck.IsChecked == true,
            HdrHandling = ParseHdrHandling(SelectedContent(HdrCombo)),
            RateMode = _rateMode,
            VideoBitrateKbps = _videoBitrateKbps,
            TargetSizeMb = _targetSizeMb,
            TwoPass = _twoPass,
            JoinFiles = joinFiles,
            JoinStrategy = _joinStrategy,
            EncodingOptions = _proEncodingOptions
        };

    /// <summary>
    /// Converts a sample of one item using the current settings into a fresh cache folder, then
    /// opens it with the shell. It borrows the conversion state, so other queue actions are blocked
    /// meanwhile.
    /// </summary>
    private async void PreviewSample_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting)
            return;

        if (_mediaItems.Count == 0)
        {
            System.Windows.MessageBox.Show(this, T("Add one media file before previewing a sample."),
                T("Preview a sample"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (MediaList.SelectedItems.Count > 1)
        {
            System.Windows.MessageBox.Show(this, T("Select one media file for a sample preview."),
                T("Preview a sample"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // With nothing selected, the first queue item is used.
        if ((MediaList.SelectedItem ?? _mediaItems[0]) is not MediaItem source)
            return;

        // A disc without titles is prepared first. If it still has none, the item's LastError is
        // shown.
        if (source.IsDisc && source.DiscTitles.Count == 0)
        {
            await PrepareDiscTitlesAsync(source, appendMissingTitles: false);
            UpdateProgressUi();
            UpdateQueueState();
            if (source.IsDisc && source.DiscTitles.Count == 0)
            {
                System.Windows.MessageBox.Show(this, source.LastError ?? T("Decoding Disc failed."),
                    T("Preview a sample"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
        }

        var inputPath = source.EffectiveInputPath;
        if (!File.Exists(inputPath))
        {
            System.Windows.MessageBox.Show(this, T("The selected source is no longer available."),
                T("Preview a sample"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Falls back to the "remux-mkv" preset when no preset is selected.
        var preset = PresetCombo.SelectedItem as ConversionPreset ?? PresetCatalog.Find("remux-mkv");
        // Older sample folders are removed before a new GUID-named folder is chosen, so each
        // preview gets its own folder.
        DeleteEarlierSamples();
        var outputDirectory = AppDataPaths.UnderProduct("Cache", "Samples", Guid.NewGuid().ToString("N"));
        // Same settings as the main controls, except SampleDuration is set to 10 and joining is
        // off.
        var settings = CreateCurrentSettings(preset, outputDirectory, false) with { SampleDuration = 10 };

        // Every queue item's FilePath is protected, not only the sample source. They are released
        // in the finally block.
        _conversionService.ProtectInputPaths(_mediaItems.Select(item => item.FilePath));
        _isConverting = true;
        _isJoinConversion = false;
        _pauseAfterCurrent = false;
        ToggleEditing(false);
        // Linked to the window lifetime, so closing the window also cancels the sample.
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellationToken = _conversionCancellation.Token;
        // The item's runtime state is captured so that it is restored when the sample ends, since
        // a preview must not look like a real job result.
        var oldState = source.Status;
        var oldProgress = source.Progress;
        var oldOutput = source.OutputPath;
        var oldLog = source.DiagnosticLog;
        var oldError = source.LastError;
        source.SetLocalizedStatus("Queued");
        source.ClearRuntimeDiagnostics();
        UpdateProgressUi();
        OverallStatusText.Text = T("Creating a sample…");

        try
        {
            var segments = await _conversionService.ConvertBatchAsync([source], settings, _hardware, cancellationToken);
            // Only a successful result whose output file exists is opened.
            var first = segments.FirstOrDefault(result => result.Success);
            if (first?.OutputPath is { } output && File.Exists(output))
            {
                OverallStatusText.Text = T("Sample ready");
                DetailStatusText.Text = T("Cleanup runs when you start a conversion, open a sample, or close FreeVideo.");
                Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
            }
            else
            {
                System.Windows.MessageBox.Show(this, first?.Error ?? T("Sample creation failed."),
                    T("Preview a sample"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Sample creation stopped");
            DetailStatusText.Text = T("Cleanup runs when you start a conversion, open a sample, or close FreeVideo.");
        }
        finally
        {
            // Restored after a finished sample as after a cancelled one, but not while the item
            // is still shown as Processing. This is compared with the localized text because
            // Status holds the localized string.
            if (source.Status != T("Processing"))
            {
                source.Status = oldState;
                source.Progress = oldProgress;
                source.OutputPath = oldOutput;
                source.DiagnosticLog = oldLog;
                source.LastError = oldError;
            }
            // Clears the same shared state that RetryItemsAsync clears, so the pause button and
            // editing return to idle.
            _conversionService.ReleaseInputPaths();
            _isConverting = false;
            _pauseAfterCurrent = false;
            _resumeQueueSignal?.TrySetCanceled();
            _resumeQueueSignal = null;
            _conversionCancellation?.Dispose();
            _conversionCancellation = null;
            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
            IconAssist.SetName(PauseQueueButton, "pause");
            if (!_isClosing)
                ToggleEditing(true);
        }
    }

    /// <summary>
    /// Removes the sample folders of earlier previews. A linked Samples folder is not walked, and
    /// a sample still open in a player stays until the next cleanup.
    /// </summary>
    private static void DeleteEarlierSamples()
    {
        try
        {
            var sampleRoot = AppDataPaths.UnderProduct("Cache", "Samples");
            // A Samples root that is a reparse point is not enumerated. Errors while listing the
            // folder are ignored, so cleanup never blocks the preview.
            if (Directory.Exists(sampleRoot) && (File.GetAttributes(sampleRoot) & FileAttributes.ReparsePoint) == 0)
                foreach (var directory in Directory.GetDirectories(sampleRoot)) TryDeleteSampleDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes a folder only when its full path lies under the Samples root. The trailing separator
    /// stops a sibling such as "Samples2" from matching, and also stops the root itself from
    /// matching. Reparse points are skipped, and any error, such as a file still open, leaves the
    /// folder for a later cleanup.
    /// </summary>
    internal static void TryDeleteSampleDirectory(string path)
    {
        try
        {
            var sampleRoot = Path.GetFullPath(AppDataPaths.UnderProduct("Cache", "Samples"))
                + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(sampleRoot, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(fullPath)
                && (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(fullPath, true);
        }
        catch { }
    }

    /// <summary>
    /// Marshals progress to the UI thread. Position is the 1-based queue index, and it becomes 0 if
    /// the item is no longer in the list. For the second of five items at 42.6%, the status ends
    /// with "2 of 5 — 43%".
    /// </summary>
    private void ConversionService_ProgressChanged(object? sender, ConversionProgress e)
        => Dispatcher.Invoke(() =>
        {
            var position = _mediaItems.IndexOf(e.Item) + 1;
            OverallStatusText.Text = $"{T(e.Message)} {position} {T("of")} {_mediaItems.Count} — {e.Percent:0}%";
            // Joins speed, ETA and file name with " · ", dropping a blank speed or a missing ETA.
            DetailStatusText.Text = string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(e.Speed) ? null : e.Speed,
                e.Eta is { } eta ? T("ETA {0}", FormatEta(eta)) : null,
                e.Item.FileName
            }.Where(x => x is not null));
        });

    /// <summary>
    /// Stops only the first active operation, checked in order: disc import, online link lookup,
    /// then conversion. The button is disabled once a stop is requested.
    /// </summary>
    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_discImportCancellation is not null)
        {
            CancelButton.IsEnabled = false;
            DetailStatusText.Text = T("Stopping disc import…");
            _discImportCancellation.Cancel();
            return;
        }

        if (_onlineDownloadCancellation is not null)
        {
            CancelButton.IsEnabled = false;
            DetailStatusText.Text = T("Stopping link lookup…");
            _onlineDownloadCancellation.Cancel();
            _onlineMediaService.CancelActive();
            return;
        }

        if (!_isConverting)
            return;

        CancelButton.IsEnabled = false;
        DetailStatusText.Text = T("Stopping conversion and cleaning the partial output…");
        // Conversion cancel reaches three places: the run's token, any pending pause wait, and the
        // service's active job.
        _conversionCancellation?.Cancel();
        _resumeQueueSignal?.TrySetCanceled();
        _conversionService.CancelActive();
    }

    private void EditItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || sender is not System.Windows.Controls.Button { Tag: MediaItem item })
            return;

        OpenEditor(item);
    }

    private void TrackSelection_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || sender is not System.Windows.Controls.Button { Tag: MediaItem item })
            return;
        // Sources that cannot be edited yet get a message instead of the dialog.
        if (!item.CanEditSource)
        {
            ShowPendingOnlineInputMessage();
            return;
        }

        var dialog = new TrackSelectionDialog(item) { Owner = this };
        if (dialog.ShowDialog() == true)
            UpdateQueueState();
    }

    /// <summary>
    /// Opens per-item settings, seeded from the item's JobOptions or else from the current main
    /// settings.
    /// </summary>
    private void JobSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || sender is not System.Windows.Controls.Button { Tag: MediaItem item }
            || PresetCombo.SelectedItem is not ConversionPreset basePreset)
        {
            return;
        }

        var current = CreateCurrentSettings(basePreset, OutputFolderText.Text.Trim(), false);
        var initial = item.JobOptions?.ToSettings(_joinStrategy) ?? current;
        // Video presets are offered only for items with video, and other presets only for items
        // with audio.
        var presets = PresetCatalog.All
            .Where(preset => preset.SupportsVideo ? item.HasVideo : item.HasAudio)
            .ToList();
        // If the stored preset is not in that filtered list, all initial values fall back to the
        // current main settings, not just the preset.
        if (presets.All(preset => preset.Id != initial.Preset.Id))
            initial = current;

        var dialog = new OutputSettingsDialog(presets, initial.Preset, initial.OutputDirectory, initial.Resolution,
            initial.FrameRate, $"{initial.AudioBitrate} kbps", initial.Quality, initial.UseHardwareAcceleration,
            initial.PreserveMetadata, initial.PreserveAllTracks, initial.HdrHandling, false,
            initial.RateMode, initial.VideoBitrateKbps, initial.TargetSizeMb, initial.TwoPass, _joinStrategy, true,
            initial.EncodingOptions, item) { Owner = this };
        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        item.JobOptions = new JobConversionOptions
        {
            PresetId = dialog.SelectedPreset.Id,
            OutputDirectory = dialog.OutputFolder,
            Resolution = dialog.Resolution,
            FrameRate = dialog.FrameRate,
            AudioBitrate = ParseBitrate(dialog.AudioBitrate, dialog.SelectedPreset.DefaultAudioBitrate),
            Quality = dialog.Quality,
            UseHardwareAcceleration = dialog.UseHardwareAcceleration,
            PreserveMetadata = dialog.PreserveMetadata,
            PreserveAllTracks = dialog.PreserveAllTracks,
            HdrHandling = dialog.HdrHandling,
            RateMode = dialog.RateMode,
            VideoBitrateKbps = dialog.VideoBitrateKbps,
            TargetSizeMb = dialog.TargetSizeMb,
            TwoPass = dialog.TwoPass,
            EncodingOptions = dialog.EncodingOptions
        };
        // Marks the queue changed and schedules a recovery autosave so the per-item options
        // persist.
        _isDirty = true;
        _recoveryAutosave.Schedule();
        RefreshProRows();
    }

    private void ClearJobSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || sender is not System.Windows.FrameworkElement { Tag: MediaItem item })
            return;

        // Without JobOptions, the item uses the queue-wide settings on its next run.
        item.JobOptions = null;
        RefreshProRows();
        _isDirty = true;
        _recoveryAutosave.Schedule();
    }

    private async void RetryItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || sender is not System.Windows.FrameworkElement { Tag: MediaItem item } || !item.CanRetry)
            return;
        await RetryItemsAsync([item]);
    }

    private async void RetryFailed_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting)
            return;
        var retryable = _mediaItems.Where(item => item.CanRetry).ToList();
        if (retryable.Count > 0)
            await RetryItemsAsync(retryable);
    }

    /// <summary>
    /// Retries the given items through the normal queue loop with isRetry set. The current main
    /// settings serve as the fallback for items without their own options.
    /// </summary>
    private async Task RetryItemsAsync(IReadOnlyList<MediaItem> items)
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset || items.Count == 0)
            return;

        var settings = CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), false);
        _conversionService.ProtectInputPaths(_mediaItems.Select(item => item.FilePath));
        _isConverting = true;
        _isJoinConversion = false;
        _pauseAfterCurrent = false;
        ToggleEditing(false);
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OverallStatusText.Text = T("Retrying {0} failed job(s)…", items.Count);

        try
        {
            var results = await ConvertQueuedItemsAsync(items, settings, true, _conversionCancellation.Token);
            var succeeded = results.Count(result => result.Success);
            // Four retried items with three successes read "3 succeeded; 1 failed", and the detail
            // line shows the first failure's error.
            OverallStatusText.Text = T("Retry completed: {0} succeeded; {1} failed", succeeded, results.Count - succeeded);
            DetailStatusText.Text = results.FirstOrDefault(result => !result.Success)?.Error
                                    ?? T("Every retried output was finalized successfully.");
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Retry cancelled");
            DetailStatusText.Text = T("Partial output cleanup was requested.");
        }
        finally
        {
            _isConverting = false;
            _pauseAfterCurrent = false;
            _resumeQueueSignal?.TrySetCanceled();
            _resumeQueueSignal = null;
            _conversionCancellation?.Dispose();
            _conversionCancellation = null;

            LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
            IconAssist.SetName(PauseQueueButton, "pause");
            if (!_isClosing)
                ToggleEditing(true);
        }

        // Runs after the finally block, including after a cancelled retry, unless the window is
        // closing.
        if (!_isClosing)
            await OfferOnlineFailureRetryAsync();
    }

    private void ViewLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement { Tag: MediaItem item } && item.HasDiagnosticLog)
            new JobLogWindow(item.FileName, item.DiagnosticLog, item.LastError) { Owner = this }.ShowDialog();
    }

    private void OnlineImportLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastOnlineDiagnosticLog))
            return;

        new JobLogWindow(T("Online video"), _lastOnlineDiagnosticLog, _lastOnlineDiagnosticError)
        {
            Owner = this
        }.ShowDialog();
    }

    private void MoreJobActions_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Opens the button's own context menu anchored to it, localizing the menu each time before
        // it is shown.
        if (_isConverting || sender is not System.Windows.Controls.Button { ContextMenu: { } menu } button)
            return;

        menu.PlacementTarget = button;
        LocalizationService.Current.Apply(menu);
        menu.IsOpen = true;
    }

    private async void ConversionHistory_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting)
            return;

        var dialog = new HistoryWindow(_historyService) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.RetryEntry is not { CanRetry: true } entry)
            return;

        // Only the first input path of the history entry is used to find or re-add the item,
        // matched case-insensitively.
        var path = entry.InputPaths[0];
        var match = _mediaItems.FirstOrDefault(item =>
            item.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            await AddPathsAsync([path]);
            match = _mediaItems.FirstOrDefault(item =>
                item.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        }
        // The path could not be added back to the queue, so nothing is restored.
        if (match is null)
            return;

        // Restores the stored job options and selects the item. Conversion is not started.
        match.JobOptions = entry.JobOptions;
        MediaList.SelectedItem = match;
        MediaList.ScrollIntoView(match);
        OverallStatusText.Text = T("Queued again from conversion history");
        DetailStatusText.Text = T("Review the restored job settings, then choose Convert.");
        UpdateQueueState();
    }

    private void TryRecordHistory(ConversionHistoryEntry entry)
    {
        try
        {
            _historyService.Append(entry);
        }
        catch (Exception)
        {
            // A diagnostics-history failure must not block completed file work.
        }
    }

    private void OpenEditor(MediaItem item)
    {
        if (_isConverting)
            return;
        if (!item.CanEditSource)
        {
            ShowPendingOnlineInputMessage();
            return;
        }

        var dialog = new EditMediaDialog(item, _locator) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // Apply-to-all passes every editable queue item, the edited one included, to
            // BatchEditService.
            BatchEditResult? batchResult = dialog.ApplyToAllOptions is { } batch
                ? BatchEditService.Apply(item, _mediaItems.Where(other => other.CanEditSource), batch)
                : null;
            item.NotifyEditSummary();
            _isDirty = true;
            _recoveryAutosave.Schedule();
            UpdateQueueState();
            if (batchResult is { SkippedTrimSettings: > 0 })
                DetailStatusText.Text = T("{0} file(s) kept their previous trim because the selected range is outside their duration.", batchResult.SkippedTrimSettings);
        }
    }

    private void BatchApply_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || _mediaItems.Count < 2)
        {
            System.Windows.MessageBox.Show(this, T("Add at least two items before applying settings in batch."),
                T("Apply settings in batch"), System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // The source is the selected item, or else the first one. Targets are the other selected
        // items, or every other item when only the source is selected. Selecting A and B with A as
        // source gives the target B, while selecting only A targets all the rest.
        var selected = MediaList.SelectedItems.Cast<MediaItem>().ToArray();
        var source = MediaList.SelectedItem as MediaItem ?? _mediaItems[0];
        var targets = selected.Where(item => !ReferenceEquals(item, source)).ToArray();
        if (targets.Length == 0)
            targets = _mediaItems.Where(item => !ReferenceEquals(item, source)).ToArray();

        var dialog = new BatchApplyDialog(_mediaItems.ToList(), source, targets) { Owner = this };
        if (!dialog.ShowDialog().GetValueOrDefault() || dialog.Result is null)
            return;

        _isDirty = true;
        _recoveryAutosave.Schedule();
        UpdateQueueState();
        DetailStatusText.Text = dialog.Result.SkippedVideoSettings == 0 && dialog.Result.SkippedTrackSelections == 0
            ? T("Settings applied to {0} item(s).", dialog.Result.ChangedItems)
            : T("Settings applied to {0} item(s); {1} video-only and {2} track-layout setting(s) were skipped.",
                dialog.Result.ChangedItems, dialog.Result.SkippedVideoSettings, dialog.Result.SkippedTrackSelections);
        if (dialog.Result.SkippedTrimSettings > 0)
            DetailStatusText.Text += " " + T("{0} file(s) kept their previous trim because the selected range is outside their duration.", dialog.Result.SkippedTrimSettings);
    }

    private void OpenOutput_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The output may be a file or a folder, and it is opened only if it still exists.
        if (sender is System.Windows.Controls.Button { Tag: MediaItem { OutputPath: { } output } }
            && !string.IsNullOrWhiteSpace(output)
            && (File.Exists(output) || Directory.Exists(output)))
        {
            Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
        }
    }

    private void MoveUp_Click(object sender, System.Windows.RoutedEventArgs e) => MoveSelected(-1);

    private void MoveDown_Click(object sender, System.Windows.RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int offset)
    {
        if (_isConverting || MediaList.SelectedItem is not MediaItem item)
            return;

        var index = _mediaItems.IndexOf(item);
        // The target is clamped to the list bounds. Moving the first item up gives index 0 and
        // target 0, so nothing happens.
        var target = Math.Clamp(index + offset, 0, _mediaItems.Count - 1);
        if (index == target)
            return;

        _mediaItems.Move(index, target);
        MediaList.SelectedItem = item;
        MediaList.ScrollIntoView(item);
        UpdateQueueState();
    }

    private void RemoveSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting)
            return;

        // The selection is copied first because removing items changes SelectedItems during the
        // loop.
        foreach (var item in MediaList.SelectedItems.Cast<MediaItem>().ToList())
        {
            ReleasePreparedDiscTitles([item]);
            // Removing the source identity from _knownPaths stops it counting as already in the
            // queue.
            _knownPaths.Remove(item.SourceIdentity);
            _mediaItems.Remove(item);
        }
        UpdateQueueState();
    }

    private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isConverting || _mediaItems.Count == 0)
            return;

        // Prepared disc titles are released before the items are dropped, as in
        // RemoveSelected_Click.
        ReleasePreparedDiscTitles(_mediaItems);
        _mediaItems.Clear();
        _knownPaths.Clear();
        OverallStatusText.Text = T("Queue cleared");
        DetailStatusText.Text = T("Drop media here or choose Add files.");
        UpdateQueueState();
    }
}
