/*
 * Applies output settings chosen in the preset browser, custom preset and output settings dialogs,
 * and adds media files to the queue and converts them. Each dialog path writes its result into the
 * preset combo, the resolution, frame rate and audio combos, the quality slider, the checkboxes
 * and the rate fields (_rateMode, _videoBitrateKbps, _targetSizeMb, _twoPass,
 * _proEncodingOptions). It then marks the window dirty, schedules an autosave and saves settings.
 * Adding files probes up to three files at a time and appends the results in input order.
 * Convert_Click checks that the output is compatible, creates the output folder, then runs either
 * one joined job or per-item jobs, and its finally block clears all conversion state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Presentation;
using FreeVideoConverter.Services;
namespace FreeVideoConverter
{
public partial class MainWindow
    {
        #region Pro encoding options and format behavior

        /// <summary>
        /// Opens the output settings dialog without the convert action. Convert_Click runs only
        /// when ShowOutputSettings returns true, which needs the dialog to be accepted and to
        /// report ConvertRequested.
        /// </summary>
        private void OutputSettings_Click(object sender, RoutedEventArgs e)
        {
            if (ShowOutputSettings(convertAction: false))
            {
                Convert_Click(sender, e);
            }
        }
/// <summary>
/// Does nothing while a conversion runs or when no preset is selected. The baseline comes from the
/// current controls with joining off. ProCanApplyPreset is passed to the browser so it can filter
/// presets against the queue.
/// </summary>
private void BrowsePresets_Click(object sender, RoutedEventArgs e)
        {
            if (_isConverting || PresetCombo.SelectedItem is not ConversionPreset selectedPreset) return;

            var baseline = CreateCurrentSettings(selectedPreset, OutputFolderText.Text.Trim(), false);
            var dialog = new PresetBrowserDialog(_hardware, baseline, _presetCatalogService, null, ProCanApplyPreset) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.SelectedDescriptor is not PresetDescriptor descriptor) return;
            var settings = descriptor.CreateSettings(OutputFolderText.Text.Trim(), _joinStrategy);
            // Called before any control or field is overwritten, in the same order as the custom
            // preset and output settings paths.
            PrepareProGlobalSettingsChange();
            // applyDefaults is left false so the preset's own defaults don't replace the
            // descriptor's values, which are applied right after.
            SelectPreset(settings.Preset.Id);
            SelectComboByContent(ResolutionCombo, settings.Resolution);
            SelectComboByContent(FrameRateCombo, settings.FrameRate);
            // A zero or negative bitrate leaves the current audio selection alone; 192 selects
            // "192 kbps".
            if (settings.AudioBitrate > 0) SelectComboByContent(AudioBitrateCombo, $"{settings.AudioBitrate} kbps", 2);
            // Keeps quality inside the slider range 1–51, so a descriptor value of 0 becomes 1 and
            // 60 becomes 51.
            QualitySlider.Value = Math.Clamp(settings.Quality, 1, 51);
            _proEncodingOptions = settings.EncodingOptions;
            _rateMode = settings.RateMode;
            _videoBitrateKbps = settings.VideoBitrateKbps;
            _targetSizeMb = settings.TargetSizeMb;
            _twoPass = settings.TwoPass;
            // Hardware, metadata, track and HDR choices are taken only from custom profiles. A
            // built-in preset that needs a hardware encoder only forces hardware acceleration on;
            // otherwise those controls keep their current state.
            if (descriptor.CustomProfile is not null)
            {
                HardwareCheck.IsChecked = settings.UseHardwareAcceleration;
                MetadataCheck.IsChecked = settings.PreserveMetadata;
                TracksCheck.IsChecked = settings.PreserveAllTracks;
                SelectComboByContent(HdrCombo, settings.HdrHandling.ToString());
            }
            else if (settings.Preset.RequiredHardwareEncoder is not null)
            {
                HardwareCheck.IsChecked = true;
            }
            DetailStatusText.Text = T("Selected preset: {0}", descriptor.Name);
            _isDirty = true;
            _recoveryAutosave.Schedule();
            SaveSettings();
        }

        /// <summary>
        /// Unlike the browser path, compatibility is checked only after the dialog closes, and an
        /// incompatible profile is dropped with no message.
        /// </summary>
        private void CustomPresets_Click(object sender, RoutedEventArgs e)
        {
            if (_isConverting || PresetCombo.SelectedItem is not ConversionPreset preset) return;
            var baseline = CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), false);
            var dialog = new CustomPresetDialog(baseline, null) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.AppliedProfile is not CustomPresetProfile profile) return;
            var settings = profile.ToSettings(OutputFolderText.Text.Trim(), _joinStrategy);
            if (!ProCanApplyPreset(settings.Preset)) return;
            PrepareProGlobalSettingsChange();
            SelectPreset(settings.Preset.Id);
            SelectComboByContent(ResolutionCombo, settings.Resolution);
            SelectComboByContent(FrameRateCombo, settings.FrameRate);
            // Unlike the browser path, the audio bitrate is applied even when it is zero, and
            // quality is set without clamping.
            SelectComboByContent(AudioBitrateCombo, $"{settings.AudioBitrate} kbps", 2);
            QualitySlider.Value = settings.Quality;
            _proEncodingOptions = settings.EncodingOptions;
            HardwareCheck.IsChecked = settings.UseHardwareAcceleration;
            MetadataCheck.IsChecked = settings.PreserveMetadata;
            TracksCheck.IsChecked = settings.PreserveAllTracks;
            SelectComboByContent(HdrCombo, settings.HdrHandling.ToString());
            _rateMode = settings.RateMode; _videoBitrateKbps = settings.VideoBitrateKbps;
            _targetSizeMb = settings.TargetSizeMb; _twoPass = settings.TwoPass;
            _isDirty = true;
            _recoveryAutosave.Schedule();
            SaveSettings();
            OverallStatusText.Text = T("Applied custom preset “{0}”", profile.Name);
            DetailStatusText.Text = profile.Summary;
        }

        /// <summary>
        /// Returns true only when a preset is selected, at least one preset is compatible, the
        /// dialog is accepted and it reports that conversion was requested. Every other outcome
        /// leaves the current settings untouched and returns false.
        /// </summary>
        private bool ShowOutputSettings(bool convertAction)
        {
            if (PresetCombo.SelectedItem is not ConversionPreset preset) return false;
            // Keeps only presets that ProCanApplyPreset accepts for the current queue; the dialog
            // can offer nothing else.
            var compatiblePresets = PresetCatalog.All
                .Where(ProCanApplyPreset)
                .ToList();
            if (compatiblePresets.Count == 0)
            {
                MessageBox.Show(this, T("No output preset is compatible with every file in the current queue."), T("Output settings"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // If the selected preset is not compatible, the dialog opens on the first compatible
            // one instead.
            if (!compatiblePresets.Contains(preset)) preset = compatiblePresets[0];
            // The sample item is the first included item, else the first queued item, else null
            // when the queue is empty.
            var dialog = new OutputSettingsDialog(
                compatiblePresets,
                preset,
                OutputFolderText.Text,
                SelectedContent(ResolutionCombo),
                SelectedContent(FrameRateCombo),
                SelectedContent(AudioBitrateCombo),
                (int)QualitySlider.Value,
                HardwareCheck.IsChecked == true,
                MetadataCheck.IsChecked == true,
                TracksCheck.IsChecked == true,
                ParseHdrHandling(SelectedContent(HdrCombo)),
                convertAction,
                _rateMode, _videoBitrateKbps, _targetSizeMb, _twoPass,
                _joinStrategy,
                false,
                _proEncodingOptions,
                _mediaItems.FirstOrDefault(item => item.IsIncluded) ?? _mediaItems.FirstOrDefault())
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true) return false;

            // This path also sets the output folder and join strategy, which the two preset
            // dialogs leave alone.
            PrepareProGlobalSettingsChange();
            SelectPreset(dialog.SelectedPreset.Id);
            OutputFolderText.Text = dialog.OutputFolder;
            SelectComboByContent(ResolutionCombo, dialog.Resolution);
            SelectComboByContent(FrameRateCombo, dialog.FrameRate);
            SelectComboByContent(AudioBitrateCombo, dialog.AudioBitrate, 2);
            QualitySlider.Value = dialog.Quality;
            HardwareCheck.IsChecked = dialog.UseHardwareAcceleration;
            MetadataCheck.IsChecked = dialog.PreserveMetadata;
            TracksCheck.IsChecked = dialog.PreserveAllTracks;
            SelectComboByContent(HdrCombo, dialog.HdrHandling.ToString());
            _rateMode = dialog.RateMode;
            _videoBitrateKbps = dialog.VideoBitrateKbps;
            _targetSizeMb = dialog.TargetSizeMb;
            _twoPass = dialog.TwoPass;
            _joinStrategy = dialog.JoinStrategy;
            _proEncodingOptions = dialog.EncodingOptions;
            _isDirty = true;
            _recoveryAutosave.Schedule();
            SaveSettings();
            return dialog.ConvertRequested;
        }

        /// <summary>
        /// An unknown id falls back to the first catalog preset. Without applyDefaults only the
        /// combo selection changes and all other values stay as they are.
        /// </summary>
        private void SelectPreset(string presetId, bool applyDefaults = false)
        {
            var selectedPreset = PresetCatalog.All.FirstOrDefault(x => x.Id == presetId)
                ?? PresetCatalog.All[0];
            // The global change hook runs only for user-driven preset changes after the window has
            // loaded, not while a project is being loaded.
            if (applyDefaults && IsLoaded && !_isLoadingProject) PrepareProGlobalSettingsChange();
            PresetCombo.SelectedItem = selectedPreset;

            if (applyDefaults)
            {
                SelectComboByContent(ResolutionCombo, selectedPreset.DefaultResolution);
                SelectComboByContent(FrameRateCombo, selectedPreset.DefaultFrameRate);
                // A default quality of zero or less keeps the current slider value; a default
                // audio bitrate of zero or less keeps the current audio choice.
                if (selectedPreset.DefaultQuality > 0)
                    QualitySlider.Value = Math.Clamp(selectedPreset.DefaultQuality, 1, 51);
                if (selectedPreset.DefaultAudioBitrate > 0)
                    SelectComboByContent(AudioBitrateCombo, $"{selectedPreset.DefaultAudioBitrate} kbps", 2);
                _rateMode = selectedPreset.DefaultRateMode;
                // Bitrate is kept between 100 and 200000 kbps, so a default of 50 becomes 100.
                // Target size is kept between 1 and 1000000 MB.
                _videoBitrateKbps = Math.Clamp(selectedPreset.DefaultVideoBitrateKbps, 100, 200000);
                _targetSizeMb = Math.Clamp(selectedPreset.DefaultTargetSizeMb, 1, 1000000);
                _twoPass = selectedPreset.DefaultTwoPass;
                _proEncodingOptions = ProPresetCatalog.CreateEncodingDefaults(selectedPreset);
                if (selectedPreset.RequiredHardwareEncoder is not null)
                    HardwareCheck.IsChecked = true;
            }
            // Both refreshes run whether or not defaults were applied, so rows and formats follow
            // the newly selected preset.
            RefreshProRows();
            UpdateProFormats();
        }

        private void JoinCheck_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can fire before the named controls are ready, so it returns until the
            // window is initialized.
            if (!IsInitialized) return;
            bool enabled = JoinCheck.IsChecked == true;
            JoinTrack.SetResourceReference(Border.BackgroundProperty, enabled ? "AccentBrush" : "LineBrush");
            JoinKnob.HorizontalAlignment = enabled ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            JoinKnob.Margin = enabled ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
            // With joining on the hint reads "One output in queue order". With it off, fewer than
            // two includable parts gives "Add two files or keep ranges"; otherwise it reads "Off —
            // separate outputs".
            JoinHintText.Text = enabled ? LocalizationService.Current.Text("One output in queue order") : IncludedJoinPartCount < 2 ? LocalizationService.Current.Text("Add two files or keep ranges") : LocalizationService.Current.Text("Off — separate outputs");
            // The label shows "Join & convert" whenever joining is on, even with an empty queue,
            // while the icon still becomes "plus" for an empty queue.
            LocalizationService.Current.SetLocalizedContent(ConvertButton, enabled ? "Join & convert" : _mediaItems.Count == 0 ? "Add files" : "Convert");
            IconAssist.SetName(ConvertButton, _mediaItems.Count == 0 ? "plus" : "play");
            RefreshProRows();
            // Toggles made during startup or project loading don't mark the window dirty or
            // trigger an autosave.
            if (IsLoaded && !_isLoadingProject)
            {
                _isDirty = true;
                _recoveryAutosave.Schedule();
            }
        }

        #endregion

        #region Files and conversion

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = T("Add every supported media file in a folder"),
                Multiselect = false
            };
            // The add runs without being awaited; AddPathsAsync updates status and queue state
            // itself.
            if (dialog.ShowDialog(this) == true)
                _ = AddPathsAsync(EnumerateMediaFilesSafe(dialog.FolderName));
        }

        private async Task AddPathsAsync(IEnumerable<string> inputPaths)
        {
            // Paths passed in while a conversion runs are ignored.
            if (_isConverting) return;

            // Keeps existing files, turns them into full paths and filters by supported extension.
            // Paths already queued are then dropped wherever _knownPaths.Add returns false. The
            // Add call also records each new path as known before it is probed.
            var paths = inputPaths
                .Where(File.Exists)
                .Select(Path.GetFullPath)
                .Where(x => MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(x)))
                .Where(x => _knownPaths.Add(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Reports whether the queue was empty or only had duplicates and unsupported files.
            if (paths.Count == 0)
            {
                OverallStatusText.Text = _mediaItems.Count == 0 ? T("No supported media files found") : T("No new supported media files found");
                return;
            }

            EmptyPanel.Visibility = Visibility.Collapsed;
            OverallStatusText.Text = T("Reading {0} file(s)…", paths.Count);
            DetailStatusText.Text = T("Inspecting streams and creating thumbnails.");
            var failures = new List<string>();

            // Allows at most three probes at once; the others wait on the semaphore.
            using var semaphore = new SemaphoreSlim(3);
            try
            {
                var tasks = paths.Select(async (path, index) =>
                {
                    // A cancelled wait faults the task with OperationCanceledException, which
                    // Task.WhenAll rethrows to the outer catch. An exception thrown inside the
                    // probe, including cancellation, becomes a per-file error instead.
                    await semaphore.WaitAsync(_lifetime.Token);
                    try { return (index, Item: await _probeService.ProbeAsync(path, _lifetime.Token), Error: (string?)null); }
                    catch (Exception) { return (index, Item: null, Error: T("{0}: This media file could not be read or is unsupported.", Path.GetFileName(path))); }
                    finally { semaphore.Release(); }
                }).ToArray();

                // Probes finish in any order; sorting by index appends items in the same order as
                // the input paths.
                foreach (var result in (await Task.WhenAll(tasks)).OrderBy(x => x.index))
                {
                    if (result.Item is not null) _mediaItems.Add(result.Item);
                    else
                    {
                        // Removing the failed path lets a later add try that file again.
                        _knownPaths.Remove(paths[result.index]);
                        failures.Add(result.Error ?? T("{0}: This media file could not be read or is unsupported.", Path.GetFileName(paths[result.index])));
                    }
                }
                // With 5 paths and 2 failures this reads "Added 3; 2 could not be read", and the
                // detail line shows the first failure.
                OverallStatusText.Text = failures.Count == 0
                    ? T("Added {0} file(s)", paths.Count)
                    : T("Added {0}; {1} could not be read", paths.Count - failures.Count, failures.Count);
                DetailStatusText.Text = failures.Count == 0 ? T("Choose an output preset, then convert.") : failures[0];
            }
            catch (OperationCanceledException) { return; }
            finally { UpdateQueueState(); }
        }

        private async void Convert_Click(object sender, RoutedEventArgs e)
        {
            // An empty queue makes the button open the add-files dialog instead.
            if (_mediaItems.Count == 0) { AddFiles_Click(sender, e); return; }
            if (_isConverting) return;

            // Snapshot checkbox-selected workflow jobs. Each item may contain several trim ranges/output names.
            var queuedItems = IncludedItems;
            if (queuedItems.Count == 0) { OverallStatusText.Text = T("Check at least one file to convert."); return; }
            if (PresetCombo.SelectedItem is not ConversionPreset preset) return;
            // Joining checks the global preset against the whole queue. Separate outputs check
            // each item against its own job-options preset, or the global one when it has none.
            if (JoinCheck.IsChecked == true
                ? !IsPresetCompatible(preset)
                : queuedItems.Any(item => !ProItemCompatible(item, item.JobOptions?.ToSettings(_joinStrategy).Preset ?? preset)))
            {
                MessageBox.Show(this, T("The selected output is not compatible with every queued file. Choose one of the enabled output targets."), T("Output compatibility"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var settings = CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), JoinCheck.IsChecked == true);
            // For a join, the first queued item decides the single output's destination.
            if (settings.JoinFiles) settings = ResolveProDestination(queuedItems[0], settings);
            try
            {
                // When outputs are written beside their sources there is no global output directory to create.
                if (!_appSettings.SaveNextToSource || settings.JoinFiles)
                    Directory.CreateDirectory(settings.OutputDirectory);
            }
            catch (Exception) { MessageBox.Show(this, T("The selected output folder could not be created or opened."), T("Output folder"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            SaveSettings();
            ResetOnlineFailureNotice();

            // These flags are set before editing is disabled and are all reset in the finally
            // block, whether the run succeeds, fails or is cancelled.
            _isConverting = true;
            _isJoinConversion = settings.JoinFiles;
            _pauseAfterCurrent = false;
            ToggleEditing(false);
            // Linking to the window lifetime lets closing the window cancel the running
            // conversion.
            _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Every queued input path is protected, including items that are not checked for this
            // run.
            _conversionService.ProtectInputPaths(_mediaItems.Select(item => item.FilePath));
            DeleteEarlierSamples();
            OverallStatusText.Text = T("Converting {0} file(s)…", queuedItems.Count);
            DetailStatusText.Text = T("Preparing the first job.");

            try
            {
                if (settings.JoinFiles)
                {
                    await PrepareOnlineInputsForJoinAsync(queuedItems, _conversionCancellation.Token);
                    // Items without segments count as themselves, and segmented items are expanded
                    // into one variant per segment. The decision only shapes the status message
                    // below.
                    var losslessDecision = FfmpegCommandBuilder.EvaluateLosslessJoin(queuedItems.SelectMany(item => item.Segments.Count == 0 ? [item] : item.Segments.Select(item.CreateSegmentVariant)).ToArray(), settings);
                    var result = await _conversionService.ConvertJoinedAsync(queuedItems, settings, _hardware, _conversionCancellation.Token);
                    await CompleteProConversionAsync([result]);
                    TryRecordHistory(ConversionHistoryService.Create(queuedItems, settings, result, false));
                    OverallStatusText.Text = result.Success ? T("Joined {0} file(s)", queuedItems.Count) : T("Join failed");
                    // On success the message says stream copy when the inputs were compatible and
                    // the strategy is not Encode. Otherwise Auto shows the fallback reason and
                    // other strategies say encoded joining. On failure it shows the result's
                    // error.
                    DetailStatusText.Text = result.Success
                        ? (losslessDecision.Compatible && settings.JoinStrategy != JoinStrategy.Encode
                            ? T("Created {0} with lossless stream copy.", Path.GetFileName(result.OutputPath))
                            : settings.JoinStrategy == JoinStrategy.Auto
                                ? T("Created {0} with encoded fallback: {1}", Path.GetFileName(result.OutputPath), losslessDecision.Reason)
                                : T("Created {0} with encoded joining.", Path.GetFileName(result.OutputPath)))
                        : result.Error ?? T("Open diagnostics for details.");
                }
                else
                {
                    var results = await ConvertQueuedItemsAsync(queuedItems, settings, false, _conversionCancellation.Token);
                    await CompleteProConversionAsync(results);
                    // Failure detail shows the error of the first failed result in results order.
                    int completed = results.Count(x => x.Success), failed = results.Count - completed;
                    OverallStatusText.Text = failed == 0 ? T("Completed {0} file(s)", completed) : T("Completed {0}; failed {1}", completed, failed);
                    DetailStatusText.Text = failed == 0 ? T("Every output was finalized successfully.") : results.First(x => !x.Success).Error ?? T("Open diagnostics for details.");
                }
            }
            catch (OperationCanceledException)
            {
                OverallStatusText.Text = T("Conversion cancelled");
                var cleanup = _conversionService.LastCleanupResult;
                // Cancelling during online preparation means no conversion started for that item.
                // Otherwise the service's last cleanup result says whether a partial output
                // existed and whether it was removed.
                DetailStatusText.Text = _cancelledDuringOnlinePreparation
                    ? T("The online source download was stopped. No conversion was started for that item.")
                    : cleanup is { WasRequired: true }
                        ? (cleanup.Succeeded ? T("Partial output was removed safely.") : T("Could not remove the partial output: {0}", cleanup.Path ?? T("Unknown")))
                        : T("No partial output was created.");
                // A stopped download may leave temporary files behind; the user is told and offered a retry.
                if (_cancelledDuringOnlinePreparation && !_isClosing) await ReportOnlineCleanupAsync();
            }
            catch (OnlineDownloadException ex)
            {
                // Download failures show the exception's message in place of the general
                // "Conversion stopped" text.
                OverallStatusText.Text = T("Online input download failed");
                DetailStatusText.Text = ex.Message;
            }
            catch (Exception ex)
            {
                OverallStatusText.Text = T("Conversion stopped");
                DetailStatusText.Text = ex.Message;
            }
            finally
            {
                _isConverting = false;
                _isJoinConversion = false;
                _pauseAfterCurrent = false;
                // Cancelling any pending resume signal releases code still waiting for the queue
                // to resume after a pause.
                _resumeQueueSignal?.TrySetCanceled();
                _resumeQueueSignal = null;
                LocalizationService.Current.SetLocalizedContent(PauseQueueButton, "Pause after current file");
                IconAssist.SetName(PauseQueueButton, "pause");
                _conversionCancellation?.Dispose();
                _conversionCancellation = null;
                // Editing is not re-enabled while the window is closing.
                if (!_isClosing)
                {
                    ToggleEditing(true);
                }
            }
            // Runs after the finally block, so the retry offer sees conversion state already
            // cleared.
            if (!_isClosing) await OfferOnlineFailureRetryAsync();
        }
        #endregion
    }
}
