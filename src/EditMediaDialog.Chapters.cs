/*
 * Edits the dialog's chapter list from the timeline playhead, tears the dialog down on close,
 * re-applies translated text when the language changes, and supplies small parsing, formatting and
 * bitmap helpers. Each chapter command reads Timeline.Position clamped to 0..Timeline.Maximum,
 * changes the _chapters list and then sets ChapterGrid's selection. Commands that reorder or add
 * chapters commit the grid's pending cell edit first, so a typed value is not lost. Window_Closing
 * unhooks the language event before anything else, so a late language change cannot queue work on
 * a closing window.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FreeVideoConverter
{
    public partial class EditMediaDialog : Window
    {
        private void AddChapter_Click(object sender, RoutedEventArgs e)
        {
            // Writes any half-typed cell into its chapter before Start values are compared below.
            ChapterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            var position = TimeSpan.FromSeconds(Math.Clamp(Timeline.Position, 0.0, Timeline.Maximum));
            // A chapter starting within 1 ms of the playhead counts as the same point, so it is
            // selected instead of adding a duplicate.
            var existing = _chapters.FirstOrDefault(chapter => (chapter.Start - position).Duration() <= TimeSpan.FromMilliseconds(1));
            if (existing is not null)
            {
                ChapterGrid.SelectedItem = existing;
                ChapterGrid.ScrollIntoView(existing);
                return;
            }

            // When chapters overlap the playhead, the one that ends first is the one to split.
            var containing = _chapters.Where(chapter => chapter.Start < position && chapter.End > position)
                .OrderBy(chapter => chapter.End).FirstOrDefault();
            var next = _chapters.Where(chapter => chapter.Start > position).OrderBy(chapter => chapter.Start).FirstOrDefault();
            // The end is the next chapter's start, else the containing chapter's end, else 30 s
            // ahead capped at Maximum. For example, position 100 with Maximum 110 and no chapters
            // gives 110.
            var end = next?.Start ?? containing?.End ?? TimeSpan.FromSeconds(Math.Min(Timeline.Maximum, position.TotalSeconds + 30));
            // When the playhead sits at Maximum, this tries one frame or 50 ms, whichever is
            // longer. At 25 fps, 1/25 = 0.04, so 0.05 s is used. The Maximum cap can still leave
            // end equal to position.
            if (end <= position) end = TimeSpan.FromSeconds(Math.Min(Timeline.Maximum, position.TotalSeconds + Math.Max(0.05, 1.0 / Math.Max(1.0, _item.FrameRate))));
            // A zero-length chapter is never added.
            if (end <= position) return;
            // Splits the containing chapter. With 0–60 and the playhead at 20, the old chapter
            // becomes 0–20 and the new one 20–60.
            if (containing is not null) containing.End = position;
            // The number comes from the count, so after deletions it can repeat an existing title.
            var chapter = new MediaChapter { Title = T("Chapter {0}", _chapters.Count + 1), Start = position, End = end };
            _chapters.Add(chapter);
            ChapterGrid.SelectedItem = chapter;
            ChapterGrid.ScrollIntoView(chapter);
        }

        private void SetChapterStart_Click(object sender, RoutedEventArgs e)
        {
            if (ChapterGrid.SelectedItem is not MediaChapter chapter) return;
            var position = TimeSpan.FromSeconds(Math.Clamp(Timeline.Position, 0.0, Timeline.Maximum));
            // Equal start and end is rejected as well. Overlap with other chapters is not checked.
            if (position >= chapter.End)
            {
                MessageBox.Show(this, T("Chapter start must be earlier than chapter end."), T("Chapters"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            chapter.Start = position;
        }

        private void SetChapterEnd_Click(object sender, RoutedEventArgs e)
        {
            if (ChapterGrid.SelectedItem is not MediaChapter chapter) return;
            var position = TimeSpan.FromSeconds(Math.Clamp(Timeline.Position, 0.0, Timeline.Maximum));
            // Mirrors the start check: the end must be strictly after the start.
            if (position <= chapter.Start)
            {
                MessageBox.Show(this, T("Chapter end must be later than chapter start."), T("Chapters"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            chapter.End = position;
        }

        private void DeleteChapter_Click(object sender, RoutedEventArgs e)
        {
            if (ChapterGrid.SelectedItem is not MediaChapter chapter) return;
            var index = _chapters.IndexOf(chapter);
            _chapters.Remove(chapter);
            // Selects the row that moved into the removed index, or the new last row, and clears
            // the selection when the list is empty.
            ChapterGrid.SelectedIndex = _chapters.Count == 0 ? -1 : Math.Min(index, _chapters.Count - 1);
        }

        private void SortChapters_Click(object sender, RoutedEventArgs e)
        {
            ChapterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            // Orders by Start, then End for ties. Clones of the chapters, not the original
            // objects, are put back into the list.
            var sorted = _chapters.OrderBy(chapter => chapter.Start).ThenBy(chapter => chapter.End).Select(chapter => chapter.Clone()).ToArray();
            _chapters.Clear();
            foreach (var chapter in sorted) _chapters.Add(chapter);
        }

        private void MakeChaptersLinear_Click(object sender, RoutedEventArgs e)
        {
            ChapterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            // The service result replaces the whole list, given the item's full duration, and the
            // first row is selected.
            var linearChapters = ChapterTimelineService.MakeLinear(_chapters, _item.Duration);
            _chapters.Clear();
            foreach (var chapter in linearChapters) _chapters.Add(chapter);
            ChapterGrid.SelectedIndex = _chapters.Count == 0 ? -1 : 0;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ReleasePendingSubtitleCandidate()
        {
            // The field is cleared before Dispose, so a second call finds null and does nothing.
            var candidate = _pendingSubtitleCandidate;
            _pendingSubtitleCandidate = null;
            candidate?.Dispose();
        }

        private static bool PathsEqual(string? left, string right)
        {
            // A blank right path never matches. A null left path throws inside GetFullPath, which
            // the catch turns into false. Comparison ignores case.
            if (string.IsNullOrWhiteSpace(right)) return false;
            try { return Path.GetFullPath(left!).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static int ParseEffectStrength(ComboBox combo)
        {
            var text = (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // A missing or non-numeric Tag gives 0. Other values are clamped to 0–3, so "7"
            // becomes 3.
            return int.TryParse(text, out var value) ? Math.Clamp(value, 0, 3) : 0;
        }

        private static void SelectComboByTag(ComboBox combo, string tag)
            => combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag, StringComparison.Ordinal)) ??
                   combo.Items[0];

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            LocalizationService.Current.LanguageChanged -= LocalizationService_LanguageChanged;
            ReleasePendingSubtitleCandidate();
            // Set before Pause and the stops below, so the language handler will not queue more
            // work.
            _isClosing = true;
            Pause();
            _openWatchdog.Stop();
            _seekTimer.Stop();
            _previewDebounce.Stop();
            // Cancellation is signalled before the preview player is closed, and the source is
            // disposed only at the very end.
            _lifetime.Cancel();
            _previewCancellation?.Cancel();
            _previewCancellation?.Dispose();
            try { PreviewMedia.Stop(); PreviewMedia.Close(); } catch { }
            _lifetime.Dispose();
        }

        private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
        {
            if (_isClosing) return;
            // Runs the refresh on the dialog's dispatcher at Background priority, after pending UI
            // work.
            Dispatcher.BeginInvoke((Action)delegate
            {
                MediaInfoText.Text = _item.MediaSummary + "  •  " + _item.DurationText;
                UpdateTimelineText();
                LocalizationService.Current.Apply(this);
                RefreshProEditingTranslations();
                RefreshEditorLiveText();
                ApplyChapterLocalization();
                UpdateCropModeButton();
                RefreshCropRatioButtons();
                // The crop overlay is rebuilt only while crop mode is shown.
                if (_cropModeActive) UpdateCropOverlay();
            }, DispatcherPriority.Background);
        }

        private void ApplyChapterLocalization()
        {
            ChapterUseColumn.Header = T("Use");
            ChapterTitleColumn.Header = T("Title");
            ChapterStartColumn.Header = T("Start");
            ChapterEndColumn.Header = T("End");
        }

        private void ShowInitialThumbnail()
        {
            // A blank or missing thumbnail path leaves the preview unchanged, and load errors are
            // ignored.
            if (string.IsNullOrWhiteSpace(_item.ThumbnailPath) || !File.Exists(_item.ThumbnailPath)) return;
            try { PreviewImage.Source = LoadBitmap(_item.ThumbnailPath); PreviewImage.Visibility = Visibility.Visible; }
            catch { }
        }

        private void ShowBusy(string message, double? percent = null, params object[] arguments)
        {
            BusyOverlay.Visibility = Visibility.Visible;
            SetEditorLiveText(BusyText, message, arguments);
            // No percent shows an indeterminate bar. Values are clamped, so 140 shows as 100.
            BusyProgress.IsIndeterminate = !percent.HasValue;
            BusyProgress.Value = Math.Clamp(percent ?? 0, 0, 100);
        }

        private static BitmapImage LoadBitmap(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit instead of keeping it open, and Freeze
            // lets other threads use the image.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private static string FormatTime(TimeSpan value)
            => value.ToString(value.TotalHours >= 24 ? @"d\.hh\:mm\:ss\.fff" : @"hh\:mm\:ss\.fff");

        private static TimeSpan? ParseOptionalTime(string text, string field)
        {
            // Null means no time was entered, which is different from zero.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Text with a colon is read as hh:mm:ss.fff. A plain number such as "12.5" or "90" is
            // read as seconds, always with a dot as the decimal point.
            if (text.Contains(':') && TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out var ts)) return ts;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                return TimeSpan.FromSeconds(seconds);
            // The field name is translated before it goes into the message.
            throw new FormatException(T("The {0} time is not valid. Use hh:mm:ss.fff or seconds.", T(field)));
        }

        private static int ParseCrop(string text, string field)
        {
            // Surrounding spaces are allowed. Signs other than zero or a positive value, decimals
            // and text all throw FormatException with a translated message.
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 0)
                throw new FormatException(T("Crop {0} must be zero or a positive whole number.", T(field)));
            return value;
        }

        private static string T(string english, params object[] arguments)
            => LocalizationService.Current.Text(english, arguments);
    }
}
