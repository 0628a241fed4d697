/*
 * Drives the interactive overlays drawn over the video preview: a crop rectangle with shaded
 * margins, corner handles and two badges, plus a draggable watermark, along with the subtitle and
 * extractor dialog buttons and the effects reset. A crop drag ends by converting the on-screen
 * selection into even source-pixel edges, writing them to the crop fields, and redrawing from
 * those fields. The watermark keeps its position as normalized values (_watermarkX, _watermarkY)
 * from 0 to 1, so mouse moves and later redraws agree. Two preview frames exist:
 * GetSourceVideoRenderRect fits the full source, and GetVideoRenderRect fits the cropped and
 * rotated output.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class EditMediaDialog : Window
{
    /// <summary>
    /// Selections under 14 units in either direction fall back to _cropDragStartRect, which undoes
    /// an accidental click or tiny drag. When no drag is active the event is left unhandled.
    /// </summary>
    private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingCrop) return;
        _isDraggingCrop = false;
        CropCanvas.ReleaseMouseCapture();
        if (_cropSelection.Width < 14 || _cropSelection.Height < 14) _cropSelection = _cropDragStartRect;
        var frame = GetSourceVideoRenderRect();
        if (!frame.IsEmpty)
        {
            var edges = CalculateCropEdges(frame, _cropSelection, _item.Width, _item.Height);
            SetCropFields(edges);
            // The crop fields just written are fed back before redrawing, so the overlay follows
            // the even-pixel edges rather than the raw mouse rectangle.
            UpdateCropSelectionFromFields(false);
            UpdateCropOverlay();
        }
        _cropDragMode = CropDragMode.None;
        e.Handled = true;
    }

    /// <summary>
    /// Rect is a struct and Intersect changes the value it is called on, so this clips the stored
    /// _cropSelection itself to the current frame.
    /// </summary>
    private void UpdateCropOverlay()
    {
        if (!_cropModeActive) return;
        var frame = GetSourceVideoRenderRect();
        if (frame.IsEmpty) return;
        _cropSelection.Intersect(frame);
        // Intersect yields Rect.Empty when there is no overlap, and the whole frame then becomes
        // the selection.
        if (_cropSelection.IsEmpty) _cropSelection = frame;
        double width = CropCanvas.ActualWidth, height = CropCanvas.ActualHeight;
        SetCanvasRect(CropSelectionBorder, _cropSelection.Left, _cropSelection.Top, _cropSelection.Width, _cropSelection.Height);
        // The top and bottom shades span the full canvas width, and the side shades span only the
        // selection height, so the four never overlap. For a canvas of 800x450 and a selection at
        // (100,50) sized 200x100: top 800x50, bottom at y 150 and 800x300, left 100x100, right at
        // x 300 and 500x100.
        SetCanvasRect(CropShadeTop, 0, 0, width, _cropSelection.Top);
        SetCanvasRect(CropShadeBottom, 0, _cropSelection.Bottom, width, Math.Max(0, height - _cropSelection.Bottom));
        SetCanvasRect(CropShadeLeft, 0, _cropSelection.Top, _cropSelection.Left, _cropSelection.Height);
        SetCanvasRect(CropShadeRight, _cropSelection.Right, _cropSelection.Top, Math.Max(0, width - _cropSelection.Right), _cropSelection.Height);
        PositionCropHandle(CropHandleTopLeft, _cropSelection.Left, _cropSelection.Top);
        PositionCropHandle(CropHandleTopRight, _cropSelection.Right, _cropSelection.Top);
        PositionCropHandle(CropHandleBottomLeft, _cropSelection.Left, _cropSelection.Bottom);
        PositionCropHandle(CropHandleBottomRight, _cropSelection.Right, _cropSelection.Bottom);
        ArrangeCropBadges(frame);
    }

    /// <summary>
    /// The on-screen selection only matches the old canvas size, while the fields hold source
    /// pixels that survive a resize, so the selection is rebuilt from the fields first.
    /// </summary>
    private void CropCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_cropModeActive || _isClosing) return;
        UpdateCropSelectionFromFields(false);
        UpdateCropOverlay();
    }

    /// <summary>
    /// Places both badges inside the frame inset by 8 on each side. The instruction badge is
    /// centered at the top. The dimension badge sits just inside the selection's bottom-left
    /// corner, clamped to the inset area. Each badge is hidden if it does not fit, and both are
    /// hidden if the inset area is under 1 unit.
    /// </summary>
    private void ArrangeCropBadges(Rect frame)
    {
        const double margin = 8;
        var safe = new Rect(frame.Left + margin, frame.Top + margin,
            Math.Max(0, frame.Width - margin * 2), Math.Max(0, frame.Height - margin * 2));
        if (safe.Width < 1 || safe.Height < 1)
        {
            CropInstructionBadge.Visibility = CropDimensionBadge.Visibility = Visibility.Collapsed;
            return;
        }

        CropInstructionBadge.MaxWidth = CropDimensionBadge.MaxWidth = safe.Width;
        // Both badges are made visible before Measure because a collapsed element measures to zero
        // size, which would make every badge appear to fit.
        CropInstructionBadge.Visibility = CropDimensionBadge.Visibility = Visibility.Visible;
        CropInstructionBadge.Measure(new Size(safe.Width, double.PositiveInfinity));
        CropDimensionBadge.Measure(new Size(safe.Width, double.PositiveInfinity));
        var instruction = CropInstructionBadge.DesiredSize;
        var dimension = CropDimensionBadge.DesiredSize;
        bool instructionFits = instruction.Width <= safe.Width && instruction.Height <= safe.Height;
        bool dimensionFits = dimension.Width <= safe.Width && dimension.Height <= safe.Height;

        var instructionRect = new Rect(safe.Left + Math.Max(0, (safe.Width - instruction.Width) / 2), safe.Top,
            instruction.Width, instruction.Height);
        var dimensionRect = new Rect(
            Math.Clamp(_cropSelection.Left + margin, safe.Left, Math.Max(safe.Left, safe.Right - dimension.Width)),
            Math.Clamp(_cropSelection.Bottom - dimension.Height - margin, safe.Top, Math.Max(safe.Top, safe.Bottom - dimension.Height)),
            dimension.Width, dimension.Height);

        // If the badges collide, the dimension badge moves to the inset area's bottom-left corner.
        // If they still collide, the instruction badge is hidden instead.
        if (instructionFits && dimensionFits && instructionRect.IntersectsWith(dimensionRect))
        {
            dimensionRect.Location = new Point(safe.Left, safe.Bottom - dimension.Height);
            if (instructionRect.IntersectsWith(dimensionRect)) instructionFits = false;
        }

        CropInstructionBadge.Visibility = instructionFits ? Visibility.Visible : Visibility.Collapsed;
        CropDimensionBadge.Visibility = dimensionFits ? Visibility.Visible : Visibility.Collapsed;
        Canvas.SetLeft(CropInstructionBadge, instructionRect.Left);
        Canvas.SetTop(CropInstructionBadge, instructionRect.Top);
        Canvas.SetLeft(CropDimensionBadge, dimensionRect.Left);
        Canvas.SetTop(CropDimensionBadge, dimensionRect.Top);
    }

    /// <summary>
    /// Letterboxes the uncropped source into the preview viewport. Example: a 1920x1080 source in
    /// an 800x600 viewport gives scale min(0.4167, 0.5556)=0.4167, so the frame is 800x450 at
    /// (0,75). Each missing dimension falls back separately, to 16 for width and 9 for height.
    /// </summary>
    private Rect GetSourceVideoRenderRect()
    {
        var viewportWidth = PreviewViewport.ActualWidth;
        var viewportHeight = PreviewViewport.ActualHeight;
        if (viewportWidth <= 1 || viewportHeight <= 1) return Rect.Empty;

        int sourceWidth = _item.Width > 1 ? _item.Width : 16;
        int sourceHeight = _item.Height > 1 ? _item.Height : 9;
        double scale = Math.Min(viewportWidth / sourceWidth, viewportHeight / sourceHeight);
        double width = sourceWidth * scale;
        double height = sourceHeight * scale;
        return new Rect((viewportWidth - width) / 2, (viewportHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Maps the selection from preview units to source pixels, snaps each edge to an even value,
    /// and returns how much to remove from each side. Example: frame (0,75,800,450), source
    /// 1920x1080, selection (100,75,400,225). Left is 100/800*1920=240, right is 500/800*1920=1200,
    /// top is 0 and bottom is 225/450*1080=540. The result is (240, 0, 720, 540).
    /// </summary>
    internal static (int Left, int Top, int Right, int Bottom) CalculateCropEdges(
        Rect frame, Rect selection, int sourceWidth, int sourceHeight)
    {
        const int minimumSize = 2;
        // An empty frame, a source under 2 pixels, or a selection outside the frame all mean no
        // crop.
        if (frame.IsEmpty || sourceWidth < minimumSize || sourceHeight < minimumSize) return (0, 0, 0, 0);
        selection.Intersect(frame);
        if (selection.IsEmpty) return (0, 0, 0, 0);
        int left = SnapEven((selection.Left - frame.Left) / frame.Width * sourceWidth, 0, Math.Max(0, sourceWidth - minimumSize));
        int right = SnapEven(
            (selection.Right - frame.Left) / frame.Width * sourceWidth,
            left + minimumSize,
            sourceWidth / 2 * 2);
        int top = SnapEven((selection.Top - frame.Top) / frame.Height * sourceHeight, 0, Math.Max(0, sourceHeight - minimumSize));
        int bottom = SnapEven(
            (selection.Bottom - frame.Top) / frame.Height * sourceHeight,
            top + minimumSize,
            sourceHeight / 2 * 2);
        return (left, top, Math.Max(0, sourceWidth - right), Math.Max(0, sourceHeight - bottom));
    }

    /// <summary>
    /// Halves the value, rounds away from zero, then doubles it: 241 becomes 242 and 239 becomes
    /// 240. The maximum is raised to the minimum first so the clamp cannot throw, and the minimum
    /// wins when the two conflict.
    /// </summary>
    private static int SnapEven(double value, int minimum, int maximum)
    {
        maximum = Math.Max(minimum, maximum);
        return Math.Clamp((int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2, minimum, maximum);
    }

    private static Point ClampPoint(Point point, Rect frame) => new(
        Math.Clamp(point.X, frame.Left, frame.Right), Math.Clamp(point.Y, frame.Top, frame.Bottom));

    /// <summary>
    /// Builds a rectangle from two corners given in any order, such as a drag anchor and the
    /// current pointer.
    /// </summary>
    private static Rect NormalizeRect(Point a, Point b) => new(
        new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
        new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    /// <summary>
    /// Reads the aspect ratio from the selected combo item's Tag. The original tags use the source
    /// size, with the rotated one inverted. The result is null when no item is selected, the tag is
    /// unknown, or the source size is unknown for the original tags.
    /// </summary>
    private double? GetSelectedCropAspect()
    {
        string? key = (CropAspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        return key switch
        {
            "original" when _item.Width > 0 && _item.Height > 0 => (double)_item.Width / _item.Height,
            "original-rotated" when _item.Width > 0 && _item.Height > 0 => (double)_item.Height / _item.Width,
            "16:9" => 16.0 / 9,
            "9:16" => 9.0 / 16,
            "4:3" => 4.0 / 3,
            "3:4" => 3.0 / 4,
            "3:2" => 3.0 / 2,
            "2:3" => 2.0 / 3,
            "1:1" => 1,
            _ => null
        };
    }

    /// <summary>
    /// Returns the largest rectangle of the given aspect centered in bounds. Example: bounds
    /// 800x450 with aspect 1 gives a height of 800, which is too tall, so the result is 450x450 at
    /// left offset 175.
    /// </summary>
    private static Rect FitCenteredAspect(Rect bounds, double aspect)
    {
        if (bounds.IsEmpty || aspect <= 0) return bounds;
        double width = bounds.Width, height = width / aspect;
        if (height > bounds.Height)
        {
            height = bounds.Height;
            width = height * aspect;
        }
        return new Rect(bounds.Left + (bounds.Width - width) / 2, bounds.Top + (bounds.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Extends the shorter side of the dragged box to match the aspect, keeps the drag direction
    /// from the anchor, and then shrinks the box evenly so it stays inside the frame. Example:
    /// anchor (100,100), pointer (300,150), aspect 16/9, frame right 800, bottom 200. The box
    /// starts at 200x50; the ratio is 4, above the aspect, so the height becomes 112.5. Scale is
    /// min(1, 700/200, 100/112.5)=0.889, giving about 177.8x100.
    /// </summary>
    private static Rect DrawAspectRect(Point anchor, Point point, Rect frame, double aspect)
    {
        double xDirection = point.X >= anchor.X ? 1 : -1;
        double yDirection = point.Y >= anchor.Y ? 1 : -1;
        double width = Math.Abs(point.X - anchor.X), height = Math.Abs(point.Y - anchor.Y);
        // The .001 floor avoids division by zero when the pointer is level with the anchor.
        if (width / Math.Max(.001, height) > aspect) height = width / aspect;
        else width = height * aspect;
        double maxWidth = xDirection > 0 ? frame.Right - anchor.X : anchor.X - frame.Left;
        double maxHeight = yDirection > 0 ? frame.Bottom - anchor.Y : anchor.Y - frame.Top;
        double scale = Math.Min(1, Math.Min(maxWidth / Math.Max(.001, width), maxHeight / Math.Max(.001, height)));
        width *= scale;
        height *= scale;
        var end = new Point(anchor.X + xDirection * width, anchor.Y + yDirection * height);
        return NormalizeRect(anchor, end);
    }

    /// <summary>
    /// Each edge zone is 10 units wide and reaches 10 units past the selection's ends, so corner
    /// zones also reach outside the rectangle. Corners are tested before edges, so a corner grab
    /// wins. A point inside the selection but away from the edges means Move, and anything else
    /// starts a new selection.
    /// </summary>
    private static CropDragMode HitTestCropMode(Point point, Rect selection)
    {
        if (selection.IsEmpty) return CropDragMode.New;
        const double tolerance = 10;
        bool nearLeft = Math.Abs(point.X - selection.Left) <= tolerance &&
            point.Y >= selection.Top - tolerance && point.Y <= selection.Bottom + tolerance;
        bool nearRight = Math.Abs(point.X - selection.Right) <= tolerance &&
            point.Y >= selection.Top - tolerance && point.Y <= selection.Bottom + tolerance;
        bool nearTop = Math.Abs(point.Y - selection.Top) <= tolerance &&
            point.X >= selection.Left - tolerance && point.X <= selection.Right + tolerance;
        bool nearBottom = Math.Abs(point.Y - selection.Bottom) <= tolerance &&
            point.X >= selection.Left - tolerance && point.X <= selection.Right + tolerance;
        if (nearLeft && nearTop) return CropDragMode.TopLeft;
        if (nearRight && nearTop) return CropDragMode.TopRight;
        if (nearLeft && nearBottom) return CropDragMode.BottomLeft;
        if (nearRight && nearBottom) return CropDragMode.BottomRight;
        if (nearLeft) return CropDragMode.Left;
        if (nearRight) return CropDragMode.Right;
        if (nearTop) return CropDragMode.Top;
        if (nearBottom) return CropDragMode.Bottom;
        return selection.Contains(point) ? CropDragMode.Move : CropDragMode.New;
    }

    /// <summary>
    /// Diagonal cursors match the corner pairs that share a diagonal. New and any other mode show a
    /// crosshair.
    /// </summary>
    private static Cursor CursorForCropMode(CropDragMode mode) => mode switch
    {
        CropDragMode.TopLeft or CropDragMode.BottomRight => Cursors.SizeNWSE,
        CropDragMode.TopRight or CropDragMode.BottomLeft => Cursors.SizeNESW,
        CropDragMode.Left or CropDragMode.Right => Cursors.SizeWE,
        CropDragMode.Top or CropDragMode.Bottom => Cursors.SizeNS,
        CropDragMode.Move => Cursors.SizeAll,
        _ => Cursors.Cross
    };

    /// <summary>
    /// Negative sizes are raised to zero because WPF rejects a negative Width or Height. This can
    /// happen when a shade is computed past the canvas edge.
    /// </summary>
    private static void SetCanvasRect(FrameworkElement element, double left, double top, double width, double height)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    /// <summary>
    /// Centers the handle on the given point. This uses the handle's declared Width and Height, so
    /// each handle needs explicit sizes.
    /// </summary>
    private static void PositionCropHandle(FrameworkElement handle, double x, double y)
    {
        Canvas.SetLeft(handle, x - handle.Width / 2);
        Canvas.SetTop(handle, y - handle.Height / 2);
    }

    /// <summary>
    /// An undo snapshot is taken before any movement. The stored offset keeps the grabbed point
    /// under the cursor during the drag. Dragging only starts if mouse capture succeeds.
    /// </summary>
    private void Watermark_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (EnableWatermarkCheck.IsChecked != true) return;
        RememberUndo();
        var point = e.GetPosition(WatermarkCanvas);
        _watermarkDragOffset = new Point(
            point.X - Canvas.GetLeft(WatermarkDragContainer),
            point.Y - Canvas.GetTop(WatermarkDragContainer));
        _isDraggingWatermark = WatermarkDragContainer.CaptureMouse();
        e.Handled = true;
    }

    private void Watermark_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingWatermark || e.LeftButton != MouseButtonState.Pressed) return;
        // The watermark is placed against the cropped and rotated frame, not the full source
        // frame.
        var frame = GetVideoRenderRect();
        if (frame.IsEmpty) return;
        var point = e.GetPosition(WatermarkCanvas);
        // ActualWidth is zero before the first layout pass, so the explicitly set size is used
        // instead.
        double width = WatermarkDragContainer.ActualWidth > 0 ? WatermarkDragContainer.ActualWidth : WatermarkDragContainer.Width;
        double height = WatermarkDragContainer.ActualHeight > 0 ? WatermarkDragContainer.ActualHeight : WatermarkDragContainer.Height;
        var position = CalculateWatermarkDrag(frame, new Size(width, height), point, _watermarkDragOffset);
        // Keep the normalized model synchronized during dragging.
        _watermarkX = position.NormalizedX;
        _watermarkY = position.NormalizedY;
        _watermarkPlacement = WatermarkPlacement.Custom;
        // Any manual drag switches the placement to Custom, so a preset no longer controls the
        // position.
        SelectWatermarkPlacement(WatermarkPlacement.Custom);
        Canvas.SetLeft(WatermarkDragContainer, position.Left);
        Canvas.SetTop(WatermarkDragContainer, position.Top);
        e.Handled = true;
    }

    private void Watermark_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingWatermark) return;
        _isDraggingWatermark = false;
        WatermarkDragContainer.ReleaseMouseCapture();
        // Redrawing from the normalized values makes the final position match what the model
        // stores.
        UpdateWatermarkPreview();
        e.Handled = true;
    }

    /// <summary>
    /// Only a .png extension is accepted. The image's aspect ratio is saved so
    /// UpdateWatermarkPreview can derive the height from the width. An unreadable or zero-sized
    /// image throws InvalidDataException.
    /// </summary>
    private void LoadWatermarkPreview(string path)
    {
        if (!string.Equals(System.IO.Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(T("Choose a PNG image for the watermark."));
        var image = LoadBitmap(path);
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
            throw new InvalidDataException(T("The PNG watermark could not be read."));
        _watermarkAspect = (double)image.PixelWidth / image.PixelHeight;
        WatermarkPreviewImage.Source = image;
    }

    private void UpdateWatermarkPreview()
    {
        // The percentage labels are refreshed even when the watermark is hidden, so they always
        // track the sliders.
        WatermarkSizeText.Text = $"{WatermarkSizeSlider.Value:0}%";
        WatermarkOpacityText.Text = $"{WatermarkOpacitySlider.Value:0}%";
        bool visible = _item.HasVideo && EnableWatermarkCheck.IsChecked == true &&
            !string.IsNullOrWhiteSpace(_watermarkPath) && WatermarkPreviewImage.Source is not null;
        WatermarkDragContainer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        var frame = GetVideoRenderRect();
        if (frame.IsEmpty) return;
        int sourceWidth = Math.Max(2, GetProEditedSourceWidth());
        // In image mode the width is a slider percentage of the edited source width. In text mode
        // it is the bitmap's own pixel width, or 100 when the source is not a BitmapSource.
        // Example: 1920 at 10% gives 192 pixels; on an 800-wide frame that is 80 units, and with
        // aspect 2 the height is 40.
        int overlayWidth = TextWatermarkRadio?.IsChecked != true
            ? (int)Math.Round(sourceWidth * WatermarkSizeSlider.Value / 100)
            : WatermarkPreviewImage.Source is BitmapSource source ? source.PixelWidth : 100;
        overlayWidth = Math.Max(2, overlayWidth);
        // The width is rounded down to even after being raised to at least 2.
        overlayWidth -= overlayWidth % 2;
        double width = frame.Width * overlayWidth / sourceWidth;
        // The .05 floor caps the height at 20 times the width for extremely tall images.
        double height = width / Math.Max(.05, _watermarkAspect);
        WatermarkDragContainer.Width = width;
        WatermarkDragContainer.Height = height;
        WatermarkDragContainer.Opacity = WatermarkOpacitySlider.Value / 100;
        // Clipping to the frame hides any part of the watermark that extends past the video.
        WatermarkCanvas.Clip = new RectangleGeometry(frame);
        // The position is the normalized value times the free space, matching how
        // CalculateWatermarkDrag derives it. So 0 is flush left or top, and 1 is flush right or
        // bottom.
        Canvas.SetLeft(WatermarkDragContainer, frame.Left + Math.Clamp(_watermarkX, 0, 1) * (frame.Width - width));
        Canvas.SetTop(WatermarkDragContainer, frame.Top + Math.Clamp(_watermarkY, 0, 1) * (frame.Height - height));
    }

    /// <summary>
    /// Fits the output size into the viewport after subtracting the four crop fields, with a
    /// minimum of 2. Width and height are swapped for the rotations that turn the picture sideways.
    /// Example: 1920x1080 with left 240 and right 720 cropped gives 960x1080, and Clockwise90 turns
    /// that into 1080x960.
    /// </summary>
    private Rect GetVideoRenderRect()
    {
        var viewportWidth = PreviewViewport.ActualWidth;
        var viewportHeight = PreviewViewport.ActualHeight;
        if (viewportWidth <= 1 || viewportHeight <= 1) return Rect.Empty;
        int sourceWidth = Math.Max(2, _item.Width - ProCropValue(CropLeftText.Text) - ProCropValue(CropRightText.Text));
        int sourceHeight = Math.Max(2, _item.Height - ProCropValue(CropTopText.Text) - ProCropValue(CropBottomText.Text));
        string? rotation = (RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (rotation is "Clockwise90" or "Clockwise270" or "Transpose" or "Transverse")
            (sourceWidth, sourceHeight) = (sourceHeight, sourceWidth);
        // This fallback runs after the swap, so an unknown source size always previews as 16x9.
        if (_item.Width <= 0 || _item.Height <= 0) (sourceWidth, sourceHeight) = (16, 9);
        double scale = Math.Min(viewportWidth / sourceWidth, viewportHeight / sourceHeight);
        double width = sourceWidth * scale;
        double height = sourceHeight * scale;
        return new Rect((viewportWidth - width) / 2, (viewportHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Places the overlay's top-left at the pointer minus the grab offset, clamped so it stays
    /// inside the frame. When the overlay is larger than the frame, the available space is negative
    /// and the range flips so the overlay still covers the frame. Example: frame (0,75,800,450),
    /// overlay 80x40, pointer (500,300), offset (10,10). Left is 490 in [0,720], giving normalized
    /// x 0.681. Top is 290 in [75,485], giving normalized y 0.524.
    /// </summary>
    internal static (double Left, double Top, double NormalizedX, double NormalizedY) CalculateWatermarkDrag(
        Rect frame, Size overlay, Point pointer, Point pointerOffset)
    {
        double availableX = frame.Width - overlay.Width;
        double availableY = frame.Height - overlay.Height;
        double left = Math.Clamp(pointer.X - pointerOffset.X,
            frame.Left + Math.Min(0, availableX), frame.Left + Math.Max(0, availableX));
        double top = Math.Clamp(pointer.Y - pointerOffset.Y,
            frame.Top + Math.Min(0, availableY), frame.Top + Math.Max(0, availableY));
        // With no free space on an axis, the overlay is centered on that axis at 0.5.
        double normalizedX = Math.Abs(availableX) > .0001 ? (left - frame.Left) / availableX : .5;
        double normalizedY = Math.Abs(availableY) > .0001 ? (top - frame.Top) / availableY : .5;
        return (left, top, Math.Clamp(normalizedX, 0, 1), Math.Clamp(normalizedY, 0, 1));
    }

    private void BrowseSubtitle_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = T("Choose subtitle file"),
            Filter = T("Subtitle files") + "|*.srt;*.ass;*.ssa;*.vtt|" + T("All files") + "|*.*",
            CheckFileExists = true
        };
        // Choosing a plain file drops any pending studio result first and turns on burning in.
        if (dialog.ShowDialog(this) == true)
        {
            ReleasePendingSubtitleCandidate();
            SubtitleText.Text = dialog.FileName;
            BurnSubtitleCheck.IsChecked = true;
        }
    }

    /// <summary>
    /// The studio opens with the current path, trimmed or null, and the stored subtitle settings.
    /// Cancelling or returning no candidate leaves everything unchanged. Otherwise the candidate's
    /// path, burn mode and metadata replace the current ones.
    /// </summary>
    private void OpenSubtitleStudio_Click(object sender, RoutedEventArgs e)
    {
        var path = string.IsNullOrWhiteSpace(SubtitleText.Text) ? null : SubtitleText.Text.Trim();
        var studio = new SubtitleEditorDialog(_item, _locator, path, _subtitleLanguage,
            _subtitleTitle, _subtitleDefault, _subtitleForced) { Owner = this };
        if (studio.ShowDialog() != true || studio.ResultCandidate is null) return;
        ReleasePendingSubtitleCandidate();
        _pendingSubtitleCandidate = studio.ResultCandidate;
        SubtitleText.Text = _pendingSubtitleCandidate.CandidatePath;
        BurnSubtitleCheck.IsChecked = _pendingSubtitleCandidate.Mode == SubtitleOutputMode.BurnIntoVideo;
        _subtitleLanguage = _pendingSubtitleCandidate.Language;
        _subtitleTitle = _pendingSubtitleCandidate.Title;
        _subtitleDefault = _pendingSubtitleCandidate.IsDefault;
        _subtitleForced = _pendingSubtitleCandidate.IsForced;
        ObserveEditorChange();
    }

    private void OpenMediaExtractor_Click(object sender, RoutedEventArgs e)
    {
        // The extractor runs modally and its result is not read here.
        new MediaExtractorDialog(_item, _locator) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The flag is raised while the controls are reset and restored in finally, even if a step
    /// throws. ObserveEditorChange runs once, at the end, and only if no outer restore was already
    /// in progress.
    /// </summary>
    private void ResetEffects_Click(object sender, RoutedEventArgs e)
    {
        RememberUndo();
        bool wasRestoring = _restoringEditorState;
        _restoringEditorState = true;
        try
        {
            foreach (var button in _proEffects.Values) button.IsChecked = false;
            DeinterlaceCheck.IsChecked = false;
            DetelecineCheck.IsChecked = false;
            SelectComboByTag(DenoiseCombo, "0");
            SelectComboByTag(DebandCombo, "0");
            SelectComboByTag(SharpenCombo, "0");
            GrayscaleCheck.IsChecked = false;
        }
        finally
        {
            _restoringEditorState = wasRestoring;
            if (!wasRestoring) ObserveEditorChange();
        }
    }
}
