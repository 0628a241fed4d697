/*
 * Manages the window's project lifecycle and the ways media enters the queue: saving, loading and
 * autosaving projects, adding local files, disc folder titles and online sources, and removing
 * items. Projects are saved by taking a snapshot of the media list and the output controls, and
 * loaded by doing the reverse. Loading prepares every item first and only replaces the current
 * list after the user agrees to discard or save unsaved work. The dirty flag, the current project
 * path and the recovery file are shared by saving, discarding and autosave. Prepared disc titles
 * are released whenever an item is dropped, rejected as a duplicate or replaced.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace FreeVideoConverter;

public partial class MainWindow
{
    /// <summary>
    /// Saves to the current project path, or asks for one when none is set. It returns false if the
    /// dialog is cancelled or the write fails, and true only after a successful save, which also
    /// clears the dirty flag.
    /// </summary>
    private bool TrySaveProject()
    {
        var path = _currentProjectPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new SaveFileDialog
            {
                Title = T("Save project"),
                Filter = LocalizeFilter("Free Video Converter project|*.fvcproject"),
                DefaultExt = ".fvcproject",
                AddExtension = true,
                FileName = "Video conversion project"
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            ProjectService.Save(path, CaptureProject());
            // The path is stored only after Save succeeds, so if the first save of an untitled
            // project fails, the next save asks for a location again.
            _currentProjectPath = path;
            _isDirty = false;
            // The saved file now holds the work, so the recovery copy is removed. A failure to
            // delete it is ignored so that it cannot turn a successful save into an error.
            try { if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath); }
            catch { }
            OverallStatusText.Text = T("Project saved");
            DetailStatusText.Text = path;
            return true;
        }
        catch
        {
            MessageBox.Show(this, T("The project could not be saved to the selected location."),
                T("Save project"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the current project may be replaced. Yes returns the result of the save,
    /// so a cancelled or failed save keeps the project. No discards the changes, and Cancel or
    /// closing the box returns false.
    /// </summary>
    private bool ConfirmDiscardOrSaveCurrentProject()
    {
        // An empty list has nothing worth keeping, so it never prompts, even when the project is
        // marked dirty.
        if (!_isDirty || _mediaItems.Count == 0) return true;
        var result = MessageBox.Show(this,
            T("Save changes to the current project before replacing it?"),
            T("Unsaved project"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return result switch
        {
            MessageBoxResult.Yes => TrySaveProject(),
            MessageBoxResult.No => DiscardUnsavedChanges(),
            _ => false
        };
    }

    /// <summary>
    /// Always returns true so that it can serve directly as the No branch of the confirmation
    /// switch. It clears the dirty flag and removes the recovery file, ignoring any delete failure.
    /// </summary>
    private bool DiscardUnsavedChanges()
    {
        _isDirty = false;
        try { if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath); }
        catch { }
        return true;
    }

    /// <summary>
    /// Works in two phases: every saved item is rebuilt into a separate list, and only then is the
    /// window's state swapped. A project with no readable items, or a refused confirmation,
    /// therefore leaves the current queue untouched. Returns false only when the user declines the
    /// replacement.
    /// </summary>
    private async Task<bool> LoadProjectAsync(VideoProject project, string? projectPath = null,
        bool markDirty = false, bool confirmReplace = true)
    {
        var preparedItems = new List<MediaItem>();
        // Source identities are compared case-insensitively, so two entries that differ only by
        // letter case count as duplicates.
        var preparedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = 0;
        foreach (var saved in project.Items)
        {
            MediaItem? item = null;
            try
            {
                if (saved.OnlineSource is not null)
                {
                    // A null result is turned into an exception so that the catch below counts
                    // this entry as missing, as it does for other failures.
                    item = ProjectService.RestoreOnlineItem(saved)
                        ?? throw new InvalidDataException("The online input could not be restored.");
                }
                else if (saved.DiscTitle is not null)
                {
                    var discTitle = ProjectService.RestoreDiscTitle(saved.DiscTitle);
                    // One title is passed in, and Single throws unless exactly one item comes
                    // back. That also lands in the catch and is counted as missing.
                    var imports = await _discTitleAdapter.CreateMediaItemsAsync(new[] { discTitle }, cancellationToken: _lifetime.Token);
                    item = imports.Single();
                }
                else if (!File.Exists(saved.FilePath))
                {
                    // A deleted or moved local file is skipped without an error and counted for
                    // the status message.
                    missing++;
                    continue;
                }
                else item = await _probeService.ProbeAsync(saved.FilePath, _lifetime.Token);
                // Saved per-item settings are applied to probed and disc items. Online items are
                // not passed to ApplyItem.
                if (saved.OnlineSource is null) ProjectService.ApplyItem(item, saved);
                // A repeated source identity is kept only when it carries a queue job id.
                // Otherwise it is released. For example, two saved entries for one path, the
                // second without a job id, yield one prepared item.
                if (preparedPaths.Add(item.SourceIdentity) || saved.QueueJobId is not null)
                    preparedItems.Add(item);
                else
                    await _discTitleAdapter.ReleaseAsync(item);
            }
            catch
            {
                // The item may already exist if the failure came after it was created, for example
                // in ApplyItem, so its disc resources are released before it is counted as
                // missing.
                if (item is not null) await _discTitleAdapter.ReleaseAsync(item);
                missing++;
            }
        }
        // A project with three entries that are all unreadable throws here, before the user is
        // asked anything. A project with zero entries loads as an empty queue.
        if (project.Items.Count > 0 && preparedItems.Count == 0)
            throw new InvalidDataException("No readable project media remains.");
        if (confirmReplace && !ConfirmDiscardOrSaveCurrentProject())
        {
            // The user kept the current project, so the disc titles prepared for the new one are
            // released.
            ReleasePreparedDiscTitles(preparedItems);
            return false;
        }
        // These flags stop SaveRecovery and the autosave from writing a half-replaced list during
        // the swap. The finally block resets them even if applying the options throws.
        _isLoadingProject = true;
        _recoveryAutosave.Suspended = true;
        try
        {
            // Disc titles held by the outgoing items are released before the list is cleared.
            ReleasePreparedDiscTitles(_mediaItems);
            _mediaItems.Clear();
            _knownPaths.Clear();
            foreach (var item in preparedItems) _mediaItems.Add(item);
            foreach (var path in preparedPaths) _knownPaths.Add(path);
            // Thumbnail loading is not awaited, so the project finishes loading while the images
            // are fetched.
            foreach (var online in preparedItems.Where(item => item.IsOnlineSource)) LoadOnlineThumbnailAsync(online);
            ApplyProjectOptions(project.Options);
            _currentProjectPath = projectPath;
            // Callers can mark the loaded content as unsaved through markDirty. Otherwise it
            // starts clean.
            _isDirty = markDirty;
            OverallStatusText.Text = T("Loaded {0} project item(s)", _mediaItems.Count);
            DetailStatusText.Text = missing == 0 ? T("Project restored") : T("{0} missing or unreadable item(s) were skipped", missing);
        }
        finally
        {
            _isLoadingProject = false;
            _recoveryAutosave.Suspended = false;
            // The queue state is refreshed and an autosave is scheduled only after the suspension
            // is lifted, so autosave resumes from the new state.
            UpdateQueueState();
            _recoveryAutosave.Schedule();
        }
        return true;
    }

    /// <summary>
    /// Builds the snapshot that both project saving and recovery write. For disc items, the
    /// adapter's preparation source is stored alongside them. Other items get a null preparation,
    /// which passes a null source. If no preset is selected, "mp4-h264" is stored.
    /// </summary>
    private VideoProject CaptureProject()
    {
        return new()
        {
            Items = _mediaItems.Select(item =>
            {
                _discTitleAdapter.TryGetPreparationInfo(item, out var preparation);
                return ProjectService.CaptureItem(item, preparation?.Source);
            }).ToList(),
            Options = new()
            {
                PresetId = (PresetCombo.SelectedItem as ConversionPreset)?.Id ?? "mp4-h264",
                OutputDirectory = OutputFolderText.Text.Trim(),
                Resolution = SelectedContent(ResolutionCombo),
                FrameRate = SelectedContent(FrameRateCombo),
                AudioBitrate = SelectedContent(AudioBitrateCombo),
                Quality = (int)QualitySlider.Value,
                UseHardware = HardwareCheck.IsChecked == true,
                PreserveMetadata = MetadataCheck.IsChecked == true,
                PreserveAllTracks = TracksCheck.IsChecked == true,
                HdrHandling = SelectedContent(HdrCombo),
                RateMode = _rateMode.ToString(),
                VideoBitrateKbps = _videoBitrateKbps,
                TargetSizeMb = _targetSizeMb,
                TwoPass = _twoPass,
                JoinFiles = JoinCheck.IsChecked == true,
                JoinStrategy = _joinStrategy.ToString(),
                EncodingOptions = _proEncodingOptions
            }
        };
    }

    /// <summary>
    /// The reverse of CaptureProject. Numeric values are clamped into fixed ranges: a quality of 60
    /// becomes 51 and 0 becomes 1, a bitrate of 50 becomes 100, and a target size of 0 becomes 1. A
    /// missing encoding options object is replaced with a new default one.
    /// </summary>
    private void ApplyProjectOptions(VideoProjectOptions options)
    {
        // The preset is selected with false as the second argument, unlike the true used when an
        // output target is clicked.
        SelectPreset(options.PresetId, false);
        OutputFolderText.Text = options.OutputDirectory;
        SelectComboByContent(ResolutionCombo, options.Resolution, 0);
        SelectComboByContent(FrameRateCombo, options.FrameRate, 0);
        SelectComboByContent(AudioBitrateCombo, options.AudioBitrate, 2);
        QualitySlider.Value = Math.Clamp(options.Quality, 1, 51);
        _proEncodingOptions = options.EncodingOptions ?? new ProEncodingOptions();
        HardwareCheck.IsChecked = options.UseHardware;
        MetadataCheck.IsChecked = options.PreserveMetadata;
        TracksCheck.IsChecked = options.PreserveAllTracks;
        SelectComboByContent(HdrCombo, options.HdrHandling, 0);
        // An unknown or missing rate mode name falls back to Quality. An unknown join strategy falls
        // back to Auto in the same way.
        _rateMode = Enum.TryParse<EncodingRateMode>(options.RateMode, out var rateMode) ? rateMode : EncodingRateMode.Quality;
        _videoBitrateKbps = Math.Clamp(options.VideoBitrateKbps, 100, 200000);
        _targetSizeMb = Math.Clamp(options.TargetSizeMb, 1, 1000000);
        _twoPass = options.TwoPass;
        _joinStrategy = Enum.TryParse<JoinStrategy>(options.JoinStrategy, out var strategy) ? strategy : JoinStrategy.Auto;
        // The join box is ticked only when the project asked for joining and at least two join
        // parts are included. A saved join request with a single included part ends up unticked.
        JoinCheck.IsChecked = options.JoinFiles && IncludedJoinPartCount >= 2;
    }

    /// <summary>
    /// Autosave target. It does nothing before the window has loaded, while a project is loading,
    /// or in diagnostic mode. It also does nothing when unrestored recovery must be kept and the
    /// list is empty, which leaves any existing recovery file in place.
    /// </summary>
    private void SaveRecovery()
    {
        if (!IsLoaded || _isLoadingProject || App.IsDiagnosticMode ||
            (_proKeepUnrestoredRecovery && _mediaItems.Count == 0)) return;
        try
        {
            // A clean or empty session removes the recovery file, and a dirty one with items
            // overwrites it with a fresh snapshot. File errors are swallowed so that autosave
            // never interrupts the user.
            if (!_isDirty || _mediaItems.Count == 0)
            {
                if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath);
            }
            else
            {
                ProjectService.Save(ProjectService.RecoveryPath, CaptureProject());
            }
        }
        catch { }
    }

    private void AddVideo_Click(object sender, RoutedEventArgs e)
    {
        // Each Add handler differs only in the dialog title and the extension filter it passes on.
        AddFilesWithFilter("Add video files", "Video files|*.mp4;*.m4v;*.mkv;*.avi;*.mov;*.wmv;*.webm;*.mpg;*.mpeg;*.m2ts;*.mts;*.ts;*.vob;*.flv;*.3gp|All files|*.*");
    }
    private void AddAudio_Click(object sender, RoutedEventArgs e)
    {
        AddFilesWithFilter("Add audio files", "Audio files|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.ac3|All files|*.*");
    }
    private void AddPhoto_Click(object sender, RoutedEventArgs e)
    {
        AddFilesWithFilter("Add photos", "Image files|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff;*.gif|All files|*.*");
    }

    /// <summary>
    /// Imports titles from a DVD or Blu-ray folder. It scans the folder, lets the user pick titles,
    /// prepares them and adds those whose source identity is new. It returns immediately while a
    /// conversion, an online lookup or another disc import is running.
    /// </summary>
    private async void AddDvd_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || _onlineDownloadCancellation is not null || _discImportCancellation is not null) return;
        var dialog = new OpenFolderDialog { Title = T("Choose a VIDEO_TS or BDMV folder") };
        if (dialog.ShowDialog(this) != true) return;
        // Linked to the window lifetime, so closing the window also cancels the scan. It is
        // disposed when the method exits.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Lets other code wait for this import to finish. Continuations run asynchronously so that
        // waiters do not run inline inside the finally block.
        var importCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _discImportCompletion = importCompletion;
        _discImportCancellation = cancellation;
        // Starts empty so that the finally block has nothing to release when the failure happens
        // before preparation.
        IReadOnlyList<MediaItem> unownedPreparedItems = Array.Empty<MediaItem>();
        ToggleEditing(false);
        OverallStatusText.Text = T("Reading disc structure");
        DetailStatusText.Text = T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.");
        try
        {
            var progress = new Progress<DiscSourceProgress>(value =>
            {
                OverallStatusText.Text = T("Reading disc structure") + $" — {value.Percent:0}%";
                DetailStatusText.Text = string.IsNullOrWhiteSpace(value.CurrentFile)
                    ? T(value.Stage)
                    : T(value.Stage) + " · " + Path.GetFileName(value.CurrentFile);
            });
            var scan = await _discSourceImportService.ScanAsync(dialog.FolderName, cancellationToken: cancellation.Token, progress: progress);
            var picker = new DiscTitlePickerDialog(scan) { Owner = this };
            // If the picker is dismissed, only the status text is reset. The finally block still
            // re-enables editing and signals completion.
            if (picker.ShowDialog() != true)
            {
                OverallStatusText.Text = T("Ready");
                DetailStatusText.Text = T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.");
                return;
            }
            var prepareProgress = new Progress<DiscTitlePreparationProgress>(value =>
            {
                OverallStatusText.Text = $"{T(value.Stage)} — {value.Percent:0}%";
                DetailStatusText.Text = string.IsNullOrWhiteSpace(value.CurrentFile)
                    ? T("Select titles to add")
                    : Path.GetFileName(value.CurrentFile);
            });
            unownedPreparedItems = await _discTitleAdapter.CreateMediaItemsAsync(
                picker.SelectedTitles,
                progress: prepareProgress,
                cancellationToken: cancellation.Token);
            int added = 0;
            foreach (var item in unownedPreparedItems)
            {
                // A cancel between items throws here. The catch below reports it, and the finally
                // block releases whatever is still unowned.
                cancellation.Token.ThrowIfCancellationRequested();
                // The item leaves the unowned list before it is queued or released, so after a
                // cancel the finally block releases only the items not reached yet.
                unownedPreparedItems = unownedPreparedItems.Skip(1).ToArray();
                // A title already in the queue is not added again. It is released instead and does
                // not count toward the added total.
                if (_knownPaths.Add(item.SourceIdentity))
                {
                    _mediaItems.Add(item);
                    added++;
                }
                else
                {
                    await _discTitleAdapter.ReleaseAsync(item);
                }
            }
            OverallStatusText.Text = T("Added {0} file(s)", added);
            DetailStatusText.Text = T("Choose an output preset, then convert.");
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Cancelled");
            DetailStatusText.Text = T("No disc titles were added.");
        }
        catch (DiscSourceException ex)
        {
            // A protected source always gets the fixed explanation. Other disc errors show the
            // exception's own message.
            string message = ex.Code == DiscSourceErrorCode.ProtectedSource
                ? T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.") + " " + T("This importer does not decrypt or bypass CSS, AACS, BD+, or other access controls.")
                : T(ex.Message);
            OverallStatusText.Text = T("Disc titles");
            DetailStatusText.Text = message;
            MessageBox.Show(this, message, T("Disc titles"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception)
        {
            string message = T("The disc structure could not be read or prepared. Check that it is complete, unencrypted, and still available.");
            OverallStatusText.Text = T("Disc titles");
            DetailStatusText.Text = message;
            MessageBox.Show(this, message, T("Disc titles"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            foreach (var item in unownedPreparedItems)
                await _discTitleAdapter.ReleaseAsync(item);
            // Cleared only if it still points to this import's source, so a newer import's state
            // is never wiped.
            if (ReferenceEquals(_discImportCancellation, cancellation)) _discImportCancellation = null;
            // Editing is not re-enabled while the window is closing.
            if (!_isClosing) ToggleEditing(true);
            UpdateQueueState();
            importCompletion.TrySetResult(true);
            if (ReferenceEquals(_discImportCompletion, importCompletion)) _discImportCompletion = null;
        }
    }

    private async void AddUrl_Click(object sender, RoutedEventArgs e) => await AddOnlineUrlAsync();

    /// <summary>
    /// Asks for one or more URLs, reads their source information and adds them to the queue. After
    /// a failure it records the URL and, for download exceptions, the diagnostic log so that the
    /// failure actions can show them.
    /// </summary>
    private async Task AddOnlineUrlAsync(string? initialUrl = null)
    {
        if (_isClosing || _isConverting || _onlineDownloadCancellation is not null) return;
        var dialog = new OnlineUrlDialog { Owner = this };
        if (initialUrl is not null) dialog.UrlText.Text = initialUrl;
        if (dialog.ShowDialog() != true) return;
        ResetOnlineFailureNotice();
        // A non-null value also marks an online lookup as running, which blocks new URL and disc
        // imports until the finally block clears it.
        _onlineDownloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        ToggleEditing(false);
        OverallStatusText.Text = T("Adding online inputs…");
        DetailStatusText.Text = T("Reading source information. No video is downloaded at this step.");
        try
        {
            var progress = new Progress<(int Complete, int Total)>(value =>
            {
                // Progress reports come in as complete/total counts, for example 3 of 5. They are
                // ignored once closing has begun.
                if (!_isClosing) DetailStatusText.Text = T("Reading source information. No video is downloaded at this step.") + $" ({value.Complete}/{value.Total})";
            });
            var sources = await dialog.BuildSourcesAsync(_onlineDownloadCancellation.Token, progress);
            await AddOnlineSourcesAsync(sources, _onlineDownloadCancellation.Token);
            // After a successful add, a warning from building the sources replaces the detail
            // text.
            if (!string.IsNullOrWhiteSpace(dialog.SourceBuildWarning)) DetailStatusText.Text = dialog.SourceBuildWarning;
        }
        catch (OperationCanceledException)
        {
            if (!_isClosing) OverallStatusText.Text = T("Adding links cancelled");
        }
        catch (Exception exception)
        {
            // While closing, the window is not updated and no dialog is shown.
            if (_isClosing) return;
            OverallStatusText.Text = T("Could not add the online input");
            DetailStatusText.Text = exception.Message;
            _lastFailedOnlineLookupUrl = dialog.MediaUrl;
            if (exception is OnlineDownloadException online)
            {
                _lastOnlineDiagnosticLog = online.DiagnosticLog;
                _lastOnlineDiagnosticError = online.Message;
                OnlineImportLogButton.Visibility = Visibility.Visible;
                OnlineFailureActions.Visibility = Visibility.Visible;
            }
            MessageBox.Show(this, exception.Message, T("Online video"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Disposing and clearing the source ends the busy state, so new imports can start.
            _onlineDownloadCancellation?.Dispose();
            _onlineDownloadCancellation = null;
            if (!_isClosing)
            {
                ToggleEditing(true);
                UpdateQueueState();
            }
        }
    }

    /// <summary>
    /// Reports how the last temporary-download cleanup went. A missing result counts as success.
    /// When files remain, Yes retries the cleanup, No opens the parent folder, and Cancel only
    /// leaves the status text showing the path.
    /// </summary>
    private async Task ReportOnlineCleanupAsync()
    {
        var result = _onlineMediaService.LastCleanupResult;
        if (result is null || result.Succeeded)
        {
            DetailStatusText.Text = T("The incomplete temporary download was removed safely.");
            return;
        }
        DetailStatusText.Text = T("Temporary download files remain at {0}.", result.Path);
        var selection = MessageBox.Show(this,
            T("Some temporary download files could not be removed because another program is using them.\n\nLocation: {0}\n\nYes: retry cleanup now\nNo: open the containing folder", result.Path),
            T("Cleanup needs attention"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (selection == MessageBoxResult.Yes)
        {
            var retry = await _onlineMediaService.RetryCleanupAsync(result.Path);
            DetailStatusText.Text = retry.Succeeded
                ? T("The incomplete temporary download was removed safely.")
                : T("Cleanup is still pending. The application will retry it at the next start: {0}", retry.Path);
        }
        else if (selection == MessageBoxResult.No)
        {
            // The folder is opened through the shell only if the parent directory exists.
            var folder = Directory.GetParent(result.Path)?.FullName;
            if (folder is not null && Directory.Exists(folder))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Opens a multi-select file dialog and passes the chosen paths to AddPathsAsync without
    /// awaiting it.
    /// </summary>
    private void AddFilesWithFilter(string title, string filter)
    {
        var dialog = new OpenFileDialog
        {
            Title = T(title),
            Multiselect = true,
            CheckFileExists = true,
            Filter = LocalizeFilter(filter)
        };
        if (dialog.ShowDialog(this) == true)
            AddPathsAsync(dialog.FileNames);
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        // The combined filter joins the video, audio and image extensions used by the separate Add
        // handlers.
        var dialog = new OpenFileDialog
        {
            Title = T("Add media files"),
            Multiselect = true,
            CheckFileExists = true,
            Filter = LocalizeFilter("Media files|*.mp4;*.m4v;*.mkv;*.avi;*.mov;*.wmv;*.webm;*.mpg;*.mpeg;*.m2ts;*.mts;*.ts;*.vob;*.flv;*.3gp;*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.ac3;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff;*.gif|All files|*.*")
        };
        if (dialog.ShowDialog(this) == true)
            AddPathsAsync(dialog.FileNames);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void EditSelected_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no media item is selected.
        if (MediaList.SelectedItem is MediaItem item) OpenEditor(item);
    }

    /// <summary>
    /// The item comes from the clicked button's Tag. Removal is ignored during a conversion. Its
    /// disc title is released and its identity is forgotten, so the same source can be added again
    /// later.
    /// </summary>
    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || sender is not Button { Tag: MediaItem item }) return;
        ReleasePreparedDiscTitles(new[] { item });
        _knownPaths.Remove(item.SourceIdentity);
        _mediaItems.Remove(item);
        UpdateQueueState();
    }

    /// <summary>
    /// Iterates over a copy, so the caller can pass the live media list and clear it afterwards.
    /// Each release is waited on synchronously, one after another.
    /// </summary>
    private void ReleasePreparedDiscTitles(IEnumerable<MediaItem> items)
    {
        foreach (var item in items.ToArray())
            _discTitleAdapter.ReleaseAsync(item).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Disc presets open an authoring dialog for the included items. Any other preset is selected,
    /// the output settings are shown, and conversion starts if the settings are confirmed. With an
    /// empty queue, the add-files dialog opens instead.
    /// </summary>
    private void OutputTarget_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: OutputTargetViewModel target } ||
            !target.IsEnabled || target.Definition.PresetId is not { } presetId)
            return;
        if (presetId is "disc-dvd")
        {
            if (_isConverting) return;
            if (_mediaItems.Count == 0) { AddFiles_Click(sender, e); return; }
            var items = IncludedItems;
            if (items.Count == 0) { OverallStatusText.Text = T("Check at least one file to convert."); return; }
            var dialog = new DiscAuthoringDialog(items, OutputFolderText.Text.Trim()) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                // An ISO path takes precedence over the output folder. The chosen path is written
                // to every included item.
                string output = dialog.Result.IsoPath ?? dialog.Result.DvdFolder;
                foreach (var item in items) item.OutputPath = output;
                OverallStatusText.Text = T("DVD creation completed");
                DetailStatusText.Text = output ?? OutputFolderText.Text;
                UpdateQueueState();
            }
            return;
        }
        if (presetId is "disc-bluray")
        {
            if (_isConverting) return;
            if (_mediaItems.Count == 0) { AddFiles_Click(sender, e); return; }
            var items = IncludedItems;
            if (items.Count == 0) { OverallStatusText.Text = T("Check at least one file to convert."); return; }
            var dialog = new BluRayAuthoringDialog(items, OutputFolderText.Text.Trim()) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                // Same precedence as for DVD: the ISO path first, then the Blu-ray folder.
                string output = dialog.Result.IsoPath ?? dialog.Result.BluRayFolder;
                foreach (var item in items) item.OutputPath = output;
                OverallStatusText.Text = T("Blu-ray creation completed");
                DetailStatusText.Text = output ?? OutputFolderText.Text;
                UpdateQueueState();
            }
            return;
        }
        // Reached only for non-disc presets, because both disc branches return above.
        SelectPreset(presetId, true);
        if (ShowOutputSettings(true)) Convert_Click(sender, e);
    }

    /// <summary>
    /// The page index never drops below zero.
    /// </summary>
    private void PreviousFormatPage_Click(object sender, RoutedEventArgs e) { _formatPage = Math.Max(0, _formatPage - 1); UpdateFormatPage(); }
    /// <summary>
    /// The last page is (count − 1) / ProCardsPerPage, rounded down. With 25 cards and 12 per page,
    /// that is 24 / 12 = 2. With no cards, −1 / 12 truncates to 0.
    /// </summary>
    private void NextFormatPage_Click(object sender, RoutedEventArgs e) { _formatPage = Math.Min(Math.Max(0, (FilteredProCards().Count - 1) / ProCardsPerPage), _formatPage + 1); UpdateFormatPage(); }
}
