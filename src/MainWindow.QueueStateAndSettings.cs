/*
 * Implements the main window's handlers for choosing and opening the output folder, preset and
 * queue selection, file drag-and-drop, and switching theme and language. UpdateQueueState is the
 * central refresh that runs after the queue changes. It recomputes counts and the include-all
 * state, fixes an incompatible preset, rebuilds the known-path set, and updates the join and
 * convert controls before redrawing the format page. ToggleEditing locks or unlocks the editing
 * controls around a conversion. SaveSettings copies control values into the shared _appSettings,
 * persists them, then saves recovery state. Small static helpers cover combo selection, bitrate
 * and HDR parsing, file filters and localized text.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Diagnostics;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the folder picker at the current output text if that folder exists, otherwise at the
    /// user's Videos folder.
    /// </summary>
    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose output folder"),
            InitialDirectory = Directory.Exists(OutputFolderText.Text)
                ? OutputFolderText.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        // ShowDialog returns a nullable bool, and only true means the user confirmed; cancelling
        // leaves the text and destination mode unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            OutputFolderText.Text = dialog.FolderName;
            // Picking a folder by hand switches the pro destination mode off.
            SetProDestinationMode(false);
        }
    }

    private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = ProOutputFolderToOpen();
            // The folder is created first so that opening a destination that has not been written
            // to yet still works.
            Directory.CreateDirectory(folder);
            // UseShellExecute lets the shell open the folder path in a file browser instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Any failure, whether creating the folder or launching the shell, ends in this one
            // warning.
            MessageBox.Show(
                this,
                T("The selected output folder could not be created or opened."),
                T("Output folder"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset)
        {
            return;
        }

        // Zero or negative preset defaults leave the current quality and audio bitrate as they
        // are.
        PresetDescriptionText.Text = preset.LocalizedDescription;
        if (preset.DefaultQuality > 0)
        {
            QualitySlider.Value = preset.DefaultQuality;
        }

        if (preset.DefaultAudioBitrate > 0)
        {
            // A default of 192 is looked up as "192 kbps"; if the combo has no such item, the
            // combo's own rules add it or fall back to index 2.
            SelectComboByContent(AudioBitrateCombo, $"{preset.DefaultAudioBitrate} kbps", 2);
        }

        var editableVideo = preset.SupportsVideo && !preset.IsRemux;
        ResolutionCombo.IsEnabled = editableVideo;
        FrameRateCombo.IsEnabled = editableVideo;
        QualitySlider.IsEnabled = editableVideo;
        // The pattern binds to VideoEncoder before the &&, so hardware acceleration is offered
        // only for editable video with one of these three encoders.
        HardwareCheck.IsEnabled = editableVideo && preset.VideoEncoder is "libx264" or "libx265" or "libaom-av1";
        JoinCheck.IsEnabled = IncludedJoinPartCount >= 2 && ProPresetCanMerge(preset);
        // A disabled join box is also unchecked, so a hidden checked state cannot still request a
        // join.
        if (!JoinCheck.IsEnabled)
        {
            JoinCheck.IsChecked = false;
        }

        UpdateFormatPage();
        // Programmatic selections during window load or project loading are not counted as user
        // edits, so they neither mark the project dirty nor trigger an autosave.
        if (IsLoaded && !_isLoadingProject)
        {
            _isDirty = true;
            _recoveryAutosave.Schedule();
        }
    }

    private void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against this handler running before the preview button is assigned; with no
        // selection, the first queued item decides whether a sample preview is possible.
        if (PreviewSampleButton is not null)
        {
            var item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
            PreviewSampleButton.IsEnabled = !_isConverting && item is { CanEditSource: true, HasVideo: true };
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and none while a conversion runs; marking the event
        // handled makes WPF use this effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_isConverting
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_isConverting || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        // Dropped folders are searched recursively for media files, while dropped files pass
        // through unfiltered. The sequence is lazy, so the folder walk happens as AddPathsAsync
        // consumes it.
        var files = paths.SelectMany(path => Directory.Exists(path)
            ? EnumerateMediaFilesSafe(path)
            : [path]);
        _ = AddPathsAsync(files);
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void CliHelp_Click(object sender, RoutedEventArgs e) => MessageBox.Show(
        this,
        CliConversionRunner.HelpText,
        T("Command-line help"),
        MessageBoxButton.OK,
        MessageBoxImage.Information);

    private void WatchFolder_Click(object sender, RoutedEventArgs e) => new WatchFolderWindow { Owner = this }.ShowDialog();

    private void ThemeMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string mode })
        {
            ThemeService.Current.Apply(mode);
            // Settings store the mode the theme service reports after Apply, not the raw tag.
            _appSettings.ThemeMode = ThemeService.Current.Mode;
            UpdateThemeButtons();
        }
    }

    private void ThemeService_ThemeChanged(object? sender, EventArgs e)
    {
        UpdateThemeButtons();
        UpdateFormatPage();
    }

    private void UpdateThemeButtons()
    {
        LightModeButton.IsChecked = ThemeService.Current.Mode == "Light";
        DarkModeButton.IsChecked = ThemeService.Current.Mode == "Dark";
    }

    private void UpdateDvdImportLabel()
    {
        // Puts the two halves of the translated label on separate lines; a translation without " /
        // " stays on one line.
        DvdImportLabel.Text = LocalizationService.Current.Text("DVD / Blu-ray").Replace(" / ", "\n");
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised while the window is still initializing.
        if (!IsInitialized || LanguageCombo.SelectedItem is not LanguageOption language)
        {
            return;
        }
        // Checks whether the status texts still show their default wording in the old language
        // before switching. Only those texts are re-translated, so progress or error messages stay
        // as they are.
        var untouchedStatus = OverallStatusText.Text is var overall
            && (overall == T("Ready")
                || overall == T("Ready — add files to begin"));
        var untouchedHint = DetailStatusText.Text == T("All processing stays on this computer.");
        LocalizationService.Current.SetLanguage(language.Code);
        if (untouchedStatus)
        {
            OverallStatusText.Text = T(_mediaItems.Count > 0 ? "Ready" : "Ready — add files to begin");
        }
        if (untouchedHint)
        {
            DetailStatusText.Text = T("All processing stays on this computer.");
        }
        UpdateDvdImportLabel();
        _appSettings.Language = language.Code;
        // Queue items and preset names are refreshed so their displayed text picks up the new
        // language.
        foreach (var item in _mediaItems)
        {
            item.NotifyLocalizationChanged();
        }
        PresetCombo.Items.Refresh();
        UpdateQueueState();
        LocalizationService.Current.Apply(this);
        // Translation is applied now and again at Loaded priority, so elements rebuilt by the
        // refreshes above are translated too.
        Dispatcher.BeginInvoke(() => LocalizationService.Current.Apply(this), System.Windows.Threading.DispatcherPriority.Loaded);
        SaveRecovery();
        SaveSettings();
    }

    private void UpdateFormatPage()
    {
        UpdateProFormats();
        RefreshProRows();
    }

    /// <summary>
    /// Checks run in order: a target with no preset or marked unavailable fails first, and an empty
    /// queue always succeeds. After that, a video or audio requirement fails if any queued item
    /// lacks that stream, whether or not it is included.
    /// </summary>
    private (bool Available, string Reason) GetTargetAvailability(OutputTargetDefinition definition)
    {
        if (definition.Requirement == OutputMediaRequirement.Unavailable || definition.PresetId is null)
        {
            return (false, LocalizationService.Current.Text("This output is not available."));
        }
        if (_mediaItems.Count == 0)
        {
            // Line breaks in the badge become spaces, so "A\nB" reads "A B".
            return (true, LocalizationService.Current.Text("Output profile for {0}.", definition.Badge.Replace("\n", " ")));
        }
        if (definition.Requirement == OutputMediaRequirement.Video
            && _mediaItems.Any(item => !item.HasVideo))
        {
            return (false, LocalizationService.Current.Text("Unavailable: at least one queued file has no video or image stream."));
        }
        if (definition.Requirement == OutputMediaRequirement.Audio
            && _mediaItems.Any(item => !item.HasAudio))
        {
            return (false, LocalizationService.Current.Text("Unavailable: at least one queued file has no audio stream."));
        }
        return (true, LocalizationService.Current.Text("Output profile for {0}.", definition.Badge.Replace("\n", " ")));
    }

    private bool IsPresetCompatible(ConversionPreset preset)
    {
        // A preset that needs a hardware encoder the machine lacks is never offered.
        if (preset.RequiredHardwareEncoder is not null && !_hardware.Supports(preset.RequiredHardwareEncoder))
        {
            return false;
        }
        if (_mediaItems.Count == 0)
        {
            return true;
        }
        // With joining on, every included item must suit the preset; otherwise only included items
        // without their own JobOptions are checked.
        if (_mediaItems.Where(item => item.IsIncluded && (JoinCheck.IsChecked == true || item.JobOptions is null))
            .Any(item => !ProItemCompatible(item, preset)))
        {
            return false;
        }
        // A remux preset cannot produce a joined output.
        if (preset.IsRemux
            && JoinCheck.IsChecked == true)
        {
            return false;
        }
        return true;
    }

    private void UpdateQueueState()
    {
        if (!_isConverting && _mediaItems.Count > 0 && OverallStatusText.Text == T("Ready — add files to begin"))
        {
            OverallStatusText.Text = T("Ready");
        }
        // An incompatible selected preset is replaced by the first compatible one in catalog
        // order, which raises PresetCombo_SelectionChanged. If none fits, the selection is kept.
        if (_mediaItems.Count > 0 && PresetCombo.SelectedItem is ConversionPreset selectedPreset
            && !IsPresetCompatible(selectedPreset))
        {
            var replacement = PresetCatalog.All.FirstOrDefault(IsPresetCompatible);
            if (replacement is not null)
            {
                PresetCombo.SelectedItem = replacement;
            }
        }
        QueueCountText.Text = T("Selected files: {0}/{1}", IncludedItems.Count, _mediaItems.Count);
        // Three-state result: checked when all items are included or the queue is empty, unchecked
        // when none are, and indeterminate otherwise (for example 2 of 5).
        IncludeAllCheck.IsChecked = _mediaItems.Count == 0 || IncludedItems.Count == _mediaItems.Count
            ? true
            : IncludedItems.Count == 0 ? false : null;
        // The known-path set is rebuilt from the queue on each call, so removed items no longer
        // count as duplicates.
        _knownPaths.Clear();
        foreach (var item in _mediaItems)
        {
            _knownPaths.Add(item.SourceIdentity);
        }
        var previewItem = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
        PreviewSampleButton.IsEnabled = !_isConverting && previewItem is { CanEditSource: true, HasVideo: true };
        EmptyPanel.Visibility = _mediaItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With an empty queue the main button becomes an add-files button with a plus icon.
        LocalizationService.Current.SetLocalizedContent(
            ConvertButton,
            _mediaItems.Count == 0 ? "Add files" : JoinCheck.IsChecked == true ? "Join & convert" : "Convert");
        IconAssist.SetName(ConvertButton, _mediaItems.Count == 0 ? "plus" : "play");
        // Joining needs an idle window, at least two included join parts and a preset that can
        // merge; otherwise the box is disabled and cleared.
        JoinCheck.IsEnabled = !_isConverting && IncludedJoinPartCount >= 2
            && PresetCombo.SelectedItem is ConversionPreset selected && ProPresetCanMerge(selected);
        if (!JoinCheck.IsEnabled)
        {
            JoinCheck.IsChecked = false;
        }
        JoinHintText.Text = JoinCheck.IsChecked == true
            ? LocalizationService.Current.Text("One output in queue order")
            : IncludedJoinPartCount >= 2
                ? LocalizationService.Current.Text("Off — separate outputs")
                : LocalizationService.Current.Text("Add two files or keep ranges");
        UpdateFormatPage();
        // With an empty queue the button stays usable to add files; with files queued, at least
        // one must be included.
        ConvertButton.IsEnabled = !_isConverting && (_mediaItems.Count == 0 || IncludedItems.Count > 0);
        // Content set just above is translated again once layout has run.
        Dispatcher.BeginInvoke(() => LocalizationService.Current.Apply(this),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Called with false when a conversion starts and with true when it ends. The cancel and pause
    /// controls work in the opposite sense to the editing controls.
    /// </summary>
    private void ToggleEditing(bool enabled)
    {
        ConvertButton.IsEnabled = enabled;
        ImportToolbar.IsEnabled = enabled;
        CancelButton.IsEnabled = !enabled;
        CancelButton.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        PresetCombo.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        MediaList.IsEnabled = enabled;
        FormatPager.IsEnabled = enabled;
        PreviousFormatsButton.IsEnabled = enabled && _formatPage > 0;
        // The last page index is (cards - 1) / ProCardsPerPage, so 13 cards at 6 per page give
        // last page 2. With no cards, integer division gives 0 and Next stays disabled.
        NextFormatsButton.IsEnabled = enabled && _formatPage < (FilteredProCards().Count - 1) / ProCardsPerPage;
        PreviewSampleButton.IsEnabled = enabled && (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault()) is { CanEditSource: true, HasVideo: true };
        BrowsePresetsButton.IsEnabled = enabled;
        // Pausing is offered only while converting, and not during a join conversion.
        PauseQueueButton.IsEnabled = !enabled && !_isJoinConversion;
        RetryFailedButton.IsEnabled = enabled && _mediaItems.Any(item => item.CanRetry);
        LanguageCombo.IsEnabled = enabled;
        JoinCheck.IsEnabled = enabled && IncludedJoinPartCount >= 2
            && PresetCombo.SelectedItem is ConversionPreset preset && ProPresetCanMerge(preset);
        IncludeAllCheck.IsEnabled = enabled;
        RefreshProRows();
        // Once editing is re-enabled, a tool-update prompt is queued at Background priority,
        // unless the window is closing.
        if (enabled && !_isClosing)
        {
            Dispatcher.BeginInvoke(TryPromptToolUpdate, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void SaveSettings()
    {
        _appSettings.ThemeMode = ThemeService.Current.Mode;
        _appSettings.OutputDirectory = OutputFolderText.Text.Trim();
        // With no preset selected, the stored preset id falls back to "mp4-h264".
        _appSettings.LastPresetId = (PresetCombo.SelectedItem as ConversionPreset)?.Id ?? "mp4-h264";
        _appSettings.Resolution = SelectedContent(ResolutionCombo);
        _appSettings.FrameRate = SelectedContent(FrameRateCombo);
        _appSettings.UseHardwareAcceleration = HardwareCheck.IsChecked == true;
        _appSettings.PreserveMetadata = MetadataCheck.IsChecked == true;
        _appSettings.PreserveAllTracks = TracksCheck.IsChecked == true;
        _appSettings.HdrHandling = SelectedContent(HdrCombo);
        _appSettings.RateMode = _rateMode.ToString();
        _appSettings.VideoBitrateKbps = _videoBitrateKbps;
        _appSettings.TargetSizeMb = _targetSizeMb;
        _appSettings.TwoPass = _twoPass;
        _appSettings.EncodingOptions = _proEncodingOptions;
        _appSettings.Quality = (int)QualitySlider.Value;
        // "192 kbps" is stored as 192; unparsable text also stores 192.
        _appSettings.AudioBitrate = ParseBitrate(SelectedContent(AudioBitrateCombo), 192);
        _appSettings.JoinStrategy = _joinStrategy.ToString();
        _appSettings.Language = LocalizationService.Current.LanguageCode;
        // An exception from the settings store is ignored, so the recovery save and row refresh
        // below still run.
        try
        {
            _settingsService.Save(_appSettings);
        }
        catch
        {
        }

        SaveRecovery();
        RefreshProRows();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack rather than recursion. A folder whose
    /// files or subfolders cannot be read just contributes nothing, and the walk goes on. A
    /// folder's matching files are yielded before any of its subfolders are visited.
    /// </summary>
    private static IEnumerable<string> EnumerateMediaFilesSafe(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            var files = Array.Empty<string>();
            var directories = Array.Empty<string>();
            try { files = Directory.GetFiles(directory); }
            catch { }
            try { directories = Directory.GetDirectories(directory); }
            catch { }
            foreach (var file in files)
            {
                if (MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(file)))
                {
                    yield return file;
                }
            }
            foreach (var child in directories)
            {
                pending.Push(child);
            }
        }
    }

    /// <summary>
    /// Prefers an item's Tag, then its Content, then the combo's typed Text, so both tagged and
    /// free-text values can be read.
    /// </summary>
    private static string SelectedContent(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
        ?? (combo.SelectedItem as ComboBoxItem)?.Content?.ToString()
        ?? combo.Text;

    private static void SelectComboByContent(ComboBox combo, string content, int fallback = 0)
    {
        // Matches the value case-insensitively against each item's Tag or its Content.
        var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x =>
            string.Equals(x.Tag?.ToString(), content, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase));
        // Only these three combos accept a value not in their list, which is added as a new item
        // (for example "144 kbps"). Other combos fall back to the clamped fallback index.
        if (item is null && !string.IsNullOrWhiteSpace(content)
            && combo.Name is "ResolutionCombo" or "FrameRateCombo" or "AudioBitrateCombo")
        {
            item = new ComboBoxItem { Content = content, Tag = content };
            combo.Items.Add(item);
        }
        combo.SelectedItem = item ?? combo.Items[Math.Clamp(fallback, 0, combo.Items.Count - 1)];
    }

    private static HdrHandling ParseHdrHandling(string value) =>
        Enum.TryParse<HdrHandling>(value, out var parsed) ? parsed : HdrHandling.Auto;

    private static int ParseBitrate(string value, int fallback) =>
        int.TryParse(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var parsed) ? parsed : fallback;

    /// <summary>
    /// Hours are shown only from one hour up, counting whole days as hours. For example, 65 min 3 s
    /// gives "1:05:03", 26 h gives "26:00:00", and 4 min 7 s gives "4:07".
    /// </summary>
    private static string FormatEta(TimeSpan eta) =>
        eta.TotalHours >= 1 ? (int)eta.TotalHours + eta.ToString(@"\:mm\:ss") : eta.ToString(@"m\:ss");

    /// <summary>
    /// Filter strings alternate description and pattern, so only the even-indexed parts are
    /// translated. For example, "Video|*.mp4" keeps "*.mp4" as it is.
    /// </summary>
    private static string LocalizeFilter(string filter)
    {
        var parts = filter.Split('|');
        for (var index = 0; index < parts.Length; index += 2)
        {
            parts[index] = T(parts[index]);
        }
        return string.Join('|', parts);
    }

    /// <summary>
    /// Looks up the English text in the current language and fills the arguments into it, as in
    /// T("Selected files: {0}/{1}", 3, 5).
    /// </summary>
    private static string T(string english, params object[] arguments) =>
        LocalizationService.Current.Text(english, arguments);
}
