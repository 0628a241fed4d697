using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;

namespace FreeVideoConverter;

public partial class EditMediaDialog
{
    /// <summary>
    /// The eight orientations as signed permutation matrices that map a source point (x, y), with
    /// y pointing down, to the output point (A x + B y, C x + D y), as ffmpeg's filters turn them.
    /// </summary>
    private static readonly Dictionary<Rotation, (int A, int B, int C, int D)> OrientationMatrices = new()
    {
        [Rotation.None] = (1, 0, 0, 1),
        [Rotation.Clockwise90] = (0, -1, 1, 0),
        [Rotation.Clockwise180] = (-1, 0, 0, -1),
        [Rotation.Clockwise270] = (0, 1, -1, 0),
        [Rotation.Transpose] = (0, 1, 1, 0),
        [Rotation.Transverse] = (0, -1, -1, 0),
        [Rotation.FlipHorizontal] = (-1, 0, 0, 1),
        [Rotation.FlipVertical] = (1, 0, 0, -1)
    };

    /// <summary>
    /// Rotates or flips the picture on top of its current orientation. Crop applies before the
    /// rotation on export, so the crop edges stay as they are; only the watermark frame changes.
    /// </summary>
    private void CropTransform_Click(object sender, RoutedEventArgs e)
    {
        var operation = sender == CropRotateClockwiseButton ? Rotation.Clockwise90
            : sender == CropRotateCounterclockwiseButton ? Rotation.Clockwise270
            : sender == CropFlipHorizontalButton ? Rotation.FlipHorizontal
            : Rotation.FlipVertical;
        RememberUndo();
        var current = Enum.TryParse<Rotation>((RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var parsed) ? parsed : Rotation.None;
        var (o, c) = (OrientationMatrices[operation], OrientationMatrices[current]);
        var composed = (o.A * c.A + o.B * c.C, o.A * c.B + o.B * c.D, o.C * c.A + o.D * c.C, o.C * c.B + o.D * c.D);
        SelectComboByTag(RotationCombo, OrientationMatrices.First(pair => pair.Value == composed).Key.ToString());
        UpdateWatermarkPreview();
    }

    /// <summary>
    /// Validates through the same draft the preview renders, then writes every edit back to the
    /// item. A studio-made subtitle that is still the chosen file is taken over, so that closing
    /// the dialog does not delete it.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_cropModeActive) ExitCropMode(cancel: false);
        ChapterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        MediaItem draft;
        try
        {
            draft = CreateProDraft();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, T(exception.Message), T("Apply"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A trim at the very start or end is stored as null, which means "from 0" and "to the end".
        _item.TrimStart = Timeline.LowerValue > 0 ? TimeSpan.FromSeconds(Timeline.LowerValue) : null;
        _item.TrimEnd = Timeline.UpperValue < Timeline.Maximum ? TimeSpan.FromSeconds(Timeline.UpperValue) : null;
        _item.Segments.Clear();
        foreach (var segment in _segments) _item.Segments.Add(new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End });
        _item.Chapters.Clear();
        foreach (var chapter in _chapters) _item.Chapters.Add(chapter.Clone());
        _item.Rotation = draft.Rotation;
        (_item.CropLeft, _item.CropTop, _item.CropRight, _item.CropBottom) = (draft.CropLeft, draft.CropTop, draft.CropRight, draft.CropBottom);
        (_item.Brightness, _item.Contrast, _item.Saturation, _item.Gamma, _item.HueDegrees) = (draft.Brightness, draft.Contrast, draft.Saturation, draft.Gamma, draft.HueDegrees);
        (_item.FadeInSeconds, _item.FadeOutSeconds, _item.Grayscale) = (draft.FadeInSeconds, draft.FadeOutSeconds, draft.Grayscale);
        (_item.Deinterlace, _item.Detelecine) = (draft.Deinterlace, draft.Detelecine);
        (_item.DenoiseStrength, _item.DebandStrength, _item.SharpenStrength) = (draft.DenoiseStrength, draft.DebandStrength, draft.SharpenStrength);
        (_item.NormalizeAudio, _item.AudioGainDb, _item.AudioNoiseReduction, _item.AudioCompressor) = (draft.NormalizeAudio, draft.AudioGainDb, draft.AudioNoiseReduction, draft.AudioCompressor);
        (_item.WatermarkPath, _item.WatermarkPlacement, _item.WatermarkX, _item.WatermarkY) = (draft.WatermarkPath, _watermarkPlacement, draft.WatermarkX, draft.WatermarkY);
        (_item.WatermarkScalePercent, _item.WatermarkOpacityPercent) = (draft.WatermarkScalePercent, draft.WatermarkOpacityPercent);
        (_item.SubtitlePath, _item.BurnSubtitles) = (draft.SubtitlePath, draft.BurnSubtitles);
        (_item.SubtitleLanguage, _item.SubtitleTitle, _item.SubtitleDefault, _item.SubtitleForced) = (_subtitleLanguage, _subtitleTitle, _subtitleDefault, _subtitleForced);
        _item.ProEditing = draft.ProEditing;

        if (_pendingSubtitleCandidate is { } candidate && PathsEqual(candidate.CandidatePath, SubtitleText.Text))
        {
            candidate.Detach();
            _pendingSubtitleCandidate = null;
        }
        else
        {
            ReleasePendingSubtitleCandidate();
        }
        ApplyToAllOptions = CaptureProApplyAll();
        DialogResult = true;
    }
}
