using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Lists what a disc scan found, the titles it left out and its warnings, and returns the titles
/// the user checked; preparing them is the caller's job.
/// </summary>
public partial class DiscTitlePickerDialog : Window
{
    private readonly IReadOnlyList<TitleRow> _rows;

    public IReadOnlyList<DiscSourceTitle> SelectedTitles { get; private set; } = [];

    public DiscTitlePickerDialog(DiscSourceScanResult scan)
    {
        InitializeComponent();
        // The main title starts checked, so the common case is a single click on Add.
        _rows = scan.Titles.Select(title => new TitleRow(title) { IsSelected = title.IsMainTitle }).ToList();
        TitleGrid.ItemsSource = _rows;
        FilteredGrid.ItemsSource = scan.FilteredTitles.Select(filtered => new { filtered.Source, filtered.Duration, Reason = T(filtered.Reason) }).ToList();
        LocalizationService.MarkLiveText(WarningText);
        WarningText.Text = string.Join(Environment.NewLine, scan.Warnings.Select(warning => T(warning)));
        LocalizationService.Current.Apply(this);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        TitleGrid.CommitEdit();
        var chosen = _rows.Where(row => row.IsSelected).Select(row => row.Title).ToList();
        if (chosen.Count == 0)
        {
            WarningText.Text = T("Select at least one title.");
            return;
        }
        SelectedTitles = chosen;
        DialogResult = true;
    }

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);

    /// <summary>
    /// One grid row; the check box writes IsSelected.
    /// </summary>
    public sealed class TitleRow(DiscSourceTitle title)
    {
        public DiscSourceTitle Title => title;
        public bool IsSelected { get; set; }
        public string Name => title.Name;
        public TimeSpan Duration => title.Duration;
        public int Chapters => title.Chapters.Count;
        public int AudioTracks => title.Tracks.Count(track => track.Kind == DiscSourceTrackKind.Audio);
        public int SubtitleTracks => title.Tracks.Count(track => track.Kind == DiscSourceTrackKind.Subtitle);
        public int Angles => title.AngleCount;
    }
}
