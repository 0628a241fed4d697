using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// The subtitle studio: loads a subtitle file (or a text track of the video), edits its cues,
/// timing and style, and saves the result as a new file that the editor receives as an
/// OwnedSubtitleCandidate with the chosen output mode and track settings.
/// </summary>
public partial class SubtitleEditorDialog : Window
{
    private static readonly string[] TextSubtitleCodecs = ["subrip", "ass", "ssa", "webvtt", "mov_text"];
    private readonly MediaItem _item;
    private readonly FfmpegLocator _locator;
    private readonly string? _initialPath;
    private SubtitleDocument _document = new();

    public SubtitleEditorDialog(MediaItem item, FfmpegLocator locator, string? path, string language, string title, bool isDefault, bool isForced)
    {
        _item = item;
        _locator = locator;
        _initialPath = path;
        InitializeComponent();
        FontCombo.ItemsSource = Fonts.SystemFontFamilies.Select(font => font.Source).Distinct().OrderBy(font => font).ToArray();
        foreach (var position in Enum.GetValues<SubtitlePosition>())
            PositionCombo.Items.Add(new ComboBoxItem { Tag = position, Content = T(EditMediaDialog.ProSubtitlePositionKey(position)) });
        LanguageText.Text = language;
        TitleText.Text = title;
        DefaultCheck.IsChecked = isDefault;
        ForcedCheck.IsChecked = isForced;
        // Only a picture can carry burnt-in text, so audio-only items add a track.
        BurnRadio.IsEnabled = item.HasVideo;
        BurnRadio.IsChecked = item.HasVideo && item.BurnSubtitles;
        TrackRadio.IsChecked = BurnRadio.IsChecked != true;
        ImportEmbeddedButton.IsEnabled = item.SubtitleTrackCount > 0;
        ShowDocument(_document);
        LocalizationService.Current.Apply(this);
        Loaded += async (_, _) => { if (!string.IsNullOrWhiteSpace(_initialPath)) await LoadAsync(_initialPath); };
    }

    /// <summary>
    /// The saved subtitle and its settings after "Use subtitle"; null when the studio was
    /// cancelled. The editor owns it from then on and disposes it unless it keeps the file.
    /// </summary>
    public OwnedSubtitleCandidate? ResultCandidate { get; private set; }

    private async Task<bool> LoadAsync(string path)
    {
        try
        {
            ShowDocument(await new SubtitleFileService().LoadAsync(path));
            StatusText.Text = T("{0} cue(s) loaded.", _document.Cues.Count);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            StatusText.Text = T(exception.Message);
            return false;
        }
    }

    private void ShowDocument(SubtitleDocument document)
    {
        _document = document;
        CueGrid.ItemsSource = document.Cues;
        SourceText.Text = document.SourcePath ?? T("New subtitle");
        var style = document.Style.Normalize();
        FontCombo.Text = style.FontFamily;
        FontSizeText.Text = style.FontSize.ToString(CultureInfo.CurrentCulture);
        PrimaryColorText.Text = style.PrimaryColor;
        OutlineColorText.Text = style.OutlineColor;
        OutlineWidthText.Text = style.OutlineWidth.ToString(CultureInfo.CurrentCulture);
        PositionCombo.SelectedItem = PositionCombo.Items.OfType<ComboBoxItem>().First(item => Equals(item.Tag, style.Position));
        BoldCheck.IsChecked = style.Bold;
        ItalicCheck.IsChecked = style.Italic;
        FormatCombo.SelectedIndex = document.Format == SubtitleFileFormat.AdvancedSubStationAlpha ? 1 : 0;
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = T("Choose subtitle file"),
            Filter = T("Subtitle files") + "|*.srt;*.ass;*.ssa;*.vtt|" + T("All files") + "|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true) await LoadAsync(dialog.FileName);
    }

    /// <summary>
    /// Copies the video's first text subtitle track out with ffmpeg, loads it and takes its
    /// language, title and flags; the copied file is not kept, since the document is in memory.
    /// </summary>
    private async void ImportEmbedded_Click(object sender, RoutedEventArgs e)
    {
        var service = new MediaStreamExtractionService(_locator);
        try
        {
            ImportEmbeddedButton.IsEnabled = false;
            var streams = await service.ListAsync(_item.FilePath, CancellationToken.None);
            var stream = streams.FirstOrDefault(value => value.Kind == ExtractableStreamKind.Subtitle && TextSubtitleCodecs.Contains(value.Codec));
            if (stream is null)
            {
                StatusText.Text = T("This file has no text subtitle track to import.");
                return;
            }
            string file = await service.ExtractAsync(_item.FilePath, stream, AppDataPaths.UnderProduct("Subtitles", "Studio", "Imported"), CancellationToken.None);
            bool loaded;
            try { loaded = await LoadAsync(file); }
            finally { File.Delete(file); }
            if (!loaded) return;
            _document.SourcePath = null;
            SourceText.Text = stream.DisplayName;
            (LanguageText.Text, TitleText.Text, DefaultCheck.IsChecked, ForcedCheck.IsChecked) = (stream.Language, stream.Title, stream.IsDefault, stream.IsForced);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException)
        {
            StatusText.Text = T(exception.Message);
        }
        finally { ImportEmbeddedButton.IsEnabled = true; }
    }

