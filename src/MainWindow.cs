/*
 * Adds optional preference-driven features to the main window: vendor filtering of hardware
 * encoders, connected-device hints, application update checks, a background low-volume analysis
 * queue whose results become peak-normalization suggestions, actions after a conversion finishes,
 * and drag-and-drop reordering of the media queue. InitializeProPreferences attaches the
 * collection and window event handlers that drive the analysis queue and the suggestion prompts.
 * Findings and a pending update are held in fields and shown only by TryPresentProSuggestions,
 * which waits until the window is active, enabled, idle and has no visible owned window.
 * Reordering runs from grip press to threshold-gated DoDragDrop, to drag-over scrolling and an
 * insertion line, to a drop that rebuilds the order and applies it with Move calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    /// <summary>
    /// The _proPreferencesInitialized flag makes repeated calls no-ops, so the collection, Loaded
    /// and Activated handlers are attached at most once and items are not queued twice.
    /// </summary>
    private void InitializeProPreferences()
    {
        if (_proPreferencesInitialized)
            return;
        _proPreferencesInitialized = true;
        _mediaItems.CollectionChanged += ProPreferences_MediaCollectionChanged;
        // Items added before this point never raise CollectionChanged, so they are queued here on
        // load. Device detection and the update check are started without awaiting. Diagnostic
        // mode skips all load-time work.
        Loaded += async (_, _) =>
        {
            if (App.IsDiagnosticMode)
                return;
            if (_proPreferences.DetectConnectedDevices)
                _ = DetectProDevicesAsync();
            if (_proPreferences.CheckApplicationUpdatesOnStartup)
                _ = CheckProApplicationUpdateAsync(false);
            foreach (var item in _mediaItems)
                QueueProLowVolumeAnalysis(item);
            await Task.CompletedTask;
        };
        // Each activation posts the check at Background priority, so pending layout and input run
        // first. The method rechecks on its own whether a dialog may be shown.
        Activated += (_, _) => Dispatcher.BeginInvoke(
            TryPresentProSuggestions,
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps analysis in step with the list: added items are queued and removed items lose any
    /// pending suggestion. A Reset carries neither list, so stale suggestions are filtered later by
    /// the membership check in TryPresentProSuggestions.
    /// </summary>
    private void ProPreferences_MediaCollectionChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (MediaItem item in e.NewItems)
                QueueProLowVolumeAnalysis(item);
        if (e.OldItems is not null)
            foreach (MediaItem item in e.OldItems)
                _proLowVolumeSuggestions.Remove(item);
    }

    /// <summary>
    /// The unfiltered result is kept so that Preferences can re-filter it after vendor switches
    /// change.
    /// </summary>
    private HardwareCapabilities ApplyProAccelerationPreferences(HardwareCapabilities detected)
    {
        _proDetectedHardware = detected;
        return FilterProAcceleration(detected, _proPreferences);
    }

    /// <summary>
    /// Removes encoders by name suffix when their vendor is switched off. With UseNvidia false and
    /// UseIntel true, {"h264_nvenc", "h264_qsv", "libx264"} becomes {"h264_qsv", "libx264"}. Names
    /// without one of the three suffixes always pass, and matching is ordinal, so case matters.
    /// </summary>
    private static HardwareCapabilities FilterProAcceleration(
        HardwareCapabilities detected,
        ProPreferences preferences)
    {
        return new HardwareCapabilities(detected.Encoders
            .Where(encoder =>
                (!encoder.EndsWith("_nvenc", StringComparison.Ordinal) || preferences.UseNvidia) &&
                (!encoder.EndsWith("_qsv", StringComparison.Ordinal) || preferences.UseIntel) &&
                (!encoder.EndsWith("_amf", StringComparison.Ordinal) || preferences.UseAmd))
            .ToHashSet(StringComparer.Ordinal));
    }

    private void Preferences_Click(object sender, RoutedEventArgs e) => OpenProPreferences();

    /// <summary>
    /// Does nothing while a conversion runs. The dialog receives the raw detected hardware, not the
    /// filtered set.
    /// </summary>
    private void OpenProPreferences()
    {
        if (_isConverting)
            return;
        var dialog = new PreferencesDialog(
            _proPreferences,
            _proDetectedHardware,
            _appSettings.CheckYtDlpUpdatesOnStartup,
            HardwareCheck.IsChecked == true)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;
        // Saving comes before any in-memory change, so a failed save leaves the window on its
        // previous preferences.
        try
        {
            ProPreferencesService.Current.Save(dialog.Preferences);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                T("Preferences could not be saved. {0}", ex.Message),
                T("Preferences"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _proPreferences = dialog.Preferences;
        _appSettings.CheckYtDlpUpdatesOnStartup = dialog.CheckDownloadModuleOnStartup;
        StartupToolUpdatesMenu.IsChecked = dialog.CheckDownloadModuleOnStartup;
        HardwareCheck.IsChecked = dialog.UseHardwareAcceleration;
        // The filter starts from the raw detection rather than _hardware, so re-enabling a vendor
        // brings its encoders back.
        _hardware = FilterProAcceleration(_proDetectedHardware, _proPreferences);
        HardwareSummaryText.Text = _hardware.Summary;
        ThemeService.Current.Apply(dialog.SelectedTheme);
        // First throws if the dialog returns a code that is not in LocalizationService.Languages.
        LanguageCombo.SelectedItem = LocalizationService.Languages.First(l => l.Code == dialog.SelectedLanguage);
        // A requested device preset is applied only if it exists in PresetCatalog and
        // ProCanApplyPreset accepts it.
        if (dialog.RequestedDevicePresetId is { } presetId)
        {
            var preset = PresetCatalog.All.FirstOrDefault(p => p.Id == presetId);
            if (preset is not null && ProCanApplyPreset(preset))
                SelectPreset(presetId, true);
        }
        SaveSettings();
        // Turning detection off discards queued work and found results. Turning it on requeues
        // every item, but files already recorded in _proAnalyzedVolumeSources are skipped.
        if (!_proPreferences.DetectLowVolume)
        {
            _proVolumeQueue.Clear();
            _proLowVolumeSuggestions.Clear();
        }
        else
        {
            foreach (var item in _mediaItems)
                QueueProLowVolumeAnalysis(item);
        }
        if (_proPreferences.DetectConnectedDevices)
            _ = DetectProDevicesAsync();
    }

    /// <summary>
    /// State is rechecked after the await because the window may have closed, started converting or
    /// had detection switched off meanwhile. Only the first device is named. Every exception is
    /// swallowed, so a failing probe only means no hint appears.
    /// </summary>
    private async Task DetectProDevicesAsync()
    {
        try
        {
            var devices = await new DeviceRecommendationService().DetectAsync(_lifetime.Token);
            if (_isClosing || !_proPreferences.DetectConnectedDevices || devices.Count == 0 || _isConverting)
                return;
            DetailStatusText.Text = T("Connected device: {0}. Open Preferences to select a compatible output preset.", devices[0].DeviceName);
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// The dedupe key combines full path, length and last-write ticks. A file added twice unchanged
    /// is analyzed once, while a rewritten file gets a new key and is analyzed again. HashSet.Add
    /// returns false for an existing key.
    /// </summary>
    private void QueueProLowVolumeAnalysis(MediaItem item)
    {
        if (App.IsDiagnosticMode || !_proPreferences.DetectLowVolume || _isClosing)
            return;
        if (!item.HasAudio || item.NeedsOnlineDownload || !File.Exists(item.FilePath))
            return;
        var info = new FileInfo(item.FilePath);
        var source = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        if (!_proAnalyzedVolumeSources.Add(source))
            return;
        _proVolumeQueue.Enqueue(item);
        // An async method runs synchronously up to its first await, so the worker sets
        // _proVolumeWorkerRunning before this call returns. A second enqueue in the same turn
        // therefore does not start another worker.
        if (!_proVolumeWorkerRunning)
            _ = ProcessProVolumeQueueAsync();
    }

    /// <summary>
    /// Drains the queue one file at a time and stops when the window closes or detection is turned
    /// off. Items removed from the list or whose file vanished are skipped. A result is stored only
    /// if it is low, the item is still listed and peak normalization is not already on.
    /// Cancellation ends the loop, while any other failure skips just that item.
    /// </summary>
    private async Task ProcessProVolumeQueueAsync()
    {
        _proVolumeWorkerRunning = true;
        try
        {
            while (_proVolumeQueue.TryDequeue(out var item) && !_isClosing && _proPreferences.DetectLowVolume)
            {
                if (!_mediaItems.Contains(item) || !File.Exists(item.FilePath))
                    continue;
                try
                {
                    var analysis = await Task.Run(
                        () => new LowVolumeDetectionService(_locator).AnalyzeAsync(item, _lifetime.Token),
                        _lifetime.Token);
                    if (analysis.IsLowVolume && _mediaItems.Contains(item) && !item.ProEditing.NormalizePeak)
                        _proLowVolumeSuggestions[item] = analysis;
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }
        finally
        {
            // Cleared in finally, before the presentation attempt below, because
            // TryPresentProSuggestions returns early while this flag is set.
            _proVolumeWorkerRunning = false;
        }
        if (!_isClosing)
            TryPresentProSuggestions();
    }

    /// <summary>
    /// If any condition blocks a dialog, the pending state stays in place for the next Activated
    /// event or worker completion. The pending update is cleared before its box appears, so it is
    /// offered once.
    /// </summary>
    private void TryPresentProSuggestions()
    {
        if (App.IsDiagnosticMode || _isClosing || _isConverting || !IsActive || !IsEnabled ||
            OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
        {
            return;
        }
        if (_proPendingApplicationUpdate is { } release)
        {
            _proPendingApplicationUpdate = null;
            if (MessageBox.Show(this, release.Message + "\n\n" + T("Open the download page?"),
                    T("Application update"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                OpenProExternalPage(release.DownloadUrl ?? release.ReleasePage);
            }
        }
        // Low-volume findings wait until the worker is idle, so they are offered together in a
        // single prompt.
        if (!_proPreferences.DetectLowVolume || _proVolumeWorkerRunning || _proLowVolumeSuggestions.Count == 0)
            return;
        // The snapshot is taken and the store is cleared before asking. Declining therefore drops
        // the findings, and because their sources stay recorded as analyzed, an unchanged file is
        // not offered again.
        var suggestions = _proLowVolumeSuggestions
            .Where(s => _mediaItems.Contains(s.Key) && !s.Key.ProEditing.NormalizePeak)
            .ToArray();
        _proLowVolumeSuggestions.Clear();
        if (suggestions.Length == 0)
            return;
        // Only the first five names are listed, while the count covers every suggestion.
        var names = string.Join("\n", suggestions.Take(5).Select(s => s.Key.FileName));
        var answer = MessageBox.Show(this,
            T("Low audio volume was detected in {0} file(s):\n\n{1}\n\nApply peak normalization to −1 dB when converting? Original files stay unchanged. You can turn off this suggestion in Preferences.", suggestions.Length, names),
            T("Improve low audio volume"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
            return;
        foreach (var (item, analysis) in suggestions)
        {
            if (!File.Exists(item.FilePath))
                continue;
            // If the file's key differs from the one stored with the analysis, the old gain is not
            // applied and the item is queued for a fresh analysis instead.
            var key = ProColorAnalysisService.SourceKey(item.FilePath);
            if (analysis.SourceKey != key)
            {
                QueueProLowVolumeAnalysis(item);
                continue;
            }
            // The editing record is copied with the new gain and source key. NormalizeAudio is
            // then switched off so the two normalization options are not both set.
            item.ProEditing = item.ProEditing with
            {
                NormalizePeak = true,
                PeakNormalizationGainDb = analysis.SuggestedPeakGainDb,
                PeakAnalysisSourceKey = key
            };
            item.NormalizeAudio = false;
            item.NotifyEditSummary();
        }
        // The change counts as an edit: the project is marked dirty, an autosave is scheduled and
        // the rows are redrawn.
        _isDirty = true;
        _recoveryAutosave.Schedule();
        RefreshProRows();
    }

    private async void CheckApplicationUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckProApplicationUpdateAsync(interactive: true);
    }

    /// <summary>
    /// Interactive checks always show a result or error box. Startup checks stay silent on errors
    /// and only store an available release for TryPresentProSuggestions.
    /// </summary>
    private async Task CheckProApplicationUpdateAsync(bool interactive)
    {
        try
        {
            var release = await new ProAppUpdateService().CheckAsync(_lifetime.Token);
            if (_isClosing)
                return;
            if (interactive)
            {
                if (MessageBox.Show(this,
                        release.Message + "\n\n" + T(release.IsUpdateAvailable ? "Open the download page?" : "Open the product website?"),
                        T("Application updates"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // The direct download link is preferred when an update exists, with the
                    // release page as fallback. Otherwise the release page is opened.
                    OpenProExternalPage(release.IsUpdateAvailable
                        ? release.DownloadUrl ?? release.ReleasePage
                        : release.ReleasePage);
                }
                return;
            }
            if (release.IsUpdateAvailable)
            {
                _proPendingApplicationUpdate = release;
                TryPresentProSuggestions();
            }
        }
        catch (OperationCanceledException)
        {
            if (interactive && !_isClosing)
                MessageBox.Show(this, T("The application update check timed out. Try again later."),
                    T("Application updates"));
        }
        catch
        {
            if (interactive && !_isClosing)
                MessageBox.Show(this, T("Application release information could not be verified. Try again later or visit the product website."),
                    T("Application updates"));
        }
    }

    /// <summary>
    /// Opens through the shell so the default browser handles the address. Failures are ignored.
    /// </summary>
    private static void OpenProExternalPage(Uri address)
    {
        try
        {
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// A failed export is reported in a warning box and leaves the rest of the window unaffected.
    /// </summary>
    private void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = "FreeMP3WMAOGGConverter-diagnostics.zip",
            Filter = T("ZIP archive") + "|*.zip",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            ProPreferencesService.ExportDiagnostics(dialog.FileName, _mediaItems);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, T("Logs could not be exported. {0}", ex.Message),
                T("Export logs"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sound and folder opening happen only when there is at least one result and every result
    /// succeeded. A null OutputPath maps to a null directory, which Directory.Exists rejects, so
    /// the first existing output folder is opened. Analysis is then requeued for all items, and
    /// unchanged files are skipped by the dedupe key.
    /// </summary>
    private Task CompleteProConversionAsync(IReadOnlyList<ConversionResult> results)
    {
        if (!_isClosing && results.Count > 0 && results.All(r => r.Success) && !App.IsDiagnosticMode)
        {
            if (_proPreferences.PlayCompletionSound)
            {
                try { System.Media.SystemSounds.Asterisk.Play(); }
                catch { }
            }
            if (_proPreferences.OpenOutputFolderWhenFinished)
            {
                var directory = results.Select(r => r.OutputPath is null ? null : Path.GetDirectoryName(r.OutputPath))
                    .FirstOrDefault(Directory.Exists);
                if (directory is not null)
                {
                    try { Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }); }
                    catch { }
                }
            }
        }
        foreach (var item in _mediaItems)
            QueueProLowVolumeAnalysis(item);
        Dispatcher.BeginInvoke(TryPresentProSuggestions, System.Windows.Threading.DispatcherPriority.Background);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reordering is blocked during conversion, closing, online download or disc import.
    /// </summary>
    private bool ProQueueCanReorder => !_isConverting && !_isClosing
        && _onlineDownloadCancellation is null && _discImportCancellation is null;

    /// <summary>
    /// If the pressed row is not selected, it becomes the only selection; otherwise the whole
    /// selection is dragged, in queue order rather than click order. The event is handled so the
    /// ListBox does not change the selection itself.
    /// </summary>
    private void ProQueueGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!ProQueueCanReorder || sender is not FrameworkElement { Tag: MediaItem item } || _mediaItems.Count < 2)
            return;
        if (!MediaList.SelectedItems.Contains(item))
        {
            MediaList.SelectedItems.Clear();
            MediaList.SelectedItem = item;
        }
        _proQueueDragItems = _mediaItems.Where(candidate => MediaList.SelectedItems.Contains(candidate)).ToArray();
        _proQueueDragStart = e.GetPosition(MediaList);
        MediaList.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// A drag starts only once the pointer moves past the system minimum distance on either axis.
    /// DoDragDrop blocks until the drop ends, and _proQueueDragging makes moves during that time
    /// return at once. The finally block resets the state even if the drag throws.
    /// </summary>
    private void ProQueue_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_proQueueDragging || _proQueueDragStart is not { } start)
            return;
        if (e.LeftButton != MouseButtonState.Pressed || !ProQueueCanReorder)
        {
            ResetProQueueDrag();
            return;
        }
        var point = e.GetPosition(MediaList);
        if (Math.Abs(point.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var items = _proQueueDragItems.Where(_mediaItems.Contains).ToArray();
        if (items.Length == 0)
        {
            ResetProQueueDrag();
            return;
        }
        _proQueueDragging = true;
        _proQueueScrollViewer = FindProQueueScrollViewer(MediaList);
        try
        {
            var data = new DataObject();
            data.SetData(ProQueueDragFormat,
                new QueueDragPayload(_proQueueDragOwner, items));
            DragDrop.DoDragDrop(MediaList, data, DragDropEffects.Move);
        }
        finally
        {
            _proQueueDragging = false;
            ResetProQueueDrag();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Releasing the button without dragging clears the recorded start point, so later moves cannot
    /// begin a drag.
    /// </summary>
    private void ProQueue_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_proQueueDragging)
            ResetProQueueDrag();
    }

    /// <summary>
    /// Only this queue's own drag format is handled. Auto-scrolling fires when the pointer is
    /// within 30 px of the top or bottom edge, at most once every 90 ms by TickCount64.
    /// </summary>
    private void ProQueue_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(ProQueueDragFormat))
            return;
        e.Handled = true;
        if (!TryGetProQueueDrag(e, out _))
        {
            e.Effects = DragDropEffects.None;
            RemoveProQueueInsertion();
            return;
        }
        e.Effects = DragDropEffects.Move;
        var position = e.GetPosition(MediaList);
        if (Environment.TickCount64 - _proQueueLastScroll >= 90 && _proQueueScrollViewer is { } scroller)
        {
            if (position.Y < 30)
                scroller.LineUp();
            else if (position.Y > MediaList.ActualHeight - 30)
                scroller.LineDown();
            _proQueueLastScroll = Environment.TickCount64;
        }
        ProQueueInsertionIndex(e, out var lineY);
        ShowProQueueInsertion(lineY);
    }

    private void ProQueue_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(ProQueueDragFormat))
            return;
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        RemoveProQueueInsertion();
        if (!TryGetProQueueDrag(e, out var payload))
            return;
        var insertion = ProQueueInsertionIndex(e, out _);
        var reordered = BuildProQueueReorder(_mediaItems.ToArray(), payload.Items, insertion);
        if (reordered.SequenceEqual(_mediaItems))
            return;
        // Applying the order front to back keeps the earlier positions settled. For [A,B,C]
        // reordered to [C,A,B], index 0 needs C from 2, so Move(2,0) yields [C,A,B] and the
        // remaining indexes already match.
        for (var targetIndex = 0; targetIndex < reordered.Count; targetIndex++)
        {
            var sourceIndex = _mediaItems.IndexOf(reordered[targetIndex]);
            if (sourceIndex != targetIndex)
                _mediaItems.Move(sourceIndex, targetIndex);
        }
        MediaList.SelectedItems.Clear();
        // The dragged items are selected again so the user can see and drag them once more.
        foreach (var selected in payload.Items.Where(_mediaItems.Contains))
            MediaList.SelectedItems.Add(selected);
        _isDirty = true;
        _recoveryAutosave.Schedule();
        UpdateQueueState();
        e.Effects = DragDropEffects.Move;
    }

    private void ProQueue_DragLeave(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(ProQueueDragFormat))
            RemoveProQueueInsertion();
    }

    /// <summary>
    /// The payload is accepted only when reordering is allowed, it holds at least one item, its
    /// owner token equals this window's _proQueueDragOwner and every item is still in the queue.
    /// </summary>
    private bool TryGetProQueueDrag(DragEventArgs e, out QueueDragPayload payload)
    {
        payload = null!;
        if (ProQueueCanReorder &&
            e.Data.GetData(ProQueueDragFormat) is QueueDragPayload { Items.Length: > 0 } value &&
            value.Owner == _proQueueDragOwner &&
            !value.Items.Any(item => !_mediaItems.Contains(item)))
        {
            payload = value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Over a row, the pointer in the top half inserts before it and the bottom half inserts after
    /// it. A pointer at y=30 in a 40 px row at index 3 gives index 4. The line position is kept
    /// between 2 and the list height minus 2.
    /// </summary>
    private int ProQueueInsertionIndex(DragEventArgs e, out double lineY)
    {
        var source = e.OriginalSource as DependencyObject;
        var container = source is null ? null : ItemsControl.ContainerFromElement(MediaList, source) as ListBoxItem;
        if (container?.DataContext is MediaItem target)
        {
            var pointer = e.GetPosition(container);
            var after = pointer.Y >= container.ActualHeight / 2;
            var top = container.TranslatePoint(new Point(0, 0), MediaList).Y;
            lineY = Math.Clamp(top + (after ? container.ActualHeight : 0), 2,
                Math.Max(2, MediaList.ActualHeight - 2));
            return _mediaItems.IndexOf(target) + (after ? 1 : 0);
        }
        // Over empty space the insertion goes to the end. The line is drawn under the last row
        // when its container exists, and otherwise stays near the bottom edge.
        lineY = Math.Max(2, MediaList.ActualHeight - 3);
        if (_mediaItems.Count > 0 &&
            MediaList.ItemContainerGenerator.ContainerFromIndex(_mediaItems.Count - 1) is ListBoxItem last)
        {
            lineY = Math.Clamp(last.TranslatePoint(new Point(0, last.ActualHeight), MediaList).Y,
                2, Math.Max(2, MediaList.ActualHeight - 2));
        }
        return _mediaItems.Count;
    }
}
