/*
 * Keeps a snapshot of the editor controls that can be read back into them, manages the watermark
 * image and its placement, and runs an interactive crop mode over the video preview. Crop values
 * live as four pixel-offset text fields (left, top, right, bottom) measured in source-video
 * pixels. The on-screen rectangle _cropSelection is always derived from those fields through
 * GetSourceVideoRenderRect, and mouse drags convert a rectangle back into fields through
 * CalculateCropEdges. _restoringEditorState marks control writes made by code, so handlers that
 * check it ignore them. Crop mode must be entered through EnterCropMode before the overlay and
 * mouse handlers act, and ExitCropMode can roll back to the values saved on entry.
 */
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace FreeVideoConverter
{
    public partial class EditMediaDialog
    {
        /// <summary>
        /// Copies every editor control and private field into a new EditorState. Combo selections
        /// come from the Tag of the selected ComboBoxItem, falling back to "None" for rotation and
        /// "free" for crop aspect when nothing is selected or the tag is null. Crop edges are kept
        /// as raw text, so an entry that does not parse is stored exactly as typed.
        /// </summary>
        private EditorState CaptureEditorState()
        {
            var state = new EditorState();
            state.ProEditing = ReadProEditingOptions();
            state.Lower = Timeline.LowerValue;
            state.Upper = Timeline.UpperValue;
            state.Rotation = (RotationCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
            state.CropAspect = (CropAspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "free";
            state.MaintainCropAspect = MaintainCropAspectCheck.IsChecked == true;
            state.CropRatiosPortrait = _cropRatiosPortrait;
            state.CropLeft = CropLeftText.Text;
            state.CropTop = CropTopText.Text;
            state.CropRight = CropRightText.Text;
            state.CropBottom = CropBottomText.Text;
            state.BurnSubtitles = BurnSubtitleCheck.IsChecked == true;
            state.SubtitlePath = SubtitleText.Text;
            state.SubtitleLanguage = _subtitleLanguage;
            state.SubtitleTitle = _subtitleTitle;
            state.SubtitleDefault = _subtitleDefault;
            state.SubtitleForced = _subtitleForced;
            state.NormalizeAudio = NormalizeAudioCheck.IsChecked == true;
            state.AudioGain = ReadAudioGainDb();
            state.AudioNoiseReduction = AudioNoiseReductionCheck.IsChecked == true;
            state.AudioCompressor = AudioCompressorCheck.IsChecked == true;
            state.Deinterlace = DeinterlaceCheck.IsChecked == true;
            state.Detelecine = DetelecineCheck.IsChecked == true;
            state.Denoise = ParseEffectStrength(DenoiseCombo);
            state.Deband = ParseEffectStrength(DebandCombo);
            state.Sharpen = ParseEffectStrength(SharpenCombo);
            state.Brightness = BrightnessSlider.Value;
            state.Contrast = ContrastSlider.Value;
            state.Saturation = SaturationSlider.Value;
            state.Gamma = GammaSlider.Value;
            state.Hue = HueSlider.Value;
            state.FadeIn = FadeInSlider.Value;
            state.FadeOut = FadeOutSlider.Value;
            state.Grayscale = GrayscaleCheck.IsChecked == true;
            state.WatermarkEnabled = EnableWatermarkCheck.IsChecked == true;
            state.WatermarkPath = _watermarkPath;
            state.WatermarkPlacement = _watermarkPlacement;
            state.WatermarkX = _watermarkX;
            state.WatermarkY = _watermarkY;
            state.WatermarkSize = WatermarkSizeSlider.Value;
            state.WatermarkOpacity = WatermarkOpacitySlider.Value;
            // Segments are copied into new MediaSegment objects and chapters are cloned, so later
            // edits to the live collections do not alter the snapshot.
            state.Segments = _segments.Select(x =>
                new MediaSegment { Name = x.Name, Start = x.Start, End = x.End }).ToArray();
            state.Chapters = _chapters.Select(x => x.Clone()).ToArray();
            return state;
        }

        /// <summary>
        /// Writes a snapshot back into the controls with _restoringEditorState raised for the whole
        /// body, so handlers that check it (such as the crop aspect handler) ignore these
        /// programmatic changes. The finally block clears the flag, records the restored state as
        /// _lastObservedState and schedules a preview even if a step throws.
        /// </summary>
        private void RestoreEditorState(EditorState state)
        {
            _restoringEditorState = true;
            try
            {
                _watermarkPath = state.WatermarkPath;
                _proImageWatermarkPath = state.ProEditing.ImageWatermarkPath;
                RestoreProEditingControls(state.ProEditing);
                // The current playhead is clamped into the restored range, so a position of 12
                // with a range of 3 to 10 becomes 10.
                Timeline.SetRange(state.Lower, state.Upper,
                    Math.Clamp(Timeline.Position, state.Lower, state.Upper), false);
                SelectComboByTag(RotationCombo, state.Rotation);
                SelectComboByTag(CropAspectCombo, state.CropAspect);
                MaintainCropAspectCheck.IsChecked = state.MaintainCropAspect;
                _cropRatiosPortrait = state.CropRatiosPortrait;
                // Runs after _cropRatiosPortrait is assigned so that the buttons are refreshed
                // from the restored orientation.
                RefreshCropRatioButtons();
                CropLeftText.Text = state.CropLeft;
                CropTopText.Text = state.CropTop;
                CropRightText.Text = state.CropRight;
                CropBottomText.Text = state.CropBottom;
                BurnSubtitleCheck.IsChecked = state.BurnSubtitles;
                SubtitleText.Text = state.SubtitlePath;
                _subtitleLanguage = state.SubtitleLanguage;
                _subtitleTitle = state.SubtitleTitle;
                _subtitleDefault = state.SubtitleDefault;
                _subtitleForced = state.SubtitleForced;
                NormalizeAudioCheck.IsChecked = state.NormalizeAudio;
                RestoreAudioVolume(state.AudioGain, state.ProEditing.AudioMuted);
                AudioNoiseReductionCheck.IsChecked = state.AudioNoiseReduction;
                AudioCompressorCheck.IsChecked = state.AudioCompressor;
                DeinterlaceCheck.IsChecked = state.Deinterlace;
                DetelecineCheck.IsChecked = state.Detelecine;
                // Strengths are formatted with the invariant culture so the text compared with the
                // combo tags does not depend on the current culture.
                SelectComboByTag(DenoiseCombo, state.Denoise.ToString(CultureInfo.InvariantCulture));
                SelectComboByTag(DebandCombo, state.Deband.ToString(CultureInfo.InvariantCulture));
                SelectComboByTag(SharpenCombo, state.Sharpen.ToString(CultureInfo.InvariantCulture));
                BrightnessSlider.Value = state.Brightness;
                ContrastSlider.Value = state.Contrast;
                SaturationSlider.Value = state.Saturation;
                GammaSlider.Value = state.Gamma;
                HueSlider.Value = state.Hue;
                FadeInSlider.Value = state.FadeIn;
                FadeOutSlider.Value = state.FadeOut;
                GrayscaleCheck.IsChecked = state.Grayscale;
                _watermarkPath = state.WatermarkPath;
                _watermarkPlacement = state.WatermarkPlacement;
                _watermarkX = state.WatermarkX;
                _watermarkY = state.WatermarkY;
                WatermarkPathText.Text = state.WatermarkPath ?? string.Empty;
                WatermarkSizeSlider.Value = state.WatermarkSize;
                WatermarkOpacitySlider.Value = state.WatermarkOpacity;
                EnableWatermarkCheck.IsChecked = state.WatermarkEnabled;
                // SelectWatermarkPlacement suppresses the position handler, so the X and Y values
                // restored just above are not replaced by that placement's preset coordinates.
                SelectWatermarkPlacement(state.WatermarkPlacement);
                // The preview image is loaded only when the saved path still exists on disk;
                // otherwise the preview is cleared.
                if (!string.IsNullOrWhiteSpace(state.WatermarkPath)
                    && File.Exists(state.WatermarkPath))
                {
                    LoadWatermarkPreview(state.WatermarkPath);
                }
                else
                {
                    WatermarkPreviewImage.Source = null;
                }
                // The existing collections are cleared and refilled with copies rather than
                // replaced, so the same collection instances stay in use and the snapshot's
                // objects are not shared.
                _segments.Clear();
                foreach (var segment in state.Segments)
                    _segments.Add(new MediaSegment
                    {
                        Name = segment.Name,
                        Start = segment.Start,
                        End = segment.End
                    });
                _chapters.Clear();
                foreach (var chapter in state.Chapters)
                    _chapters.Add(chapter.Clone());
                // Derived views are refreshed only after every value is in place. The crop
                // rectangle is recomputed from the restored text fields, and the overlay is
                // redrawn only while crop mode is on.
                RefreshSegments();
                UpdateTimelineText();
                UpdateWatermarkPreview();
                UpdateCropSelectionFromFields(false);
                if (_cropModeActive)
                    UpdateCropOverlay();
            }
            finally
            {
                _restoringEditorState = false;
                _lastObservedState = CaptureEditorState();
                ScheduleProPreview();
            }
        }

        /// <summary>
        /// Tests value itself first, then walks up the visual tree. Returns the first element of
        /// type T, or null when value is null or no ancestor matches.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? value)
            where T : DependencyObject
        {
            while (value is not null)
            {
                if (value is T match)
                    return match;
                value = VisualTreeHelper.GetParent(value);
            }
            return null;
        }

        /// <summary>
        /// Lets the user pick an image. The file is passed through
        /// ProEditingAssetService.NormalizeImage, and that result is both previewed and stored in
        /// _watermarkPath. The original file name goes to _proImageWatermarkPath and the path box.
        /// Any exception is shown as a warning carrying its localized message.
        /// </summary>
        private void BrowseWatermark_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = T("Choose watermark image"),
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                LoadWatermarkPreview(
                    ProEditingAssetService.NormalizeImage(dialog.FileName));
                _watermarkPath = ProEditingAssetService.NormalizeImage(
                    dialog.FileName);
                _proImageWatermarkPath = dialog.FileName;
                WatermarkPathText.Text = dialog.FileName;
                // Choosing an image also ticks the enable box.
                EnableWatermarkCheck.IsChecked = true;
                UpdateWatermarkPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, T(ex.Message), T("Watermark"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Clears both stored paths, the preview and the enable box, and hides the drag container.
        /// </summary>
        private void RemoveWatermark_Click(object sender, RoutedEventArgs e)
        {
            _watermarkPath = null;
            _proImageWatermarkPath = null;
            WatermarkPathText.Clear();
            WatermarkPreviewImage.Source = null;
            EnableWatermarkCheck.IsChecked = false;
            WatermarkDragContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignores a change before the watermark controls are ready, while SelectWatermarkPlacement
        /// is setting the combo, or when the tag does not parse as a WatermarkPlacement.
        /// </summary>
        private void WatermarkPosition_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (!_watermarkControlsReady || _suppressWatermarkPositionChange
                || WatermarkPositionCombo.SelectedItem is not ComboBoxItem item
                || !Enum.TryParse(item.Tag?.ToString(),
                    out WatermarkPlacement placement))
                return;

            _watermarkPlacement = placement;
            // Each preset stores coordinates in the 0 to 1 range with a 0.02 margin from the
            // edges; for example, BottomRight gives X 0.98 and Y 0.98. Any other placement value
            // keeps the previous X and Y.
            switch (placement)
            {
                case WatermarkPlacement.TopLeft:
                    _watermarkX = .02; _watermarkY = .02;
                    break;
                case WatermarkPlacement.TopRight:
                    _watermarkX = .98; _watermarkY = .02;
                    break;
                case WatermarkPlacement.Center:
                    _watermarkX = .5; _watermarkY = .5;
                    break;
                case WatermarkPlacement.BottomLeft:
                    _watermarkX = .02; _watermarkY = .98;
                    break;
                case WatermarkPlacement.BottomRight:
                    _watermarkX = .98; _watermarkY = .98;
                    break;
            }
            UpdateWatermarkPreview();
        }

        /// <summary>
        /// Selects the combo item whose tag matches the placement name ordinally, falling back to
        /// the first item when none matches. The suppress flag keeps the selection handler from
        /// resetting the stored X and Y.
        /// </summary>
        private void SelectWatermarkPlacement(WatermarkPlacement placement)
        {
            _suppressWatermarkPositionChange = true;
            WatermarkPositionCombo.SelectedItem = WatermarkPositionCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag?.ToString(),
                    placement.ToString(), StringComparison.Ordinal));
            if (WatermarkPositionCombo.SelectedIndex < 0)
                WatermarkPositionCombo.SelectedIndex = 0;
            _suppressWatermarkPositionChange = false;
        }

        private void WatermarkSettings_Changed(object sender, RoutedEventArgs e)
        {
            if (!_watermarkControlsReady)
                return;
            UpdateWatermarkPreview();
        }

        /// <summary>
        /// A resize changes the rendered video rectangle. The watermark preview and the crop
        /// rectangle are therefore recomputed from the pixel fields, which stay unchanged.
        /// </summary>
        private void PreviewViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_watermarkControlsReady)
                UpdateWatermarkPreview();
            if (_cropModeActive)
            {
                UpdateCropSelectionFromFields(false);
                UpdateCropOverlay();
            }
        }

        /// <summary>
        /// Toggles crop mode. Leaving through this button keeps the current values, because cancel
        /// is false, while entering reports errors to the user.
        /// </summary>
        private void CropSelect_Click(object sender, RoutedEventArgs e)
        {
            if (_cropModeActive)
            {
                ExitCropMode(false);
                return;
            }
            EnterCropMode(true);
        }

        /// <summary>
        /// Returns true if crop mode is already active or is entered now. Entry requires a video
        /// whose width and height are both above 1, and crop fields that pass TryReadCropValues.
        /// The values read are kept in _cropBeforeMode so that ExitCropMode(true) can restore them.
        /// </summary>
        private bool EnterCropMode(bool showErrors = false)
        {
            if (_cropModeActive)
                return true;
            if (!_item.HasVideo || _item.Width <= 1 || _item.Height <= 1)
            {
                if (showErrors)
                    MessageBox.Show(this, T("Crop selection requires a video with known dimensions."),
                        T("Crop selection"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            if (!TryReadCropValues(out _cropBeforeMode, showErrors))
                return false;

            Pause();
            EditTabs.SelectedItem = CropTab;
            _cropModeActive = true;
            CropCanvas.Visibility = Visibility.Visible;
            // Turning off hit testing on the watermark canvas lets mouse presses reach the crop
            // canvas.
            WatermarkCanvas.IsHitTestVisible = false;
            UpdateCropModeButton();
            UpdateCropSelectionFromFields(false);
            UpdateCropOverlay();
            // Recomputes the rectangle at Loaded priority, so it uses the layout produced by
            // switching tabs and showing the canvas. The step is skipped if the dialog is closing
            // or crop mode ended in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosing || !_cropModeActive)
                    return;
                UpdateCropSelectionFromFields(false);
                UpdateCropOverlay();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            return true;
        }

        /// <summary>
        /// Records undo first, then resets the aspect to free and ticks maintain-aspect under the
        /// restoring flag, so the aspect handler does not refit the selection. The earlier flag
        /// value is put back rather than false, so a call made during a restore keeps the flag
        /// raised. All four edges are then zeroed.
        /// </summary>
        private void ResetCrop_Click(object sender, RoutedEventArgs e)
        {
            RememberUndo();
            var wasRestoring = _restoringEditorState;
            _restoringEditorState = true;
            try
            {
                SelectComboByTag(CropAspectCombo, "free");
                MaintainCropAspectCheck.IsChecked = true;
            }
            finally
            {
                _restoringEditorState = wasRestoring;
            }
            SetCropFields((0, 0, 0, 0));
            RefreshCropRatioButtons();
            UpdateCropSelectionFromFields(false);
            if (_cropModeActive)
                UpdateCropOverlay();
        }

        /// <summary>
        /// Commits typed values on focus loss and reports errors. The overlay is redrawn only when
        /// the values parsed and crop mode is on.
        /// </summary>
        private void CropText_LostFocus(object sender, RoutedEventArgs e)
        {
            if (UpdateCropSelectionFromFields(true) && _cropModeActive)
                UpdateCropOverlay();
        }

        /// <summary>
        /// Focusing any precision control silently enters crop mode once the crop controls are
        /// ready.
        /// </summary>
        private void CropPrecisionControl_GotKeyboardFocus(object sender,
            KeyboardFocusChangedEventArgs e)
        {
            if (!_cropControlsReady)
                return;
            EnterCropMode(false);
        }

        /// <summary>
        /// Ignored during a restore, before the crop controls are ready, or for items without
        /// video. The ratio buttons are refreshed first. With a fixed aspect, the current rectangle
        /// is refitted, centred, to that aspect and converted to pixel edges through
        /// CalculateAspectCropEdges. When GetSelectedCropAspect yields no value, the selection is
        /// left as it is.
        /// </summary>
        private void CropAspectCombo_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_restoringEditorState || !_cropControlsReady || !_item.HasVideo)
                return;

            RefreshCropRatioButtons();
            if (!EnterCropMode(false))
                return;
            var aspect = GetSelectedCropAspect();
            if (!aspect.HasValue)
                return;

            if (!UpdateCropSelectionFromFields(false))
                return;
            var videoRect = GetSourceVideoRenderRect();
            if (videoRect.IsEmpty)
                return;

            _cropSelection = FitCenteredAspect(_cropSelection, aspect.Value);
            var crop = CalculateAspectCropEdges(videoRect, _cropSelection,
                _item.Width, _item.Height);
            SetCropFields(crop);
            UpdateCropSelectionFromFields(false);
            if (_cropModeActive)
                UpdateCropOverlay();
        }

        /// <summary>
        /// With cancel set, restores the edges saved on entry. Any drag in progress loses its mouse
        /// capture and the drag state is reset. Watermark hit testing is turned back on, and the
        /// rectangle is recomputed from the fields.
        /// </summary>
        private void ExitCropMode(bool cancel = false)
        {
            if (!_cropModeActive)
                return;
            if (cancel)
                SetCropFields(_cropBeforeMode);
            if (_isDraggingCrop)
                CropCanvas.ReleaseMouseCapture();
            _isDraggingCrop = false;
            _cropDragMode = CropDragMode.None;
            _cropModeActive = false;
            CropCanvas.Visibility = Visibility.Collapsed;
            WatermarkCanvas.IsHitTestVisible = true;
            UpdateCropModeButton();
            UpdateCropSelectionFromFields(false);
            UpdateWatermarkPreview();
        }

        /// <summary>
        /// Uses the primary style while active. Otherwise it clears the local style value so the
        /// default style applies. The label and icon switch with the mode.
        /// </summary>
        private void UpdateCropModeButton()
        {
            if (_cropModeActive)
                CropSelectButton.Style = (Style)FindResource("PrimaryButton");
            else
                CropSelectButton.ClearValue(FrameworkElement.StyleProperty);
            LocalizationService.Current.SetLocalizedContent(CropSelectButton,
                _cropModeActive ? "Done cropping" : "Start visual crop");
            IconAssist.SetName(CropSelectButton, _cropModeActive ? "check" : "crop");
        }

        /// <summary>
        /// Scales each pixel edge by rendered size over source size, offset by the render
        /// rectangle's origin. Example: source width 1920, render left 100 and width 960, left and
        /// right crops of 192 give x = 100 + 192/1920*960 = 196 and width = (1920-192-192)/1920*960
        /// = 768. Width and height are floored at 1. Returns false without touching _cropSelection
        /// when the fields fail to parse or there is no render rectangle.
        /// </summary>
        private bool UpdateCropSelectionFromFields(bool showErrors)
        {
            if (!TryReadCropValues(out var crop, showErrors))
                return false;
            var videoRect = GetSourceVideoRenderRect();
            if (videoRect.IsEmpty)
                return false;

            var right = _item.Width - crop.Right;
            var bottom = _item.Height - crop.Bottom;
            _cropSelection = new Rect(
                videoRect.Left + crop.Left / (double)_item.Width * videoRect.Width,
                videoRect.Top + crop.Top / (double)_item.Height * videoRect.Height,
                Math.Max(1, (right - crop.Left) / (double)_item.Width * videoRect.Width),
                Math.Max(1, (bottom - crop.Top) / (double)_item.Height * videoRect.Height));
            UpdateCropDimensionText(crop);
            return true;
        }

        /// <summary>
        /// Rejects any crop that leaves fewer than 2 pixels. With a width of 100, left plus right
        /// of 99 fails because 99 &gt;= 99, while 98 passes and keeps 2 pixels. Each check is
        /// skipped when that dimension is 0 or less. On any exception the out value falls back to
        /// the item's stored crop, the message is shown only if requested, and the method returns
        /// false.
        /// </summary>
        private bool TryReadCropValues(out (int Left, int Top, int Right, int Bottom) crop,
            bool showErrors)
        {
            try
            {
                crop = (
                    ParseCrop(CropLeftText.Text, "left"),
                    ParseCrop(CropTopText.Text, "top"),
                    ParseCrop(CropRightText.Text, "right"),
                    ParseCrop(CropBottomText.Text, "bottom"));
                if (_item.Width > 0 && crop.Left + crop.Right >= _item.Width - 1)
                    throw new InvalidOperationException(T("Horizontal crop removes the entire image."));
                if (_item.Height > 0 && crop.Top + crop.Bottom >= _item.Height - 1)
                    throw new InvalidOperationException(T("Vertical crop removes the entire image."));
                return true;
            }
            catch (Exception ex)
            {
                crop = (_item.CropLeft, _item.CropTop, _item.CropRight, _item.CropBottom);
                if (showErrors)
                    MessageBox.Show(this, T(ex.Message), T("Crop selection"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }

        /// <summary>
        /// Writes the edges as invariant-culture integers under the restoring flag, so code that
        /// checks the flag treats the writes as programmatic. Afterwards ObserveEditorChange runs
        /// once for all four fields, and only if the caller was not already restoring.
        /// </summary>
        private void SetCropFields((int Left, int Top, int Right, int Bottom) crop)
        {
            var wasRestoring = _restoringEditorState;
            _restoringEditorState = true;
            try
            {
                CropLeftText.Text = crop.Left.ToString(CultureInfo.InvariantCulture);
                CropTopText.Text = crop.Top.ToString(CultureInfo.InvariantCulture);
                CropRightText.Text = crop.Right.ToString(CultureInfo.InvariantCulture);
                CropBottomText.Text = crop.Bottom.ToString(CultureInfo.InvariantCulture);
                UpdateCropDimensionText(crop);
            }
            finally
            {
                _restoringEditorState = wasRestoring;
            }
            if (!wasRestoring)
                ObserveEditorChange();
        }

        /// <summary>
        /// The kept size is the source size minus both edges, clamped at 0; for example, 1920 - 192
        /// - 192 gives 1536.
        /// </summary>
        private void UpdateCropDimensionText((int Left, int Top, int Right, int Bottom) crop)
        {
            var width = Math.Max(0, _item.Width - crop.Left - crop.Right);
            var height = Math.Max(0, _item.Height - crop.Top - crop.Bottom);
            CropDimensionText.Text = T("Keep {0} × {1} px", width, height);
        }

        /// <summary>
        /// Records undo before any check, then clamps the press point into the video rectangle and
        /// stores it with the current selection as the drag origin. A press on no handle or body
        /// (None) starts a new rectangle. _isDraggingCrop is true only if mouse capture succeeded.
        /// </summary>
        private void CropCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_cropModeActive)
                return;
            RememberUndo();
            var videoRect = GetSourceVideoRenderRect();
            if (videoRect.IsEmpty)
                return;
            var point = ClampPoint(e.GetPosition(CropCanvas), videoRect);
            _cropDragStart = point;
            _cropDragStartRect = _cropSelection;
            _cropDragMode = HitTestCropMode(point, _cropSelection);
            if (_cropDragMode == CropDragMode.None)
                _cropDragMode = CropDragMode.New;
            _isDraggingCrop = CropCanvas.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Without an active drag, or with the button released, only the cursor is updated from the
        /// hit test. During a drag, each move is computed afresh from the press point and the
        /// rectangle stored at press time.
        /// </summary>
        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_cropModeActive)
                return;
            var videoRect = GetSourceVideoRenderRect();
            if (videoRect.IsEmpty)
                return;
            var point = ClampPoint(e.GetPosition(CropCanvas), videoRect);
            if (!_isDraggingCrop || e.LeftButton != MouseButtonState.Pressed)
            {
                CropCanvas.Cursor = CursorForCropMode(HitTestCropMode(point, _cropSelection));
                return;
            }

            Rect next = _cropDragStartRect;
            if (_cropDragMode == CropDragMode.New)
            {
                // A new rectangle is constrained by DrawAspectRect when an aspect applies;
                // otherwise it is built from the two corner points through NormalizeRect.
                var activeAspect = GetActiveCropDragAspect();
                next = activeAspect.HasValue
                    ? DrawAspectRect(_cropDragStart, point, videoRect, activeAspect.Value)
                    : NormalizeRect(_cropDragStart, point);
            }
            else if (_cropDragMode == CropDragMode.Move)
            {
                // Moving shifts the rectangle by the pointer delta, clamped to stay inside the
                // video. With video left 100, right 1060 and a rectangle width of 400, the left
                // edge can range from 100 to 660.
                var left = Math.Clamp(_cropDragStartRect.Left + point.X - _cropDragStart.X,
                    videoRect.Left, videoRect.Right - _cropDragStartRect.Width);
                var top = Math.Clamp(_cropDragStartRect.Top + point.Y - _cropDragStart.Y,
                    videoRect.Top, videoRect.Bottom - _cropDragStartRect.Height);
                next = new Rect(left, top, _cropDragStartRect.Width,
                    _cropDragStartRect.Height);
            }
            else
            {
                // Each dragged edge follows the pointer but stays at least 14 units from the
                // opposite edge, and the result is clipped to the video rectangle.
                var left = _cropDragStartRect.Left;
                var right = _cropDragStartRect.Right;
                var top = _cropDragStartRect.Top;
                var bottom = _cropDragStartRect.Bottom;
                if (_cropDragMode is CropDragMode.Left or CropDragMode.TopLeft
                    or CropDragMode.BottomLeft)
                    left = Math.Min(point.X, right - 14);
                if (_cropDragMode is CropDragMode.Right or CropDragMode.TopRight
                    or CropDragMode.BottomRight)
                    right = Math.Max(point.X, left + 14);
                if (_cropDragMode is CropDragMode.Top or CropDragMode.TopLeft
                    or CropDragMode.TopRight)
                    top = Math.Min(point.Y, bottom - 14);
                if (_cropDragMode is CropDragMode.Bottom or CropDragMode.BottomLeft
                    or CropDragMode.BottomRight)
                    bottom = Math.Max(point.Y, top + 14);
                next = new Rect(
                    Math.Max(videoRect.Left, left),
                    Math.Max(videoRect.Top, top),
                    Math.Min(videoRect.Right, right) - Math.Max(videoRect.Left, left),
                    Math.Min(videoRect.Bottom, bottom) - Math.Max(videoRect.Top, top));
                // With an active aspect, the clipped result is discarded and replaced by
                // ResizeCropWithAspect, which works from the rectangle stored at press time.
                var resizeAspect = GetActiveCropDragAspect();
                if (resizeAspect.HasValue)
                    next = ResizeCropWithAspect(_cropDragStartRect, point, videoRect,
                        _cropDragMode, resizeAspect.Value);
            }
            // A candidate narrower or shorter than 14 units is dropped and the previous selection
            // remains. Otherwise it becomes the selection, is converted to pixel edges and written
            // through SetCropFields, and the overlay is redrawn.
            if (next.Width >= 14 && next.Height >= 14)
            {
                _cropSelection = next;
                var crop = CalculateCropEdges(videoRect, next, _item.Width, _item.Height);
                SetCropFields(crop);
                UpdateCropOverlay();
            }
            e.Handled = true;
        }
    }
}