    private void AddCue_Click(object sender, RoutedEventArgs e)
    {
        CueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The new cue follows the selected one, or the last, and lasts two seconds.
        var after = CueGrid.SelectedItem as SubtitleCue ?? _document.Cues.LastOrDefault();
        var start = after?.End ?? TimeSpan.Zero;
        var cue = new SubtitleCue { Start = start, End = start + TimeSpan.FromSeconds(2), Text = T("New subtitle") };
        _document.Cues.Insert(after is null ? _document.Cues.Count : _document.Cues.IndexOf(after) + 1, cue);
        CueGrid.Items.Refresh();
        CueGrid.SelectedItem = cue;
        CueGrid.ScrollIntoView(cue);
    }

    private void DeleteCue_Click(object sender, RoutedEventArgs e)
    {
        CueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (CueGrid.SelectedItem is not SubtitleCue cue) return;
        _document.Cues.Remove(cue);
        CueGrid.Items.Refresh();
    }

    private void SortCues_Click(object sender, RoutedEventArgs e)
    {
        CueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var sorted = _document.Cues.OrderBy(cue => cue.Start).ThenBy(cue => cue.End).ToArray();
        _document.Cues.Clear();
        _document.Cues.AddRange(sorted);
        CueGrid.Items.Refresh();
    }

    /// <summary>
    /// Moves every cue by the same amount, as the editor's delay does: starts pushed before zero
    /// are pinned at zero, and cues that end up with nothing left are dropped.
    /// </summary>
    private void Shift_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ShiftText.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int milliseconds))
        {
            StatusText.Text = T("Enter subtitle synchronization in whole milliseconds.");
            return;
        }
        CueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var delay = TimeSpan.FromMilliseconds(milliseconds);
        foreach (var cue in _document.Cues)
        {
            cue.Start = cue.Start + delay < TimeSpan.Zero ? TimeSpan.Zero : cue.Start + delay;
            cue.End += delay;
        }
        _document.Cues.RemoveAll(cue => cue.End <= cue.Start);
        CueGrid.Items.Refresh();
    }

    private void CueText_LostFocus(object sender, RoutedEventArgs e)
    {
        CueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        CueGrid.Items.Refresh();
    }

    /// <summary>
    /// Checks the track settings against the limits the export writes (language up to 32
    /// characters, title up to 256, no control characters), saves the document under the
    /// application's studio folder and hands it back as the result.
    /// </summary>
    private async void Use_Click(object sender, RoutedEventArgs e)
    {
        CueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        string language = string.IsNullOrWhiteSpace(LanguageText.Text) ? "und" : LanguageText.Text.Trim();
        string title = TitleText.Text.Trim();
        if (language.Length > 32 || title.Length > 256 || language.Any(char.IsControl) || title.Any(char.IsControl))
        {
            StatusText.Text = T("The language may have up to 32 characters and the title up to 256, without control characters.");
            return;
        }
        if (_document.Cues.Count == 0)
        {
            StatusText.Text = T("Add at least one cue.");
            return;
        }
        double.TryParse(FontSizeText.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double size);
        double.TryParse(OutlineWidthText.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double outline);
        // Normalize puts unreadable sizes and colours back to the defaults.
        _document.Style = (_document.Style with
        {
            FontFamily = FontCombo.Text,
            FontSize = size,
            PrimaryColor = PrimaryColorText.Text,
            OutlineColor = OutlineColorText.Text,
            OutlineWidth = outline,
            Position = PositionCombo.SelectedItem is ComboBoxItem { Tag: SubtitlePosition position } ? position : SubtitlePosition.BottomCenter,
            Bold = BoldCheck.IsChecked == true,
            Italic = ItalicCheck.IsChecked == true
        }).Normalize();
        var format = FormatCombo.SelectedIndex == 1 ? SubtitleFileFormat.AdvancedSubStationAlpha : SubtitleFileFormat.SubRip;
        string path = AppDataPaths.UnderProduct("Subtitles", "Studio", Guid.NewGuid().ToString("N") + (format == SubtitleFileFormat.AdvancedSubStationAlpha ? ".ass" : ".srt"));
        try
        {
            await new SubtitleFileService().SaveAsync(_document, path, format, overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusText.Text = T(exception.Message);
            return;
        }
        var mode = BurnRadio.IsChecked == true ? SubtitleOutputMode.BurnIntoVideo : SubtitleOutputMode.EmbeddedTrack;
        ResultCandidate = new OwnedSubtitleCandidate(path, mode, language, title, DefaultCheck.IsChecked == true, ForcedCheck.IsChecked == true);
        DialogResult = true;
    }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
