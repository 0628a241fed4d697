/*
 * Builds the media editor dialog's whole visual tree in code from control fields of the class,
 * giving them texts, tooltips, sizes, group names and theme brushes. BuildEditorLayout lays out
 * the header, navigation rail, footer and side panel, and takes the centre from BuildPreviewArea
 * and the side content from BuildEditorPages. It then sets the window content and wires the
 * handlers. The static helpers configure the control they are given and return that same control,
 * so calls can nest in one expression. A WPF element can have only one parent, so each control
 * field is placed exactly once in the tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FreeVideoConverter.Models;

namespace FreeVideoConverter;

public partial class EditMediaDialog
{
    /// <summary>
    /// Places the controls that EditMediaDialog.Controls.cs declares: header, page rail, preview with
    /// its overlays, transport and timeline rows, the side panel with the eight hidden-header pages,
    /// and the footer. The texts are English so that LocalizationService.Apply translates them.
    /// Ends by subscribing every handler through InitializeEditorLayout, which must run only once.
    /// </summary>
    private void BuildEditorLayout()
    {
        var header = new DockPanel { Margin = new Thickness(12, 10, 12, 6) };
        var more = Command(EditorMoreButton, "More", "More editing tools");
        more.ContextMenu = new ContextMenu { Items = { MenuEntry(EditorChaptersMenuItem, "Chapters"), MenuEntry(OpenMediaExtractorMenuItem, "Media extractor"), MenuEntry(ResetAllEditsMenuItem, "Reset all edits") } };
        // The right-docked buttons are added before the name stack, so the stack is the
        // DockPanel's last child and fills the remaining width.
        header.Children.Add(Docked(Row(Command(EditorMaximizeButton, "Maximize", "Maximize or restore the editor"), more), Dock.Right));
        FileNameText.FontSize = 16;
        FileNameText.FontWeight = FontWeights.SemiBold;
        // SetResourceReference binds the brush to the resource key dynamically, so the text
        // follows a later theme change instead of keeping the brush found now.
        MediaInfoText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        header.Children.Add(Stack(FileNameText, MediaInfoText));

        // The rail owns navigation; its Tags name the pages EditorPage_Checked selects.
        var rail = Stack();
        rail.Margin = new Thickness(12, 0, 6, 0);
        // Seven radios for eight pages. Chapters has no rail entry; the More menu holds its item.
        foreach (var (radio, page) in new[] { (TrimNav, "Trim"), (CropNav, "Crop"), (AudioNav, "Audio"), (SubtitlesNav, "Subtitles"), (WatermarkNav, "Watermark"), (EffectsNav, "Effects"), (AdjustmentsNav, "Adjustments") })
        {
            rail.Children.Add(Labeled(radio, page, tag: page));
            // The shared group name keeps exactly one page radio checked at a time.
            radio.GroupName = "EditorPages";
            radio.Margin = new Thickness(0, 4, 0, 4);
        }

        var footer = new DockPanel { Margin = new Thickness(12, 6, 12, 12) };
        ApplyButton.SetResourceReference(StyleProperty, "PrimaryButton");
        // IsCancel makes the Esc key click this button; in a window shown with ShowDialog, that
        // click also closes it with a false DialogResult.
        CancelButton.IsCancel = true;
        // As in the header, the right group is docked first, so the reset buttons, added last,
        // take the rest of the footer.
        footer.Children.Add(Docked(Row(Command(CancelButton, "Cancel"), Command(ApplyButton, "Apply", "Apply the edits to this item")), Dock.Right));
        footer.Children.Add(Row(Command(ResetPageButton, "Reset page", "Reset the edits of this page"), Command(ResetAllButton, "Reset all", "Reset every edit")));

        // The side panel has a fixed width of 380, and its pages scroll vertically, so their rows
        // wrap rather than widen it.
        var side = new Border { Width = 380, Margin = new Thickness(6, 0, 12, 0), Padding = new Thickness(10), BorderThickness = new Thickness(1), Child = BuildEditorPages() };
        side.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        side.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        // Dock order matters. Header and footer are added before the rail and the side panel, so
        // they span the full width, and the preview grid, added last, fills the centre.
        var root = new DockPanel();
        root.Children.Add(Docked(header, Dock.Top));
        root.Children.Add(Docked(footer, Dock.Bottom));
        root.Children.Add(Docked(rail, Dock.Left));
        root.Children.Add(Docked(side, Dock.Right));
        root.Children.Add(BuildPreviewArea());
        Content = root;
        // The defaults assigned above came before any handler was attached, so setting them ran no
        // handler code.
        InitializeEditorLayout();
        // The noise slider took its default before its handler was wired, so its box is filled here.
        AudioNoiseLevelSlider_Changed(AudioNoiseLevelSlider, new RoutedPropertyChangedEventArgs<double>(AudioNoiseLevelSlider.Value, AudioNoiseLevelSlider.Value));
    }

    private Grid BuildPreviewArea()
    {
        // Manual load behaviour lets the code call Play, Pause and Stop on the player.
        PreviewMedia.LoadedBehavior = PreviewMedia.UnloadedBehavior = MediaState.Manual;
        // With scrubbing enabled, a paused MediaElement renders the frame at a new Position, so
        // seeking while paused updates the picture.
        PreviewMedia.ScrubbingEnabled = true;
        // Uniform keeps the source aspect ratio and letterboxes it on the viewport's black
        // background.
        PreviewMedia.Stretch = PreviewImage.Stretch = Stretch.Uniform;
        PreviewViewport.Background = Brushes.Black;
        // Clipping keeps overlays such as a dragged watermark or crop handles from drawing outside
        // the preview.
        PreviewViewport.ClipToBounds = true;
        NoVideoPanel.Visibility = Visibility.Collapsed;
        NoVideoPanel.HorizontalAlignment = HorizontalAlignment.Center;
        NoVideoPanel.VerticalAlignment = VerticalAlignment.Center;
        NoVideoPanel.Children.Add(new TextBlock { Text = "Audio only: there is no picture to show", Foreground = Brushes.White });
        // Fill stretches the watermark image to whatever size its drag container is given,
        // ignoring the image's own aspect.
        WatermarkPreviewImage.Stretch = Stretch.Fill;
        WatermarkDragContainer.Child = WatermarkPreviewImage;
        WatermarkDragContainer.Cursor = Cursors.SizeAll;
        WatermarkCanvas.Children.Add(WatermarkDragContainer);

        CropCanvas.Background = Brushes.Transparent;
        CropCanvas.Visibility = Visibility.Collapsed;
        // One semi-transparent black brush (alpha 150 of 255) is shared by all four shade
        // rectangles.
        var shade = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        foreach (var rectangle in new[] { CropShadeTop, CropShadeBottom, CropShadeLeft, CropShadeRight })
        {
            rectangle.Fill = shade;
            CropCanvas.Children.Add(rectangle);
        }
        CropSelectionBorder.BorderBrush = Brushes.White;
        CropSelectionBorder.BorderThickness = new Thickness(1.5);
        CropCanvas.Children.Add(CropSelectionBorder);
        // The handles are centred on the corners from their Width and Height.
        foreach (var handle in new[] { CropHandleTopLeft, CropHandleTopRight, CropHandleBottomLeft, CropHandleBottomRight })
        {
            // At 12 by 12, a handle is centred on a corner by offsetting it 6 units left and up.
            handle.Width = handle.Height = 12;
            handle.Fill = Brushes.White;
            handle.Stroke = Brushes.Black;
            CropCanvas.Children.Add(handle);
        }
        CropInstructionBadge.Child = new TextBlock { Text = "Drag to choose the area to keep. Enter applies, Esc cancels.", TextWrapping = TextWrapping.Wrap };
        CropDimensionBadge.Child = CropDimensionText;
        foreach (var badge in new[] { CropInstructionBadge, CropDimensionBadge })
        {
            badge.Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));
            badge.Padding = new Thickness(8, 4, 8, 4);
            // A Border has no Foreground, so the inherited TextElement.Foreground attached
            // property carries white down to the badge's TextBlock.
            TextElement.SetForeground(badge, Brushes.White);
            CropCanvas.Children.Add(badge);
        }

        PreviewPositionOverlay.Margin = new Thickness(8);
        PreviewPositionOverlay.Foreground = Brushes.White;
        PreviewPositionOverlay.Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        PreviewPositionOverlay.HorizontalAlignment = HorizontalAlignment.Left;
        PreviewPositionOverlay.VerticalAlignment = VerticalAlignment.Bottom;
        BusyProgress.Width = 260;
        BusyProgress.Height = 6;
        BusyProgress.Margin = new Thickness(0, 8, 0, 0);
        BusyText.Foreground = Brushes.White;
        BusyText.HorizontalAlignment = HorizontalAlignment.Center;
        BusyOverlay.Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        BusyOverlay.Visibility = Visibility.Collapsed;
        BusyOverlay.Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { BusyText, BusyProgress } };
        // Later children draw on top. The busy overlay covers everything, the position overlay
        // sits above the crop canvas, and the crop canvas sits above the watermark layer.
        foreach (UIElement layer in new UIElement[] { PreviewMedia, PreviewImage, NoVideoPanel, WatermarkCanvas, CropCanvas, PreviewPositionOverlay, BusyOverlay })
            PreviewViewport.Children.Add(layer);

        // After is the initial preview mode; the shared group name below keeps Before and After
        // exclusive.
        ProAfterRadio.IsChecked = true;
        var mode = Row(Labeled(ProBeforeRadio, "Before", "Show the original"), Labeled(ProAfterRadio, "After", "Show the edits"), Labeled(ProApplyAllCheck, "Apply this page to all items"));
        ProBeforeRadio.GroupName = ProAfterRadio.GroupName = "PreviewMode";
        PreviewStatusText.VerticalAlignment = VerticalAlignment.Center;
        mode.Children.Add(PreviewStatusText);

        // Buttons use glyphs as content, so the tooltips carry the meaning and the keyboard
        // shortcuts shown to the user.
        var transport = Row(
            Command(EditorSnapshotButton, "Snapshot", "Save the current frame as an image"),
            Command(PreviewMuteButton, "Mute", "Mute preview"),
            Command(EditorJumpStartButton, "|◀", "Go to the beginning"),
            Command(JumpSelectionStartButton, "[◀", "Go to the selection start"),
            Command(SetStartShortcutButton, "[", "Set start at the playhead (I)"),
            Command(FrameBackButton, "◀", "Previous frame"),
            Command(PlayPauseButton, "▶ ❚❚", "Play or pause (Space)"),
            Command(FrameForwardButton, "▶", "Next frame"),
            Command(SetEndShortcutButton, "]", "Set end at the playhead (O)"),
            Command(JumpSelectionEndButton, "▶]", "Go to the selection end"),
            Command(EditorJumpEndButton, "▶|", "Go to the end"),
            Command(SplitSegmentShortcutButton, "Split", "Split the segment at the playhead"),
            Command(DeleteSegmentShortcutButton, "Delete", "Delete the selected segment"),
            Command(UndoButton, "Undo", "Undo (Ctrl+Z)"),
            Command(RedoButton, "Redo", "Redo (Ctrl+Y)"));
        transport.HorizontalAlignment = HorizontalAlignment.Center;

        TimelineScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With vertical scrolling disabled, the timeline is measured to the row's height and
        // scrolls only sideways as zoom widens it.
        TimelineScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        TimelineScroll.Content = Timeline;
        CurrentTimeText.Margin = TotalTimeText.Margin = new Thickness(6, 0, 6, 0);
        CurrentTimeText.VerticalAlignment = TotalTimeText.VerticalAlignment = VerticalAlignment.Center;
        TimelineZoomSlider.Width = 120;
        var timeline = new DockPanel();
        timeline.Children.Add(Docked(CurrentTimeText, Dock.Left));
        // The zoom slider runs from 1 to 8 and starts at 1. The right group is total time, zoom
        // out, slider, zoom in, in that order.
        timeline.Children.Add(Docked(Row(TotalTimeText, Command(EditorZoomOutButton, "−", "Zoom out"), Ranged(TimelineZoomSlider, 1, 8, 1), Command(EditorZoomInButton, "+", "Zoom in")), Dock.Right));
        // Added last, the scroll viewer fills the space between the current time and the right
        // group.
        timeline.Children.Add(TimelineScroll);

        var area = new Grid { Margin = new Thickness(6, 0, 6, 0) };
        var rows = new UIElement[] { PreviewViewport, mode, transport, timeline, RangeSummaryText };
        for (int index = 0; index < rows.Length; index++)
        {
            // Only row 0, the preview, gets a star height and takes all leftover height. The mode,
            // transport, timeline and summary rows are Auto and sized to their content.
            area.RowDefinitions.Add(new RowDefinition { Height = index == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(rows[index], index);
            area.Children.Add(rows[index]);
        }
        return area;
    }

    /// <summary>
    /// The hidden-header tab control in the order the code indexes it: 0 crop, 1 audio,
    /// 2 watermark, 3 effects, 4 chapters, 5 adjustments, 6 subtitles, 7 trim.
    /// </summary>
    private TabControl BuildEditorPages()
    {
        CropAspectCombo.Width = 200;
        var crop = EditorPage(CropTab, "Crop",
            Caption("Rotate and flip"),
            Row(Command(CropRotateCounterclockwiseButton, "Rotate left", "Rotate 90° counterclockwise"), Command(CropRotateClockwiseButton, "Rotate right", "Rotate 90° clockwise"),
                Command(CropFlipHorizontalButton, "Flip horizontal"), Command(CropFlipVerticalButton, "Flip vertical")),
            Items(RotationCombo, ("None", "No rotation"), ("Clockwise90", "90° clockwise"), ("Clockwise180", "180°"), ("Clockwise270", "90° counterclockwise"),
                ("FlipHorizontal", "Flip horizontal"), ("FlipVertical", "Flip vertical"), ("Transpose", "Transpose"), ("Transverse", "Transverse")),
            Caption("Aspect ratio"),
            Row(Labeled(CropRatioFirstButton, "16:9"), Labeled(CropRatioSecondButton, "4:3"), Labeled(CropRatioThirdButton, "3:2"), Labeled(CropRatioSquareButton, "1:1"),
                Labeled(CropRatioOriginalButton, "Original", tag: "original"), Command(CropOrientationButton, "Swap", "Swap portrait and landscape")),
            Items(CropAspectCombo, ("free", "Free"), ("original", "Original"), ("original-rotated", "Original, rotated"), ("16:9", "16:9"), ("9:16", "9:16"),
                ("4:3", "4:3"), ("3:4", "3:4"), ("3:2", "3:2"), ("2:3", "2:3"), ("1:1", "1:1")),
            Labeled(MaintainCropAspectCheck, "Maintain aspect ratio"),
            Row(Command(CropSelectButton, "Start visual crop"), Command(ResetCropButton, "Reset crop")),
            Caption("Crop in pixels"),
            Field("Left", CropLeftText), Field("Top", CropTopText), Field("Right", CropRightText), Field("Bottom", CropBottomText));
        foreach (var ratio in new[] { CropRatioFirstButton, CropRatioSecondButton, CropRatioThirdButton, CropRatioSquareButton, CropRatioOriginalButton })
            ratio.GroupName = "CropRatio";
        MaintainCropAspectCheck.IsChecked = true;
        // Index 0 is the "free" item, so the crop starts without a fixed aspect.
        CropAspectCombo.SelectedIndex = 0;

        var audio = EditorPage(AudioSubtitleTab, "Audio",
            Caption("Volume (%)"),
            StepRow(AudioVolumeStepDownButton, Ranged(AudioVolumeSlider, 0, 400, 100), AudioVolumeText, AudioVolumeStepUpButton),
            Labeled(NormalizeAudioCheck, "Normalize loudness"),
            Labeled(PeakNormalizeCheck, "Peak normalize"), Wrapped(PeakNormalizeStatus),
            Labeled(AudioNoiseReductionCheck, "Reduce background noise"),
            Caption("Noise level (dB)"),
            StepRow(AudioNoiseLevelStepDownButton, Ranged(AudioNoiseLevelSlider, -30, 0, -30), AudioNoiseLevelText, AudioNoiseLevelStepUpButton),
            Caption("Noise reduction strength (dB)"), Ranged(AudioNoiseStrengthSlider, 1, 50, 12),
            Labeled(AudioCompressorCheck, "Compress dynamics"));

        // The image and text panels both sit on the watermark page; only the radios below choose
        // between them.
        ImageWatermarkPanel.Children.Add(WatermarkPathText);
        ImageWatermarkPanel.Children.Add(Row(Command(BrowseWatermarkButton, "Browse..."), Command(RemoveWatermarkButton, "Remove")));
        WatermarkPathText.IsReadOnly = true;
        foreach (var element in new UIElement[] { Caption("Text"), WatermarkTextBox, Caption("Font"), WatermarkFontCombo, Caption("Font size"), Ranged(WatermarkFontSizeSlider, 6, 240, 48),
            ColorRow(WatermarkColorButton, nameof(WatermarkColorButton), "Text", WatermarkColorSwatch, "Text color", WatermarkColorText),
            ColorRow(WatermarkOutlineColorButton, nameof(WatermarkOutlineColorButton), "Outline", WatermarkOutlineColorSwatch, "Outline color", WatermarkOutlineColorText),
            Labeled(WatermarkOutlineCheck, "Outline"), Ranged(WatermarkOutlineSlider, 0, 20, 1) })
            TextWatermarkPanel.Children.Add(element);
        ImageWatermarkRadio.GroupName = TextWatermarkRadio.GroupName = "WatermarkMode";
        // This page gets a fresh TabItem with no field, so code can reach it only through the tab
        // control, at index 2.
        var watermark = EditorPage(new TabItem(), "Watermark",
            Labeled(EnableWatermarkCheck, "Add a watermark"),
            Row(Labeled(ImageWatermarkRadio, "Image"), Labeled(TextWatermarkRadio, "Text")),
            ImageWatermarkPanel, TextWatermarkPanel,
            Caption("Position"),
            Items(WatermarkPositionCombo, ("TopLeft", "Top left"), ("TopRight", "Top right"), ("Center", "Center"), ("BottomLeft", "Bottom left"), ("BottomRight", "Bottom right"), ("Custom", "Custom")),
            Caption("Size"), SliderRow(Ranged(WatermarkSizeSlider, 5, 50, 20), WatermarkSizeText),
            Caption("Opacity"), SliderRow(Ranged(WatermarkOpacitySlider, 10, 100, 85), WatermarkOpacityText));

        EffectCardsPanel.Columns = 2;
        // One array of tag and text pairs feeds three combos. Items builds new ComboBoxItems on
        // every call, so no item gets two parents.
        var strengths = new[] { ("0", "Off"), ("1", "Light"), ("2", "Medium"), ("3", "Strong") };
        var effects = EditorPage(EffectsTab, "Effects",
            EffectCardsPanel,
            Labeled(DeinterlaceCheck, "Deinterlace"), Labeled(DetelecineCheck, "Detelecine"),
            Caption("Denoise"), Items(DenoiseCombo, strengths),
            Caption("Deband"), Items(DebandCombo, strengths),
            Caption("Sharpen"), Items(SharpenCombo, strengths),
            Labeled(GrayscaleCheck, "Grayscale"),
            Command(ResetEffectsButton, "Reset effects"));

        ChapterGrid.AutoGenerateColumns = false;
        ChapterGrid.CanUserAddRows = false;
        ChapterGrid.Height = 260;
        // The PropertyChanged trigger writes each check-box toggle to IsIncluded at once.
        ChapterUseColumn.Binding = new Binding(nameof(MediaChapter.IsIncluded)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
        ChapterTitleColumn.Binding = new Binding(nameof(MediaChapter.Title));
        ChapterTitleColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        // The backslashes escape the separators, as TimeSpan custom formats require; a start of 1
        // min 5.25 s shows as 00:01:05.250.
        ChapterStartColumn.Binding = new Binding(nameof(MediaChapter.Start)) { StringFormat = @"hh\:mm\:ss\.fff" };
        ChapterEndColumn.Binding = new Binding(nameof(MediaChapter.End)) { StringFormat = @"hh\:mm\:ss\.fff" };
        var chapters = EditorPage(ChaptersTab, "Chapters",
            Caption("Chapters"), ChapterGrid,
            Grid3(Command(AddChapterButton, "Add chapter", "Add a chapter at the playhead"), Command(SetChapterStartButton, "Set start"), Command(SetChapterEndButton, "Set end"),
                Command(DeleteChapterButton, "Delete"), Command(SortChaptersButton, "Sort"), Command(MakeChaptersLinearButton, "Make linear")));

        var adjustments = EditorPage(AdjustmentsTab, "Adjustments",
            Labeled(AutoContrastCheck, "Auto contrast"), Labeled(AutoWhiteBalanceCheck, "Auto white balance"), Labeled(AutoEnhanceCheck, "Auto enhance"),
            Caption("Brightness"), Ranged(BrightnessSlider, -100, 100, 0),
            Caption("Contrast"), Ranged(ContrastSlider, 10, 300, 100),
            Caption("Saturation"), Ranged(SaturationSlider, 0, 300, 100),
            Caption("Gamma"), Ranged(GammaSlider, 10, 300, 100),
            Caption("Hue"), Ranged(HueSlider, -180, 180, 0),
            Caption("Fade in (seconds)"), Ranged(FadeInSlider, 0, 10, 0),
            Caption("Fade out (seconds)"), Ranged(FadeOutSlider, 0, 10, 0),
            Command(ResetAdjustmentsButton, "Reset adjustments"));

        var subtitles = EditorPage(SubtitlesTab, "Subtitles",
            Caption("Subtitle file"), SubtitleText,
            Row(Command(BrowseSubtitleButton, "Browse..."), Command(SearchOnlineSubtitlesButton, "Search online"), Command(OpenSubtitleStudioButton, "Subtitle studio"),
                Command(SubtitleMediaExtractorButton, "Media extractor")),
            Labeled(BurnSubtitleCheck, "Burn into the video"),
            Labeled(SubtitleStyleCheck, "Override the subtitle style"),
            Caption("Font"), SubtitleFontCombo,
            Caption("Font size"), Ranged(SubtitleFontSizeSlider, 6, 240, 42),
            ColorRow(SubtitleColorButton, nameof(SubtitleColorButton), "SubtitleText", SubtitleColorSwatch, "Text color", SubtitleColorText),
            ColorRow(SubtitleOutlineColorButton, nameof(SubtitleOutlineColorButton), "SubtitleOutline", SubtitleOutlineColorSwatch, "Outline color", SubtitleOutlineColorText),
            Caption("Outline width"), Ranged(SubtitleOutlineSlider, 0, 20, 2),
            Caption("Position"), SubtitlePositionCombo,
            Caption("Vertical margin"), Ranged(SubtitleMarginSlider, 0, 300, 28),
            Caption("Character encoding"), SubtitleEncodingCombo,
            Field("Delay (ms)", SubtitleDelayText));

        SegmentList.MinHeight = 120;
        SegmentList.MaxHeight = 240;
        // The item template is built in code with FrameworkElementFactory, so each segment is
        // shown as one TextBlock.
        var segmentText = new FrameworkElementFactory(typeof(TextBlock));
        // The placeholders are name, three spaces, start, an en dash, then end, for example "Intro
        // 00:00:10.000 – 00:00:25.500".
        var segmentBinding = new MultiBinding { StringFormat = @"{0}   {1:hh\:mm\:ss\.fff} – {2:hh\:mm\:ss\.fff}" };
        // The binding order must match the placeholders: {0} name, {1} start, {2} end.
        foreach (var member in new[] { nameof(MediaSegment.Name), nameof(MediaSegment.Start), nameof(MediaSegment.End) })
            segmentBinding.Bindings.Add(new Binding(member));
        segmentText.SetBinding(TextBlock.TextProperty, segmentBinding);
        SegmentList.ItemTemplate = new DataTemplate { VisualTree = segmentText };
        // Three columns give the six segment buttons two rows.
        SegmentActionsGrid.Columns = 3;
        foreach (var (button, text) in new[] { (AddSegmentButton, "Add"), (SplitSegmentButton, "Split"), (InvertSegmentsButton, "Keep inverse"), (DeleteSegmentButton, "Delete"), (MoveSegmentUpButton, "Move up"), (MoveSegmentDownButton, "Move down") })
            SegmentActionsGrid.Children.Add(Command(button, text));
        SegmentPanel.Child = Stack(Caption("Keep segments"), SegmentList, SegmentActionsGrid);
        var trim = EditorPage(TrimTab, "Trim",
            Field("Start", StartText), Field("End", EndText),
            Row(Command(SetStartButton, "Set start"), Command(SetEndButton, "Set end"), Command(ResetRangeButton, "Reset range")),
            SegmentPanel);

        // Border, padding and background are removed so the pages blend into the side panel's own
        // border and brush.
        EditTabs.BorderThickness = new Thickness(0);
        EditTabs.Padding = new Thickness(0);
        EditTabs.Background = Brushes.Transparent;
        // This order fixes the tab indices the code selects by, so moving a page changes which
        // index opens it.
        foreach (var page in new[] { crop, audio, watermark, effects, chapters, adjustments, subtitles, trim })
            EditTabs.Items.Add(page);
        return EditTabs;
    }

    private static TabItem EditorPage(TabItem tab, string header, params UIElement[] children)
    {
        // A collapsed tab hides only its header; the tab control still shows the selected page.
        tab.Header = header;
        tab.Visibility = Visibility.Collapsed;
        // Each page scrolls on its own, so a long page such as Subtitles stays within the
        // fixed-height side panel.
        tab.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Stack(children) };
        return tab;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static WrapPanel Row(params UIElement[] children)
    {
        // A WrapPanel moves buttons that do not fit the 380-wide side panel onto the next line
        // instead of clipping them.
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static UniformGrid Grid3(params UIElement[] children)
    {
        var grid = new UniformGrid { Columns = 3 };
        foreach (var child in children) grid.Children.Add(child);
        return grid;
    }

    private static T Docked<T>(T element, Dock dock) where T : UIElement
    {
        // The Dock value only takes effect once the element is a DockPanel child. It returns the
        // element so the call can wrap an argument inline.
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static TextBlock Caption(string text) => new() { Text = text, Margin = new Thickness(0, 10, 0, 4), FontWeight = FontWeights.SemiBold };

    private static TextBlock Wrapped(TextBlock text)
    {
        text.TextWrapping = TextWrapping.Wrap;
        text.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return text;
    }

    /// <summary>
    /// A null toolTip or tag leaves the control's current value unchanged; content and margin are
    /// always overwritten.
    /// </summary>
    private static T Labeled<T>(T control, object content, string? toolTip = null, string? tag = null) where T : ContentControl
    {
        control.Content = content;
        control.Margin = new Thickness(0, 3, 10, 3);
        if (toolTip is not null) control.ToolTip = toolTip;
        if (tag is not null) control.Tag = tag;
        return control;
    }

    private static Button Command(Button button, object content, string? toolTip = null, string? tag = null)
    {
        // Labeled sets content, tooltip and tag, and the button margin then overrides the margin
        // Labeled set.
        Labeled(button, content, toolTip, tag);
        button.Margin = new Thickness(0, 2, 6, 2);
        button.Padding = new Thickness(8, 3, 8, 3);
        button.MinWidth = 32;
        return button;
    }

    private static MenuItem MenuEntry(MenuItem item, string header)
    {
        item.Header = header;
        return item;
    }

    private static Slider Ranged(Slider slider, double minimum, double maximum, double value)
    {
        // Maximum first: a minimum above the default maximum of 10 would otherwise be coerced.
        slider.Maximum = maximum;
        slider.Minimum = minimum;
        // Value is set last, after the range is final, so defaults such as 100 on the 0–400 volume
        // slider land inside it.
        slider.Value = value;
        slider.Margin = new Thickness(0, 2, 0, 2);
        return slider;
    }

    private static ComboBox Items(ComboBox combo, params (string Tag, string Text)[] items)
    {
        // Items appends to what the combo already holds, so calling it twice on one combo would
        // duplicate entries.
        foreach (var (tag, text) in items) combo.Items.Add(new ComboBoxItem { Tag = tag, Content = text });
        combo.Margin = new Thickness(0, 2, 0, 2);
        return combo;
    }

    private static DockPanel Field(string caption, TextBox box)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        // The fixed 110-wide caption lines up the text boxes of consecutive Field rows; the box,
        // added last, takes the rest of the width.
        row.Children.Add(Docked(new TextBlock { Text = caption, Width = 110, VerticalAlignment = VerticalAlignment.Center }, Dock.Left));
        row.Children.Add(box);
        return row;
    }

    private static DockPanel SliderRow(Slider slider, TextBlock value)
    {
        // The value text is 48 wide and right-aligned, so numbers of different lengths end at the
        // same edge.
        value.Width = 48;
        value.TextAlignment = TextAlignment.Right;
        var row = new DockPanel();
        row.Children.Add(Docked(value, Dock.Right));
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// Down button, slider, value box and up button; the Tags give the step direction.
    /// </summary>
    private static DockPanel StepRow(Button down, Slider slider, TextBox value, Button up)
    {
        value.Width = 56;
        var row = new DockPanel();
        // The tags are strings, "-1" for down and "1" for up. The value box is docked right after
        // the up button, so it sits just left of it, and the slider fills the middle.
        row.Children.Add(Docked(Command(down, "−", tag: "-1"), Dock.Left));
        row.Children.Add(Docked(Command(up, "+", tag: "1"), Dock.Right));
        row.Children.Add(Docked(value, Dock.Right));
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// A colour button with its swatch, Tag and Name (the undo code skips these buttons by Name),
    /// beside the box that holds the "#RRGGBB" text.
    /// </summary>
    private static DockPanel ColorRow(Button button, string name, string tag, Border swatch, string caption, TextBox text)
    {
        // The swatch is a 16-by-16 square with a gray border, placed left of the caption inside
        // the button.
        swatch.Width = swatch.Height = 16;
        swatch.BorderThickness = new Thickness(1);
        swatch.BorderBrush = Brushes.Gray;
        swatch.Margin = new Thickness(0, 0, 6, 0);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, new TextBlock { Text = caption } } };
        // The Name comes from nameof on the field, so it matches the field's own name.
        button.Name = name;
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };
        // The tag tells the shared colour handling which colour this button edits, such as
        // "SubtitleText" or "Outline".
        row.Children.Add(Docked(Command(button, content, tag: tag), Dock.Left));
        row.Children.Add(text);
        return row;
    }
}
