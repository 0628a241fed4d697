using System.Windows;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Chooses, names and flags an item's audio and subtitle tracks. The item changes only on OK, and
/// DialogResult is true only when something changed.
/// </summary>
public partial class TrackSelectionDialog : Window
{
    private readonly MediaItem _item;
    /// <summary>
    /// Each row holds the item's own track list and an index, so OK writes straight into that list.
    /// </summary>
    private readonly List<TrackRow> _rows = [];

    public TrackSelectionDialog(MediaItem item)
    {
        InitializeComponent();
        _item = item;
        FileText.Text = item.FileName;
        LocalizationService.MarkLiveText(FileText);
        AddRows(item.AudioTracks, item.AudioTrackCount, "Audio");
        AddRows(item.SubtitleTracks, item.SubtitleTrackCount, "Subtitle");
        TrackGrid.ItemsSource = _rows;
        LocalizationService.Current.Apply(this);
    }

    private void AddRows(List<MediaTrackMetadata> tracks, int count, string kind)
    {
        // Tracks past the end of the stored list count as selected and unnamed.
        for (int index = 0; index < Math.Max(count, tracks.Count); index++)
        {
            var track = index < tracks.Count ? tracks[index] : new MediaTrackMetadata(null, null);
            _rows.Add(new TrackRow(tracks, index, track)
            {
                Label = LocalizationService.Current.Text(kind) + " " + (index + 1) + (track.Codec is null ? "" : " · " + track.Codec),
                Language = track.Language ?? "",
                Title = track.Title ?? "",
                IsSelected = track.IsSelected,
                IsDefault = track.IsDefault,
                IsForced = track.IsForced
            });
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell still being edited, so its value is included.
        TrackGrid.CommitEdit();
        bool changed = false;
        foreach (var row in _rows)
        {
            // Text is trimmed; empty or whitespace-only text is stored as null.
            var updated = row.Original with
            {
                Language = string.IsNullOrWhiteSpace(row.Language) ? null : row.Language.Trim(),
                Title = string.IsNullOrWhiteSpace(row.Title) ? null : row.Title.Trim(),
                IsSelected = row.IsSelected,
                IsDefault = row.IsDefault,
                IsForced = row.IsForced
            };
            // Record equality: an unchanged row neither pads the list nor counts as a change.
            if (updated == row.Original) continue;
            while (row.Tracks.Count <= row.Index) row.Tracks.Add(new MediaTrackMetadata(null, null));
            row.Tracks[row.Index] = updated;
            changed = true;
        }
        if (changed) _item.NotifyEditSummary();
        // False when nothing changed; the window closes either way.
        DialogResult = changed;
    }

    private sealed class TrackRow(List<MediaTrackMetadata> tracks, int index, MediaTrackMetadata original)
    {
        public List<MediaTrackMetadata> Tracks { get; } = tracks;
        public int Index { get; } = index;
        public MediaTrackMetadata Original { get; } = original;
        public string Label { get; init; } = "";
        public string Language { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsSelected { get; set; }
        public bool IsDefault { get; set; }
        public bool IsForced { get; set; }
    }
}
