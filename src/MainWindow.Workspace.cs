using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// The members the other MainWindow parts call: per-item settings, the format cards, the output
/// destination, the queue drag marker, the online failure notice and the row handlers the layout
/// needs.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// A snapshot, so a conversion keeps its item list when include boxes change while it runs.
    /// </summary>
    private IReadOnlyList<MediaItem> IncludedItems => _mediaItems.Where(item => item.IsIncluded).ToList();

    /// <summary>
    /// A join encodes every part with the shared settings, so per-file options count only for
    /// separate outputs.
    /// </summary>
    private ConversionSettings ProSettingsFor(MediaItem item) =>
        JoinCheck.IsChecked == true || item.JobOptions is null
            ? CreateCurrentSettings(PresetCombo.SelectedItem as ConversionPreset ?? PresetCatalog.All[0], OutputFolderText.Text.Trim(), JoinCheck.IsChecked == true)
            : item.JobOptions.ToSettings(_joinStrategy);

    /// <summary>
    /// The preset after the codec overrides, as the command builder resolves it, but without its
    /// validation, so presentation code never throws; still images carry no audio.
    /// </summary>
    private static ConversionPreset ProEffectivePreset(ConversionSettings settings)
    {
        var options = settings.EncodingOptions;
        var preset = settings.Preset;
        string? audio = ProPresetCatalog.IsStillImageOutput(preset) || options.AudioCodec == "None" ? null
            : options.AudioCodec == "Auto" ? preset.AudioEncoder : options.AudioCodec;
        return preset with { VideoEncoder = options.VideoCodec == "Auto" ? preset.VideoEncoder : options.VideoCodec, AudioEncoder = audio! };
    }

    /// <summary>
    /// The encoder's own quality scale, as the command builder passes it on: CRF-like scales for
    /// H.264/HEVC and the hardware encoders, 0-63 for AV1 and VP9, q:v 2-31 for the MPEG family and
    /// 1-10 for Theora.
    /// </summary>
    private static (double Min, double Max) ProQualityRange(ConversionPreset preset) => preset.VideoEncoder switch
    {
        "libaom-av1" or "libvpx-vp9" => (0, 63),
        "mpeg1video" or "mpeg2video" or "mpeg4" or "h263" or "flv1" or "mjpeg" => (2, 31),
        "libtheora" => (1, 10),
        _ => (1, 51)
    };

    private string ProOutputDimensions(MediaItem item, ConversionSettings settings)
    {
        if (!item.HasVideo || !ProEffectivePreset(settings).SupportsVideo) return string.Empty;
        try
        {
            var (width, height) = FfmpegCommandBuilder.GetProOutputDimensions(item, settings);
            return $"{width}×{height}";
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Video presets need a picture (images count), audio presets need a sound track.
    /// </summary>
    private static bool ProItemCompatible(MediaItem item, ConversionPreset preset) => preset.SupportsVideo ? item.HasVideo : item.HasAudio;

    private bool ProCanApplyPreset(ConversionPreset preset) => IsPresetCompatible(preset) && (JoinCheck.IsChecked != true || ProPresetCanMerge(preset));

    /// <summary>
    /// The joiner refuses stream copies and GIFs, and a still image cannot hold several parts.
    /// </summary>
    private static bool ProPresetCanMerge(ConversionPreset preset) =>
        !preset.IsRemux && !preset.Extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) && !ProPresetCatalog.IsStillImageOutput(preset);

    /// <summary>
    /// Open popups are committed or closed while ProSettingsFor still returns the old settings.
    /// </summary>
    private void PrepareProGlobalSettingsChange()
    {
        if (CompressionPopup.IsOpen) ApplyProCompression(true, false);
        AudioTracksPopup.IsOpen = false;
    }

    private ConversionSettings ResolveProDestination(MediaItem item, ConversionSettings settings) =>
        ProOutputDestinationService.Resolve(settings, item, _appSettings.SaveNextToSource);

    /// <summary>
    /// The card collection is private, so the pager gets it here rather than by binding.
    /// </summary>
    private void InitializeProWorkspace()
    {
        FormatPager.ItemsSource = _proFormatCards;
        UpdateProFormats();
        RefreshProRows();
    }

    private void UpdateProFormats()
    {
        var cards = FilteredProCards();
        int lastPage = Math.Max(0, (cards.Count - 1) / ProCardsPerPage);
        _formatPage = Math.Clamp(_formatPage, 0, lastPage);
        _proFormatCards.Clear();
        foreach (var card in cards.Skip(_formatPage * ProCardsPerPage).Take(ProCardsPerPage)) _proFormatCards.Add(card);
        PreviousFormatsButton.IsEnabled = !_isConverting && _formatPage > 0;
        NextFormatsButton.IsEnabled = !_isConverting && _formatPage < lastPage;
    }

    /// <summary>
    /// One card per family of the current category; only presets the catalog can select are kept,
    /// and families left empty are dropped.
    /// </summary>
    private IReadOnlyList<ProFormatCard> FilteredProCards()
    {
        var selected = PresetCombo.SelectedItem as ConversionPreset;
        return ProPresetCatalog.Families
            .Where(family => family.Category == _proCategory)
            .Select(family => (family, presets: family.PresetIds.Select(id => PresetCatalog.All.FirstOrDefault(preset => preset.Id == id)).OfType<ConversionPreset>().ToArray()))
            .Where(entry => entry.presets.Length > 0)
            .Select(entry => new ProFormatCard(entry.family.Label, entry.family.Badge, entry.family.Icon, entry.family.Category, entry.presets, selected is not null && entry.presets.Contains(selected)))
            .ToList();
    }

    /// <summary>
    /// A direct card selects its preset; a family card lists its presets, those the queue cannot
    /// use disabled with the reason.
    /// </summary>
    private void ProFormatCard_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || sender is not Button { Tag: ProFormatCard card } button) return;
        if (card.DirectPreset is { } direct)
        {
            if (ProCanApplyPreset(direct)) SelectPreset(direct.Id, true);
            return;
        }
        var menu = new ContextMenu { PlacementTarget = button };
        foreach (var preset in card.Presets)
        {
            bool available = ProCanApplyPreset(preset);
            var choice = new ProPresetChoice(preset, available, available ? string.Empty : T("This preset is not compatible with every file in the current queue."));
            var entry = new MenuItem { Header = choice.Name, ToolTip = available ? choice.Summary : choice.AvailabilityReason, IsEnabled = choice.IsAvailable };
            ToolTipService.SetShowOnDisabled(entry, true);
            entry.Click += (_, _) => SelectPreset(choice.Preset.Id, true);
            menu.Items.Add(entry);
        }
        menu.IsOpen = true;
    }

    private void SetProDestinationMode(bool nextToSource)
    {
        _appSettings.SaveNextToSource = nextToSource;
        UpdateProDestinationHelp();
        SaveSettings();
    }

    private void SaveNextToSource_Click(object sender, RoutedEventArgs e) => SetProDestinationMode(SaveNextToSourceCheck.IsChecked == true);

    private void UpdateProDestinationHelp()
    {
        SaveNextToSourceCheck.IsChecked = _appSettings.SaveNextToSource;
        CurrentOutputText.Text = _appSettings.SaveNextToSource
            ? T("Outputs are saved next to each source file.")
            : T("Outputs are saved in {0}", OutputFolderText.Text.Trim());
    }

    /// <summary>
    /// Beside-source outputs open the selected (or first local) item's folder; otherwise the
    /// chosen folder, or Videos when it is blank.
    /// </summary>
    private string ProOutputFolderToOpen()
    {
        if (_appSettings.SaveNextToSource
            && (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault(item => !item.IsOnlineSource)) is { IsOnlineSource: false } item
            && Path.GetDirectoryName(item.FilePath) is { Length: > 0 } directory)
            return directory;
        var folder = OutputFolderText.Text.Trim();
        return folder.Length > 0 ? folder : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }

    private void UpdateProgressUi()
    {
        RefreshProRows();
        RetryFailedButton.IsEnabled = !_isConverting && _mediaItems.Any(item => item.CanRetry);
    }

    /// <summary>
    /// A disc item whose prepared file was released is prepared again from its title. Each item
    /// holds one title, so there is never another title to append. A failure is left in LastError
    /// for the caller to show, never thrown.
    /// </summary>
    private async Task PrepareDiscTitlesAsync(MediaItem source, bool appendMissingTitles)
    {
        if (source.DiscSource is not { } title || source.DiscTitles.Count > 0) return;
        try
        {
            var prepared = (await _discTitleAdapter.CreateMediaItemsAsync([title], cancellationToken: _lifetime.Token)).Single();
            source.FilePath = prepared.FilePath;
            source.PreparedInputPath = prepared.PreparedInputPath;
            source.DiscTitles = prepared.DiscTitles;
        }
        catch (Exception ex) { source.LastError = T(ex.Message); }
    }

    private void ShowProQueueInsertion(double lineY)
    {
        _proQueueAdornerLayer ??= AdornerLayer.GetAdornerLayer(MediaList);
        if (_proQueueAdornerLayer is null) return;
        if (_proQueueInsertionAdorner is null)
        {
            _proQueueInsertionAdorner = new QueueInsertionAdorner(MediaList, TryFindResource("AccentBrush") as Brush ?? SystemColors.HighlightBrush);
            _proQueueAdornerLayer.Add(_proQueueInsertionAdorner);
        }
        _proQueueInsertionAdorner.LineY = lineY;
        _proQueueInsertionAdorner.InvalidateVisual();
    }

    private void RemoveProQueueInsertion()
    {
        if (_proQueueInsertionAdorner is not null) _proQueueAdornerLayer?.Remove(_proQueueInsertionAdorner);
        _proQueueInsertionAdorner = null;
        _proQueueAdornerLayer = null;
    }

    /// <summary>
    /// The dragging flag is left to the caller, which clears it only after DoDragDrop returns.
    /// </summary>
    private void ResetProQueueDrag()
    {
        _proQueueDragStart = null;
        _proQueueDragItems = [];
        _proQueueScrollViewer = null;
        RemoveProQueueInsertion();
    }

    private static ScrollViewer? FindProQueueScrollViewer(DependencyObject root)
    {
        var pending = new Queue<DependencyObject>([root]);
        while (pending.TryDequeue(out var current))
        {
            if (current is ScrollViewer viewer) return viewer;
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                pending.Enqueue(VisualTreeHelper.GetChild(current, index));
        }
        return null;
    }

    /// <summary>
    /// The insertion index counts the moved items too, so it is lowered by those that sat before
    /// it; the moved items keep their queue order.
    /// </summary>
    private static List<MediaItem> BuildProQueueReorder(MediaItem[] items, MediaItem[] moved, int insertionIndex)
    {
        int index = insertionIndex - items.Take(insertionIndex).Count(moved.Contains);
        var reordered = items.Where(item => !moved.Contains(item)).ToList();
        reordered.InsertRange(Math.Clamp(index, 0, reordered.Count), moved);
        return reordered;
    }

    private void ShowPendingOnlineInputMessage() => MessageBox.Show(this,
        T("Online inputs are downloaded when Convert starts, so this one cannot be edited yet."),
        T("Online video"), MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Also clears the cancelled-download flag, so a later cancel is reported for what it stopped.
    /// </summary>
    private void ResetOnlineFailureNotice()
    {
        OnlineImportLogButton.Visibility = Visibility.Collapsed;
        OnlineFailureActions.Visibility = Visibility.Collapsed;
        _lastFailedOnlineItem = null;
        _lastOnlineFailureWasJoin = false;
        _lastFailedOnlineLookupUrl = null;
        _lastOnlineDiagnosticLog = null;
        _lastOnlineDiagnosticError = null;
        _cancelledDuringOnlinePreparation = false;
    }

    private async Task OfferOnlineFailureRetryAsync()
    {
        if (_isClosing || App.IsDiagnosticMode || _lastFailedOnlineItem is null) return;
        var dialog = new OnlineImportFailureDialog(_lastOnlineDiagnosticError ?? T("Could not prepare the online input."), _lastOnlineDiagnosticLog) { Owner = this };
        if (dialog.ShowDialog() == true) await RetryFailedOnlineSourceAsync(this, new RoutedEventArgs());
    }

    /// <summary>
    /// A failed link lookup is looked up again; a failed download is converted again, as the whole
    /// join when it stopped one.
    /// </summary>
    private async Task RetryFailedOnlineSourceAsync(object sender, RoutedEventArgs e)
    {
        if (_isConverting) return;
        if (_lastFailedOnlineLookupUrl is { } url) { await AddOnlineUrlAsync(url); return; }
        if (_lastFailedOnlineItem is not { } item || !_mediaItems.Contains(item)) return;
        if (_lastOnlineFailureWasJoin) Convert_Click(sender, e);
        else await RetryItemsAsync([item]);
    }

    /// <summary>
    /// Items without rate control (audio, stream copy) get the settings dialog instead of the popup.
    /// </summary>
    private void ProCompressionPopup_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting || sender is not Button { Tag: MediaItem item } button) return;
        if (!item.CanEditSource) { ShowPendingOnlineInputMessage(); return; }
        var preset = ProEffectivePreset(ProSettingsFor(item));
        if (!preset.SupportsVideo || preset.IsRemux)
        {
            if (JoinCheck.IsChecked == true) OutputSettings_Click(sender, e);
            else JobSettings_Click(sender, e);
            return;
        }
        _proCompressionItem = item;
        _proOriginalCompression = ProSettingsFor(item);
        ResetProCompressionControls();
        CompressionPopup.PlacementTarget = button;
        CompressionPopup.IsOpen = true;
    }

    private void IncludeAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _mediaItems) item.IsIncluded = IncludeAllCheck.IsChecked == true;
        IncludeItem_Click(sender, e);
    }

    /// <summary>
    /// Counts, join availability and the total size are recomputed only by UpdateQueueState.
    /// </summary>
    private void IncludeItem_Click(object sender, RoutedEventArgs e)
    {
        _isDirty = true;
        _recoveryAutosave.Schedule();
        UpdateQueueState();
    }
}
