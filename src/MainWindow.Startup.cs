/*
 * Sets up the main window: the constructor restores saved settings, starts the services, wires
 * their events and fills the controls before the pro workspace is set up. Once the window loads,
 * it finds the media engine, detects hardware encoders and, only after that succeeds, offers to
 * resume a recovery file. It also handles new, open and save project commands, and recomputes each
 * queue row's format, audio and size text. Tool update checks run in the background and leave a
 * pending release in _pendingToolUpdate, which is shown later when the window is active and idle.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    private readonly List<string> _proRecentPresetIds = [];
    private ProEncodingOptions _proEncodingOptions = new();
    private double _proCompressionUnitBytes = 1_000_000;
    private double _proSampleSeconds = 30;
    private List<ProAudioTrackChoice> _proAudioChoices = [];
    private ProPreferences _proPreferences = ProPreferencesService.Current.Load();
    private HardwareCapabilities _proDetectedHardware = HardwareCapabilities.None;
    private readonly Queue<MediaItem> _proVolumeQueue = new();
    /// <summary>
    /// Case-insensitive, so two paths that differ only in letter case count as the same source.
    /// </summary>
    private readonly HashSet<string> _proAnalyzedVolumeSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<MediaItem, ProVolumeAnalysis> _proLowVolumeSuggestions = [];
    /// <summary>
    /// A new Guid is made for each window instance, so two windows never share this value.
    /// </summary>
    private readonly Guid _proQueueDragOwner = Guid.NewGuid();
    private MediaItem[] _proQueueDragItems = [];
    private readonly ObservableCollection<ProFormatCard> _proFormatCards = [];
    private string _proCategory = "Audio";
    private readonly FfmpegLocator _locator = new();
    private readonly AppSettingsService _settingsService = new();
    private readonly ConversionHistoryService _historyService = new();
    private readonly PresetCatalogService _presetCatalogService = new();
    private readonly DiscSourceImportService _discSourceImportService = new();
    private readonly ObservableCollection<MediaItem> _mediaItems = [];
    private readonly ObservableCollection<OutputTargetViewModel> _outputTargets = [];
    /// <summary>
    /// Case-insensitive path set, cleared together with _mediaItems when a new project starts.
    /// </summary>
    private readonly HashSet<string> _knownPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Its token cancels hardware detection and is linked into the 15-second timeout of the startup
    /// update check.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private HardwareCapabilities _hardware = HardwareCapabilities.None;
    /// <summary>
    /// These defaults are replaced in the constructor by the clamped saved values.
    /// </summary>
    private int _videoBitrateKbps = 4000;
    private int _targetSizeMb = 700;

    public MainWindow()
    {
        _appSettings = _settingsService.Load();
        // A missing or unknown saved name falls back to Quality instead of throwing, and
        // JoinStrategy falls back to Auto the same way.
        _rateMode = Enum.TryParse<EncodingRateMode>(_appSettings.RateMode, out var savedRateMode)
            ? savedRateMode
            : EncodingRateMode.Quality;
        // Saved values outside the range are pulled back in: 50 becomes 100 and 500000 becomes
        // 200000 kbps, and the target size is kept between 1 and 1,000,000 MB.
        _videoBitrateKbps = Math.Clamp(_appSettings.VideoBitrateKbps, 100, 200_000);
        _targetSizeMb = Math.Clamp(_appSettings.TargetSizeMb, 1, 1_000_000);
        _twoPass = _appSettings.TwoPass;
        // Settings saved without encoding options get a fresh default object, so later code never
        // sees null here.
        _proEncodingOptions = _appSettings.EncodingOptions ?? new ProEncodingOptions();
        _joinStrategy = Enum.TryParse<JoinStrategy>(_appSettings.JoinStrategy, out var savedJoinStrategy)
            ? savedJoinStrategy
            : JoinStrategy.Auto;
        // The language is chosen before the controls are created, and Apply(this) further down
        // works with that language.
        LocalizationService.Current.SetLanguage(_appSettings.Language);
        InitializeComponent();
        StartupToolUpdatesMenu.IsChecked = _appSettings.CheckYtDlpUpdatesOnStartup;
        // Each activation queues TryPromptToolUpdate at Background priority, so a release found
        // while the window was busy or in the background can still be offered later.
        Activated += (_, _) => Dispatcher.BeginInvoke(TryPromptToolUpdate, System.Windows.Threading.DispatcherPriority.Background);
        LocalizationService.MarkLiveText(JoinHintText);
        LocalizationService.MarkLiveText(OverallStatusText);
        LocalizationService.MarkLiveText(DetailStatusText);
        foreach (var statusText in new[] { QueueCountText, TotalOutputSizeText, CurrentOutputText, CompressionTitleText, CompressionEstimateText, CompressionQualityText, ProVariableQualityText })
            LocalizationService.MarkLiveText(statusText);
        OverallStatusText.Text = T("Ready — add files to begin");
        DetailStatusText.Text = T("All processing stays on this computer.");
        ThemeService.Current.ThemeChanged += ThemeService_ThemeChanged;
        // ThemeService.Current is a shared object, so the handler is removed on Closed to stop it
        // from holding this window.
        Closed += (_, _) => ThemeService.Current.ThemeChanged -= ThemeService_ThemeChanged;
        UpdateThemeButtons();
        // Bindings resolve against the window itself, which exposes MediaItems and OutputTargets.
        DataContext = this;
        // Every service built here shares the single _locator.
        _probeService = new MediaProbeService(_locator);
        _conversionService = new ConversionService(_locator);
        _onlineMediaService = new OnlineMediaService(_locator);
        _discTitleAdapter = new DiscTitleMediaItemAdapter(_locator);
        _conversionService.ProgressChanged += ConversionService_ProgressChanged;
        _onlineSourcePreparationService = new OnlineSourcePreparationService(_locator);
        _onlineSourcePreparationService.ProgressChanged += OnlineSourcePreparation_ProgressChanged;
        PresetCombo.ItemsSource = PresetCatalog.All;
        // If the saved preset id is no longer in the catalog, the first preset is selected.
        PresetCombo.SelectedItem = PresetCatalog.All.FirstOrDefault(x => x.Id == _appSettings.LastPresetId) ?? PresetCatalog.All[0];
        OutputFolderText.Text = _appSettings.OutputDirectory;
        SelectComboByContent(ResolutionCombo, _appSettings.Resolution);
        SelectComboByContent(FrameRateCombo, _appSettings.FrameRate);
        SelectComboByContent(AudioBitrateCombo, $"{_appSettings.AudioBitrate} kbps", 2);
        QualitySlider.Value = _appSettings.Quality;
        HardwareCheck.IsChecked = _appSettings.UseHardwareAcceleration;
        MetadataCheck.IsChecked = _appSettings.PreserveMetadata;
        TracksCheck.IsChecked = _appSettings.PreserveAllTracks;
        SelectComboByContent(HdrCombo, _appSettings.HdrHandling);
        // WPF refuses to set ItemsSource while the Items collection still holds entries, so the
        // items declared in XAML are removed first.
        LanguageCombo.Items.Clear();
        LanguageCombo.ItemsSource = LocalizationService.Languages;
        LanguageCombo.DisplayMemberPath = nameof(LanguageOption.NativeName);
        LanguageCombo.SelectedItem = LocalizationService.Languages.First(language => language.Code == LocalizationService.Current.LanguageCode);
        LocalizationService.Current.Apply(this);
        UpdateDvdImportLabel();
        UpdateFormatPage();
        // The controller watches _mediaItems, writes recovery data through SaveRecovery, and marks
        // the project dirty on each change.
        _recoveryAutosave = new RecoveryAutosaveController(_mediaItems, SaveRecovery, Dispatcher, onChanged: () => _isDirty = true);
        InitializeProWorkspace();
        InitializeProPreferences();
        UpdateProDestinationHelp();
        Loaded += MainWindow_Loaded;
        UpdateQueueState();
    }

    public ObservableCollection<MediaItem> MediaItems => _mediaItems;
    public ObservableCollection<OutputTargetViewModel> OutputTargets => _outputTargets;

    public void LoadInitialPaths(IEnumerable<string> paths)
    {
        // Fire-and-forget: the task is discarded, so this call returns before the paths are added.
        _ = AddPathsAsync(paths);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Current.Apply(this);
        // Awaited before the engine checks below, so pending cleanup finishes first.
        await _onlineMediaService.RecoverPendingCleanupAsync();
        if (!App.IsDiagnosticMode)
            _ = CheckForToolUpdatesOnStartupAsync();
        try
        {
            _locator.EnsureAvailable();
            // Detected encoders pass through ApplyProAccelerationPreferences before being stored,
            // so _hardware reflects the user's acceleration preferences.
            _hardware = ApplyProAccelerationPreferences(await new HardwareEncoderService(_locator).DetectAsync(_lifetime.Token));
            HardwareSummaryText.Text = _hardware.Summary;
            DetailStatusText.Text = T("Ready. Convert audio, trim clips and choose your output quality.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation during detection returns quietly, and no recovery offer is made.
            return;
        }
        catch (Exception)
        {
            HardwareSummaryText.Text = T("Software engine could not be started");
            OverallStatusText.Text = T("Media engine needs attention");
            DetailStatusText.Text = T("The media engine could not be initialized. Reinstall the application and try again.");
            ConvertButton.IsEnabled = false;
            // Converting stays disabled, the recovery file is flagged to be kept, and the recovery
            // offer below is skipped.
            _proKeepUnrestoredRecovery = true;
            return;
        }
        // GetCommandLineArgs includes the program path, so a length of 1 means no files were
        // passed at launch, and only then is recovery offered.
        if (Environment.GetCommandLineArgs().Length == 1 && File.Exists(ProjectService.RecoveryPath))
            await OfferRecoveryAsync();
    }

    private async Task OfferRecoveryAsync()
    {
        try
        {
            var project = ProjectService.Load(ProjectService.RecoveryPath);
            // An empty recovery queue returns without prompting, and the file is left in place.
            if (project.Items.Count == 0) return;
            if (MessageBox.Show(this, T("A previous queue was recovered. Resume {0} item(s)?", project.Items.Count), T("Resume previous project"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _proKeepUnrestoredRecovery = true;
                // The flag is set before loading so it stays true if LoadProjectAsync throws, and
                // afterwards it is true only when the load reports failure.
                _proKeepUnrestoredRecovery = !await LoadProjectAsync(project, null, true, false);
            }
            else File.Delete(ProjectService.RecoveryPath);
        }
        catch
        {
            // Any failure in loading, prompting or deleting renames the file to .corrupt,
            // replacing an earlier one; errors from the rename are ignored.
            try { File.Move(ProjectService.RecoveryPath, ProjectService.RecoveryPath + ".corrupt", true); } catch { }
        }
    }

    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing during a conversion, or when the user cancels the save-or-discard prompt.
        if (_isConverting || !ConfirmDiscardOrSaveCurrentProject()) return;
        // Autosave is paused while the queue is cleared and the recovery file deleted, so clearing
        // does not write a new recovery file or mark the project dirty.
        _recoveryAutosave.Suspended = true;
        // Prepared disc titles are released while the items are still in the collection.
        ReleasePreparedDiscTitles(_mediaItems);
        _mediaItems.Clear();
        _knownPaths.Clear();
        _currentProjectPath = null;
        _isDirty = false;
        try { if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath); } catch { }
        _recoveryAutosave.Suspended = false;
        UpdateQueueState();
        OverallStatusText.Text = T("New project");
        DetailStatusText.Text = T("Drop media here or choose Add files.");
    }

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting) return;
        var picker = new OpenFileDialog { Title = T("Open project"), Filter = LocalizeFilter("Free Video Converter project|*.fvcproject|All files|*.*") };
        if (picker.ShowDialog(this) != true) return;
        // Any exception from reading the file or loading the project shows the same warning.
        try { await LoadProjectAsync(ProjectService.Load(picker.FileName), picker.FileName, false, true); }
        catch { MessageBox.Show(this, T("The project could not be opened. It may be damaged or use an unsupported version."), T("Open project"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e) => TrySaveProject();

    private void RefreshProRows()
    {
        // Calls from other threads are re-posted to the UI thread and dropped once the dispatcher
        // starts shutting down.
        if (!Dispatcher.CheckAccess()) { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(RefreshProRows); return; }
        // The flag stops nested refreshes, and nothing is computed until a preset is selected.
        if (_proRefreshing || PresetCombo?.SelectedItem is not ConversionPreset) return;
        _proRefreshing = true;
        try
        {
            double total = 0; bool anyUnknown = false;
            foreach (var item in _mediaItems)
            {
                var settings = ProSettingsFor(item);
                var effectivePreset = ProEffectivePreset(settings);
                // Encoder names become codec labels; unknown encoders are shown upper-cased, and a
                // null encoder gives no label at all.
                var codec = effectivePreset.VideoEncoder switch { "libx264" or "h264_nvenc" or "h264_qsv" or "h264_amf" => "H.264", "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => "HEVC", "libaom-av1" or "av1_nvenc" => "AV1", "libvpx-vp9" => "VP9", "copy" => T("Stream copy"), _ => effectivePreset.VideoEncoder?.ToUpperInvariant() };
                var outputName = (item.OutputNameOverride ?? item.Title) + effectivePreset.Extension;
                var outputSize = ProOutputDimensions(item, settings);
                // Without segments the trimmed span is used, so Duration 10:00 with TrimStart 1:00
                // and no TrimEnd gives 9:00; otherwise the segment durations are added up.
                var baseDuration = item.Segments.Count == 0 ? (item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero) : TimeSpan.FromSeconds(item.Segments.Sum(s => s.Duration.TotalSeconds));
                // The length is divided by the speed factor, so 540 s at 200% becomes 270 s.
                var duration = TimeSpan.FromSeconds(Math.Max(0, baseDuration.TotalSeconds / (settings.EncodingOptions.SpeedPercent / 100d)));
                // Variable audio bitrate leaves the size unknown (null). Average bitrate gives
                // (video + audio kbps) × 1000 × seconds / 8, so 4128 kbps for 270 s is 139,320,000
                // bytes, about 132.9 MB. Target size converts MB with 1048576. Quality mode
                // estimates only audio-only presets that are not FLAC and have a bitrate.
                double? estimatedBytes = settings.EncodingOptions.AudioBitrateType == "Variable" ? null : settings.RateMode switch
                {
                    EncodingRateMode.AverageBitrate => ((effectivePreset.SupportsVideo ? ProVideoBitrate(item, settings, ProTotalAudioBitrate(item, settings, effectivePreset)) : 0) + ProTotalAudioBitrate(item, settings, effectivePreset)) * 1000d * Math.Max(0, duration.TotalSeconds) / 8,
                    EncodingRateMode.TargetSize => settings.TargetSizeMb * 1048576d,
                    _ => !effectivePreset.SupportsVideo && effectivePreset.AudioEncoder != "flac" && settings.AudioBitrate > 0 ? ProTotalAudioBitrate(item, settings, effectivePreset) * 1000d * Math.Max(0, duration.TotalSeconds) / 8 : null
                };
                bool proFastCopy = FfmpegCommandBuilder.EvaluateProFastCopy(item, settings).Compatible;
                // When fast copy applies, the output is assumed to be as large as the source file.
                if (proFastCopy) estimatedBytes = item.FileSize;
                // Tracks past the end of AudioTracks count as selected: with 3 tracks, only 2
                // listed and 1 of those selected, the count is 2.
                int audioCount = Enumerable.Range(0, item.AudioTrackCount).Count(i => i >= item.AudioTracks.Count || item.AudioTracks[i].IsSelected);
                // Without preserving all tracks, at most one audio track is reported.
                if (!settings.PreserveAllTracks) audioCount = Math.Min(1, audioCount);
                // A channel setting of 0 means the source channel count is kept.
                var audioChannels = settings.EncodingOptions.AudioChannels > 0 ? settings.EncodingOptions.AudioChannels : item.AudioChannels;
                var audioRate = ProAudioBitrate(item, settings, effectivePreset);
                var audioQuality = settings.EncodingOptions.AudioBitrateType == "Variable" ? T("VBR · quality {0}/10", settings.EncodingOptions.AudioQuality) : audioRate > 0 ? $"{audioRate} Kbps" : effectivePreset.AudioEncoder is "flac" or "alac" ? T("Lossless") : "";
                // Shows MP3 for libmp3lame and the source codec for copy; other encoders lose
                // "lib" and are upper-cased, so libopus shows as OPUS.
                var audioSummary = !item.HasAudio || effectivePreset.AudioEncoder == null || audioCount == 0 ? T("No audio") :
                    $"{(effectivePreset.AudioEncoder == "libmp3lame" ? "MP3" : effectivePreset.AudioEncoder == "copy" ? item.AudioCodec.ToUpperInvariant() : effectivePreset.AudioEncoder.Replace("lib", "").ToUpperInvariant())} {audioQuality} {(audioChannels == 1 ? T("Mono") : audioChannels == 2 ? T("Stereo") : T("{0} channels", audioChannels))}{(audioCount > 1 ? " · " + T("{0} tracks", audioCount) : "")}";
                // For fast copy, the computed bitrate text is replaced with the source track's
                // real bitrate.
                if (proFastCopy && item.HasAudio && item.AudioBitrateKbps > 0)
                    audioSummary = audioSummary.Replace($"{ProAudioBitrate(item, settings, effectivePreset)} Kbps", $"{item.AudioBitrateKbps} Kbps", StringComparison.Ordinal);
                // The format label reads like "MP4 · H.264 · Fast", and the size label adds
                // "(~size)" only when an estimate exists.
                item.UpdateProPresentation(outputName,
                    effectivePreset.Extension.TrimStart('.').ToUpperInvariant() + (codec == null ? "" : " · " + codec) + (proFastCopy ? " · " + T("Fast") : ""),
                    outputSize,
                    audioSummary,
                    estimatedBytes == null ? effectivePreset.IsRemux ? T("Stream copy") : effectivePreset.SupportsVideo ? T("Compress file") : T("Audio settings") : T(effectivePreset.SupportsVideo ? "Compress file" : "Audio settings") + " (~" + FormatProBytes(estimatedBytes.Value) + ")");
                // Only included rows count toward the total, and one unknown estimate makes the
                // whole total "varies with quality".
                if (item.IsIncluded)
                {
                    if (estimatedBytes.HasValue) total += estimatedBytes.Value;
                    else anyUnknown = true;
                }
            }
            // Shows a dash when no item is included.
            TotalOutputSizeText.Text = T("Total size:") + " " + (IncludedItems.Count == 0 ? "—" : anyUnknown ? T("varies with quality") : "~" + FormatProBytes(total));
        }
        finally { _proRefreshing = false; }
    }

    /// <summary>
    /// Uses 1024-based units: 1536 bytes becomes "1.5 KB", and negative values show as "0 B".
    /// </summary>
    private static string FormatProBytes(double bytes) => bytes >= 1073741824 ? $"{bytes / 1073741824:0.##} GB" : bytes >= 1048576 ? $"{bytes / 1048576:0.#} MB" : bytes >= 1024 ? $"{bytes / 1024:0.#} KB" : $"{Math.Max(0,bytes):0} B";

    /// <summary>
    /// The slider is offered only for video presets that re-encode, with one of the listed software
    /// encoders or any NVENC, QSV or AMF encoder.
    /// </summary>
    private static bool SupportsProQualitySlider(ConversionPreset preset)
        => preset.SupportsVideo && !preset.IsRemux && (preset.VideoEncoder is "libx264" or "libx265" or "libaom-av1" or "libvpx-vp9" or "mpeg2video" or "mpeg1video" or "mpeg4" or "h263" or "flv1" or "libtheora" || preset.VideoEncoder?.EndsWith("_nvenc", StringComparison.Ordinal) == true || preset.VideoEncoder?.EndsWith("_qsv", StringComparison.Ordinal) == true || preset.VideoEncoder?.EndsWith("_amf", StringComparison.Ordinal) == true);

    /// <summary>
    /// Builds a throwaway Button whose Tag holds a DVD target, so the regular output-target handler
    /// does the work; the Blu-ray handler below does the same.
    /// </summary>
    private void ProCreateDvd_Click(object sender, RoutedEventArgs e) => OutputTarget_Click(new Button { Tag = new OutputTargetViewModel { Definition = new OutputTargetDefinition("DVD", "DVD", "disc-dvd", "#989BFF", "DVD", OutputMediaRequirement.Video), Label = "DVD", IsEnabled = true } }, e);
    private void ProCreateBluray_Click(object sender, RoutedEventArgs e) => OutputTarget_Click(new Button { Tag = new OutputTargetViewModel { Definition = new OutputTargetDefinition("Blu-ray", "Blu-ray", "disc-bluray", "#989BFF", "Blu-ray", OutputMediaRequirement.Video), Label = "Blu-ray", IsEnabled = true } }, e);

    /// <summary>
    /// An item without segments counts as one part, so items with 0 and 3 segments give 4 parts.
    /// </summary>
    private int IncludedJoinPartCount => IncludedItems.Sum(item => Math.Max(1, item.Segments.Count));

    private void SplitterOpenEditor_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting) return;
        // Uses the selected row, or the first queued item when nothing is selected.
        var item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
        // With an empty queue, the add-audio picker opens instead of the editor.
        if (item == null) { AddAudio_Click(sender, e); return; }
        OpenEditor(item);
    }

    /// <summary>
    /// The optional service argument replaces the default YtDlpUpdateService when one is passed.
    /// </summary>
    private async Task CheckForToolUpdatesOnStartupAsync(YtDlpUpdateService? service = null)
    {
        if (!_appSettings.CheckYtDlpUpdatesOnStartup || _isClosing) return;
        try
        {
            // Linked to the window lifetime and limited to 15 seconds, so closing the window or a
            // slow network ends the check.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Task.Run keeps the check off the UI thread.
            var release = await Task.Run(() => (service ?? new YtDlpUpdateService(null)).CheckForUpdateAsync(timeout.Token), timeout.Token);
            if (!release.IsUpdateAvailable || _isClosing) return;
            _pendingToolUpdate = release;
            // The result is stored and the prompt is deferred; TryPromptToolUpdate decides whether
            // it can be shown now.
            Dispatcher.BeginInvoke(TryPromptToolUpdate, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch { /* A background update check never overwrites queue or output status. */ }
    }

    private void TryPromptToolUpdate()
    {
        // Returns without clearing the pending release while the window is busy, inactive,
        // disabled or showing an owned window, so a later activation tries again.
        if (_pendingToolUpdate is null || _isClosing || !_appSettings.CheckYtDlpUpdatesOnStartup || _isConverting || _onlineDownloadCancellation is not null || _discImportCancellation is not null || !IsActive || !IsEnabled || OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) return;
        var release = _pendingToolUpdate;
        // Cleared before the remaining checks, so any exit below drops this release for good.
        _pendingToolUpdate = null;
        // A version already offered in this session is not offered again.
        if (_notifiedToolVersion == release.LatestVersion) return;
        try
        {
            // Installed and latest versions are compared as plain ordinal strings; if the
            // installed one is not lower, or it cannot be read, no prompt is shown.
            if (string.CompareOrdinal(new YtDlpUpdateService(null).GetResolver().Version, release.LatestVersion) >= 0) return;
        }
        catch { return; }
        // Recorded before the modal dialog opens, so re-entry during the dialog cannot show it
        // twice.
        _notifiedToolVersion = release.LatestVersion;
        new YtDlpUpdateWindow(release) { Owner = this }.ShowDialog();
    }

    private void CheckToolUpdates_Click(object sender, RoutedEventArgs e)
    {
        var window = new YtDlpUpdateWindow { Owner = this };
        window.ShowDialog();
        // After a successful manual update, any pending startup prompt is dropped.
        if (window.Updated) _pendingToolUpdate = null;
    }

    private void StartupToolUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The menu's check state is saved right away.
        _appSettings.CheckYtDlpUpdatesOnStartup = StartupToolUpdatesMenu.IsChecked;
        SaveSettings();
    }

    /// <summary>
    /// An async void wrapper, so the handler can await the retry.
    /// </summary>
    private async void RetryOnlineImport_Click(object sender, RoutedEventArgs e) => await RetryFailedOnlineSourceAsync(sender, e);
}
