/*
 * Lets the user copy chosen groups of settings from one queue item onto other queue items. The
 * constructor lists every item except the source as a checkable Target. Apply_Click turns the nine
 * group check boxes into BatchEditOptions and passes the source and the checked items to
 * BatchEditService.Apply. The caller reads Result once the dialog returns true.
 */
using System.Windows;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Chooses which groups of one item's settings go to which other queued items, and applies them
/// through BatchEditService.
/// </summary>
public partial class BatchApplyDialog : Window
{
    private readonly MediaItem _source;
    private readonly List<Target> _targets;

    /// <summary>
    /// Stays null until Apply is clicked, so a caller whose dialog closed any other way has nothing
    /// to read.
    /// </summary>
    public BatchEditResult? Result { get; private set; }

    public BatchApplyDialog(List<MediaItem> all, MediaItem source, MediaItem[] targets)
    {
        InitializeComponent();
        _source = source;
        // Every other queued item is listed; the ones the window chose start checked.
        _targets = all.Where(item => !ReferenceEquals(item, source)).Select(item => new Target(item) { IsChecked = targets.Contains(item) }).ToList();
        TargetList.ItemsSource = _targets;
        SourceText.Text = LocalizationService.Current.Text("Copy settings from {0}", source.FileName);
        LocalizationService.MarkLiveText(SourceText);
        LocalizationService.Current.Apply(this);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var options = new BatchEditOptions
        {
            Picture = PictureCheck.IsChecked == true,
            Watermark = WatermarkCheck.IsChecked == true,
            VideoEffects = VideoEffectsCheck.IsChecked == true,
            Adjustments = AdjustmentsCheck.IsChecked == true,
            Audio = AudioCheck.IsChecked == true,
            Subtitles = SubtitlesCheck.IsChecked == true,
            Tracks = TracksCheck.IsChecked == true,
            TrimAndSegments = TrimCheck.IsChecked == true,
            OutputProfile = OutputProfileCheck.IsChecked == true
        };
        // Unchecked targets are dropped here; if no target or no group is checked, the call is
        // still made with that empty choice.
        Result = BatchEditService.Apply(_source, _targets.Where(target => target.IsChecked).Select(target => target.Item), options);
        DialogResult = true;
    }

    private sealed class Target(MediaItem item)
    {
        public MediaItem Item { get; } = item;
        public bool IsChecked { get; set; }
    }
}
