/*
 * Builds the edit dialog's controls in code, one field per control, and attaches each control's
 * event handlers to it in InitializeEditorLayout. Field initializers run before any constructor
 * body, so every control object already exists when that method runs. Nothing here places a
 * control in a parent or sets its layout. Many handlers are shared between controls, such as one
 * handler for all seven page selectors, one for the four crop transform buttons and one for
 * several watermark controls of different kinds. Those handlers therefore receive events from more
 * than one sender and, in the watermark case, more than one event-argument type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using FreeVideoConverter.Controls;

namespace FreeVideoConverter
{
    public partial class EditMediaDialog : Window
    {
        internal RadioButton AudioNav = new RadioButton();
        internal RadioButton AdjustmentsNav = new RadioButton();
        internal RadioButton EffectsNav = new RadioButton();
        internal RadioButton SubtitlesNav = new RadioButton();
        internal RadioButton WatermarkNav = new RadioButton();
        internal RadioButton CropNav = new RadioButton();
        internal RadioButton TrimNav = new RadioButton();
        internal TextBlock FileNameText = new TextBlock();
        internal TextBlock MediaInfoText = new TextBlock();
        /// <summary>
        /// Fields marked private readonly can never be reassigned, so they always refer to the
        /// objects InitializeEditorLayout subscribed to. The internal fields can be written from
        /// anywhere in the assembly, and a control stored in one of them after
        /// InitializeEditorLayout has run would carry none of the handlers attached there.
        /// </summary>
        private readonly Button EditorMoreButton = new Button();
        private readonly MenuItem EditorChaptersMenuItem = new MenuItem();
        private readonly MenuItem OpenMediaExtractorMenuItem = new MenuItem();
        private readonly MenuItem ResetAllEditsMenuItem = new MenuItem();
        /// <summary>
        /// PreviewViewport gets a SizeChanged handler below, which WPF raises after layout whenever
        /// the element's rendered width or height changes, including its first layout pass from
        /// zero size.
        /// </summary>
        internal Grid PreviewViewport = new Grid();
        /// <summary>
        /// WPF's MediaElement reports load and playback errors through its MediaFailed event, so
        /// that event gets its own handler beside MediaOpened and MediaEnded.
        /// </summary>
        internal MediaElement PreviewMedia = new MediaElement();
        internal Image PreviewImage = new Image();
        internal Canvas WatermarkCanvas = new Canvas();
        /// <summary>
        /// Drag input for the watermark arrives on this Border through three events that fire in
        /// the order down, move, up. A Border is hit-tested over its interior only when it has a
        /// non-null Background, so without one, clicks on its empty middle would not reach these
        /// handlers.
        /// </summary>
        internal Border WatermarkDragContainer = new Border();
        internal Image WatermarkPreviewImage = new Image();
        internal StackPanel NoVideoPanel = new StackPanel();
        internal TextBlock PreviewPositionOverlay = new TextBlock();
        internal Border BusyOverlay = new Border();
        internal TextBlock BusyText = new TextBlock();
        internal ProgressBar BusyProgress = new ProgressBar();
        /// <summary>
        /// Canvas places children at absolute coordinates and never rescales them, so anything
        /// drawn on it in canvas units stops lining up once the canvas is resized.
        /// CropCanvas_SizeChanged is the handler that hears about such resizes, and the same down,
        /// move, up trio used for the watermark is attached to the canvas itself.
        /// </summary>
        internal Canvas CropCanvas = new Canvas();
        internal Rectangle CropShadeTop = new Rectangle();
        internal Rectangle CropShadeBottom = new Rectangle();
        internal Rectangle CropShadeLeft = new Rectangle();
        internal Rectangle CropShadeRight = new Rectangle();
        internal Border CropSelectionBorder = new Border();
        internal Ellipse CropHandleTopLeft = new Ellipse();
        internal Ellipse CropHandleTopRight = new Ellipse();
        internal Ellipse CropHandleBottomLeft = new Ellipse();
        internal Ellipse CropHandleBottomRight = new Ellipse();
        internal Border CropInstructionBadge = new Border();
        internal Border CropDimensionBadge = new Border();
        internal TextBlock CropDimensionText = new TextBlock();
        private readonly Button EditorMaximizeButton = new Button();
        internal Button EditorSnapshotButton = new Button();
        internal Button PreviewMuteButton = new Button();
        private readonly Button EditorJumpStartButton = new Button();
        internal Button JumpSelectionStartButton = new Button();
        internal Button SetStartShortcutButton = new Button();
        private readonly Button FrameBackButton = new Button();
        internal Button PlayPauseButton = new Button();
        private readonly Button FrameForwardButton = new Button();
        internal Button SetEndShortcutButton = new Button();
        internal Button JumpSelectionEndButton = new Button();
        private readonly Button EditorJumpEndButton = new Button();
        private readonly Button SplitSegmentShortcutButton = new Button();
        private readonly Button DeleteSegmentShortcutButton = new Button();
        internal Button UndoButton = new Button();
        internal Button RedoButton = new Button();
        internal TabControl EditTabs = new TabControl();
        internal TabItem CropTab = new TabItem();
        internal ComboBox RotationCombo = new ComboBox();
        internal Button CropRotateCounterclockwiseButton = new Button();
        internal Button CropRotateClockwiseButton = new Button();
        internal Button CropFlipHorizontalButton = new Button();
        internal Button CropFlipVerticalButton = new Button();
        internal RadioButton CropRatioFirstButton = new RadioButton();
        internal RadioButton CropRatioSecondButton = new RadioButton();
        internal RadioButton CropRatioThirdButton = new RadioButton();
        internal RadioButton CropRatioSquareButton = new RadioButton();
        internal RadioButton CropRatioOriginalButton = new RadioButton();
        internal Button CropOrientationButton = new Button();
        internal CheckBox MaintainCropAspectCheck = new CheckBox();
        internal Button CropSelectButton = new Button();
        private readonly Button ResetCropButton = new Button();
        internal ComboBox CropAspectCombo = new ComboBox();
        internal TextBox CropLeftText = new TextBox();
        internal TextBox CropTopText = new TextBox();
        internal TextBox CropRightText = new TextBox();
        internal TextBox CropBottomText = new TextBox();
        internal TabItem AudioSubtitleTab = new TabItem();
        internal Slider AudioVolumeSlider = new Slider();
        internal TextBox AudioVolumeText = new TextBox();
        private readonly Button AudioVolumeStepDownButton = new Button();
        private readonly Button AudioVolumeStepUpButton = new Button();
        internal CheckBox PeakNormalizeCheck = new CheckBox();
        internal TextBlock PeakNormalizeStatus = new TextBlock();
        internal CheckBox AudioNoiseReductionCheck = new CheckBox();
        internal Slider AudioNoiseLevelSlider = new Slider();
        internal TextBox AudioNoiseLevelText = new TextBox();
        private readonly Button AudioNoiseLevelStepDownButton = new Button();
        private readonly Button AudioNoiseLevelStepUpButton = new Button();
        internal CheckBox NormalizeAudioCheck = new CheckBox();
        internal Slider AudioNoiseStrengthSlider = new Slider();
        internal CheckBox AudioCompressorCheck = new CheckBox();
        internal CheckBox EnableWatermarkCheck = new CheckBox();
        internal RadioButton ImageWatermarkRadio = new RadioButton();
        internal RadioButton TextWatermarkRadio = new RadioButton();
        internal StackPanel TextWatermarkPanel = new StackPanel();
        internal TextBox WatermarkTextBox = new TextBox();
        internal ComboBox WatermarkFontCombo = new ComboBox();
        internal Slider WatermarkFontSizeSlider = new Slider();
        internal Button WatermarkColorButton = new Button();
        internal Border WatermarkColorSwatch = new Border();
        internal TextBox WatermarkColorText = new TextBox();
        internal Button WatermarkOutlineColorButton = new Button();
        internal Border WatermarkOutlineColorSwatch = new Border();
        internal TextBox WatermarkOutlineColorText = new TextBox();
        internal CheckBox WatermarkOutlineCheck = new CheckBox();
        internal Slider WatermarkOutlineSlider = new Slider();
        internal StackPanel ImageWatermarkPanel = new StackPanel();
        internal TextBox WatermarkPathText = new TextBox();
        private readonly Button BrowseWatermarkButton = new Button();
        private readonly Button RemoveWatermarkButton = new Button();
        internal ComboBox WatermarkPositionCombo = new ComboBox();
        internal TextBlock WatermarkSizeText = new TextBlock();
        internal Slider WatermarkSizeSlider = new Slider();
        internal TextBlock WatermarkOpacityText = new TextBlock();
        internal Slider WatermarkOpacitySlider = new Slider();
        internal TabItem EffectsTab = new TabItem();
        internal UniformGrid EffectCardsPanel = new UniformGrid();
        internal CheckBox DeinterlaceCheck = new CheckBox();
        internal CheckBox DetelecineCheck = new CheckBox();
        internal ComboBox DenoiseCombo = new ComboBox();
        internal ComboBox DebandCombo = new ComboBox();
        internal ComboBox SharpenCombo = new ComboBox();
        internal CheckBox GrayscaleCheck = new CheckBox();
        private readonly Button ResetEffectsButton = new Button();
        internal TabItem ChaptersTab = new TabItem();
        internal DataGrid ChapterGrid = new DataGrid();
        internal DataGridCheckBoxColumn ChapterUseColumn = new DataGridCheckBoxColumn();
        internal DataGridTextColumn ChapterTitleColumn = new DataGridTextColumn();
        internal DataGridTextColumn ChapterStartColumn = new DataGridTextColumn();
        internal DataGridTextColumn ChapterEndColumn = new DataGridTextColumn();
        private readonly Button AddChapterButton = new Button();
        private readonly Button SetChapterStartButton = new Button();
        private readonly Button SetChapterEndButton = new Button();
        private readonly Button DeleteChapterButton = new Button();
        private readonly Button SortChaptersButton = new Button();
        private readonly Button MakeChaptersLinearButton = new Button();
        internal TabItem AdjustmentsTab = new TabItem();
        internal CheckBox AutoContrastCheck = new CheckBox();
        internal CheckBox AutoWhiteBalanceCheck = new CheckBox();
        internal CheckBox AutoEnhanceCheck = new CheckBox();
        internal Slider BrightnessSlider = new Slider();
        internal Slider ContrastSlider = new Slider();
        internal Slider SaturationSlider = new Slider();
        internal Slider GammaSlider = new Slider();
        internal Slider HueSlider = new Slider();
        internal Slider FadeInSlider = new Slider();
        internal Slider FadeOutSlider = new Slider();
        private readonly Button ResetAdjustmentsButton = new Button();
        internal TabItem SubtitlesTab = new TabItem();
        internal CheckBox BurnSubtitleCheck = new CheckBox();
        internal TextBox SubtitleText = new TextBox();
        private readonly Button BrowseSubtitleButton = new Button();
        private readonly Button SearchOnlineSubtitlesButton = new Button();
        private readonly Button OpenSubtitleStudioButton = new Button();
        private readonly Button SubtitleMediaExtractorButton = new Button();
        internal CheckBox SubtitleStyleCheck = new CheckBox();
        internal ComboBox SubtitleFontCombo = new ComboBox();
        internal Slider SubtitleFontSizeSlider = new Slider();
        internal Button SubtitleColorButton = new Button();
        internal Border SubtitleColorSwatch = new Border();
        internal TextBox SubtitleColorText = new TextBox();
        internal Button SubtitleOutlineColorButton = new Button();
        internal Border SubtitleOutlineColorSwatch = new Border();
        internal TextBox SubtitleOutlineColorText = new TextBox();
        internal Slider SubtitleOutlineSlider = new Slider();
        internal ComboBox SubtitlePositionCombo = new ComboBox();
        internal Slider SubtitleMarginSlider = new Slider();
        internal ComboBox SubtitleEncodingCombo = new ComboBox();
        internal TextBox SubtitleDelayText = new TextBox();
        internal TabItem TrimTab = new TabItem();
        internal TextBox StartText = new TextBox();
        internal TextBox EndText = new TextBox();
        private readonly Button SetStartButton = new Button();
        private readonly Button SetEndButton = new Button();
        private readonly Button ResetRangeButton = new Button();
        internal Border SegmentPanel = new Border();
        internal ListBox SegmentList = new ListBox();
        internal UniformGrid SegmentActionsGrid = new UniformGrid();
        private readonly Button AddSegmentButton = new Button();
        private readonly Button SplitSegmentButton = new Button();
        private readonly Button InvertSegmentsButton = new Button();
        private readonly Button DeleteSegmentButton = new Button();
        private readonly Button MoveSegmentUpButton = new Button();
        private readonly Button MoveSegmentDownButton = new Button();
        internal ScrollViewer TimelineScroll = new ScrollViewer();
        internal ProTrimTimeline Timeline = new ProTrimTimeline();
        internal TextBlock CurrentTimeText = new TextBlock();
        private readonly Button EditorZoomOutButton = new Button();
        internal Slider TimelineZoomSlider = new Slider();
        private readonly Button EditorZoomInButton = new Button();
        internal TextBlock TotalTimeText = new TextBlock();
        internal RadioButton ProBeforeRadio = new RadioButton();
        internal RadioButton ProAfterRadio = new RadioButton();
        internal CheckBox ProApplyAllCheck = new CheckBox();
        internal TextBlock PreviewStatusText = new TextBlock();
        internal TextBlock RangeSummaryText = new TextBlock();
        private readonly Button CancelButton = new Button();
        internal Button ResetPageButton = new Button();
        internal Button ResetAllButton = new Button();
        internal Button ApplyButton = new Button();

        /// <summary>
        /// Every subscription uses +=, so running this method twice on one dialog would attach each
        /// handler again, and each event would then run its handler twice. The chapter columns
        /// would also be added a second time. Because all controls come from field initializers, no
        /// field is null when this runs, wherever the constructor calls it.
        /// </summary>
        private void InitializeEditorLayout()
        {
            // Window.Closing passes a CancelEventArgs, so Window_Closing runs before the window
            // goes away and can still stop the close by setting Cancel.
            Closing += Window_Closing;

            // Only Checked is subscribed, so EditorPage_Checked runs when a page selector becomes
            // checked and never when one is unchecked. All seven share it, and the selector that
            // became checked arrives as its sender.
            AudioNav.Checked += EditorPage_Checked;
            AdjustmentsNav.Checked += EditorPage_Checked;
            EffectsNav.Checked += EditorPage_Checked;
            SubtitlesNav.Checked += EditorPage_Checked;
            WatermarkNav.Checked += EditorPage_Checked;
            CropNav.Checked += EditorPage_Checked;
            TrimNav.Checked += EditorPage_Checked;

            EditorMoreButton.Click += EditorMore_Click;
            EditorChaptersMenuItem.Click += EditorChapters_Click;
            OpenMediaExtractorMenuItem.Click += OpenMediaExtractor_Click;
            ResetAllEditsMenuItem.Click += ResetAllEdits_Click;

            PreviewViewport.SizeChanged += PreviewViewport_SizeChanged;
            PreviewMedia.MediaOpened += PreviewMedia_MediaOpened;
            PreviewMedia.MediaFailed += PreviewMedia_MediaFailed;
            PreviewMedia.MediaEnded += PreviewMedia_MediaEnded;

            WatermarkDragContainer.MouseLeftButtonDown += Watermark_MouseLeftButtonDown;
            WatermarkDragContainer.MouseMove += Watermark_MouseMove;
            WatermarkDragContainer.MouseLeftButtonUp += Watermark_MouseLeftButtonUp;

            CropCanvas.SizeChanged += CropCanvas_SizeChanged;
            CropCanvas.MouseLeftButtonDown += CropCanvas_MouseLeftButtonDown;
            CropCanvas.MouseMove += CropCanvas_MouseMove;
            CropCanvas.MouseLeftButtonUp += CropCanvas_MouseLeftButtonUp;

            EditorMaximizeButton.Click += EditorMaximize_Click;
            EditorSnapshotButton.Click += EditorSnapshot_Click;
            PreviewMuteButton.Click += EditorMute_Click;
            EditorJumpStartButton.Click += EditorJumpStart_Click;
            JumpSelectionStartButton.Click += EditorJumpSelectionStart_Click;
            // SetStartShortcutButton and SetStartButton both call SetStart_Click, and the end,
            // split and delete shortcut buttons likewise share SetEnd_Click, SplitSegment_Click
            // and DeleteSegment_Click with their trim page buttons. A change to any of these four
            // handlers therefore affects both buttons that call it.
            SetStartShortcutButton.Click += SetStart_Click;
            FrameBackButton.Click += FrameBack_Click;
            PlayPauseButton.Click += PlayPause_Click;
            FrameForwardButton.Click += FrameForward_Click;
            SetEndShortcutButton.Click += SetEnd_Click;
            JumpSelectionEndButton.Click += EditorJumpSelectionEnd_Click;
            EditorJumpEndButton.Click += EditorJumpEnd_Click;
            SplitSegmentShortcutButton.Click += SplitSegment_Click;
            DeleteSegmentShortcutButton.Click += DeleteSegment_Click;
            UndoButton.Click += Undo_Click;
            RedoButton.Click += Redo_Click;

            // Selector.SelectionChanged is a bubbling routed event. If combo boxes or list boxes
            // such as CropAspectCombo sit inside these tabs, their selection changes also reach
            // EditorTabs_SelectionChanged unless marked handled. Code that should react only to
            // tab switches has to compare the event source with EditTabs.
            EditTabs.SelectionChanged += EditorTabs_SelectionChanged;

            // All four transform buttons call CropTransform_Click, and the clicked button, passed
            // as sender, is the only thing in the event that differs between them.
            CropRotateCounterclockwiseButton.Click += CropTransform_Click;
            CropRotateClockwiseButton.Click += CropTransform_Click;
            CropFlipHorizontalButton.Click += CropTransform_Click;
            CropFlipVerticalButton.Click += CropTransform_Click;
            // The five ratio buttons are RadioButtons but are wired through Click rather than
            // Checked. CropRatio_Click therefore also runs when the ratio that is already selected
            // is clicked again, which Checked would not report.
            CropRatioFirstButton.Click += CropRatio_Click;
            CropRatioSecondButton.Click += CropRatio_Click;
            CropRatioThirdButton.Click += CropRatio_Click;
            CropRatioSquareButton.Click += CropRatio_Click;
            CropRatioOriginalButton.Click += CropRatio_Click;
            CropOrientationButton.Click += CropOrientation_Click;
            CropSelectButton.Click += CropSelect_Click;
            ResetCropButton.Click += ResetCrop_Click;
            CropAspectCombo.SelectionChanged += CropAspectCombo_SelectionChanged;
            // Typed crop values are picked up on LostFocus rather than TextChanged.
            // CropText_LostFocus thus sees a finished value once per focus change instead of a
            // partial one on every keystroke.
            CropLeftText.GotKeyboardFocus += CropPrecisionControl_GotKeyboardFocus;
            CropLeftText.LostFocus += CropText_LostFocus;
            CropTopText.GotKeyboardFocus += CropPrecisionControl_GotKeyboardFocus;
            CropTopText.LostFocus += CropText_LostFocus;
            CropRightText.GotKeyboardFocus += CropPrecisionControl_GotKeyboardFocus;
            CropRightText.LostFocus += CropText_LostFocus;
            CropBottomText.GotKeyboardFocus += CropPrecisionControl_GotKeyboardFocus;
            CropBottomText.LostFocus += CropText_LostFocus;

            // Slider moves and typed text reach the volume through separate handlers. Text is read
            // on LostFocus and through PreviewKeyDown, which tunnels down from the window, so
            // AudioVolumeText_KeyDown sees each key before the TextBox itself processes it. The
            // two step buttons share AudioVolumeStep_Click, whose sender is the only clue to the
            // direction.
            AudioVolumeSlider.ValueChanged += AudioVolumeSlider_Changed;
            AudioVolumeText.LostFocus += AudioVolumeText_Commit;
            AudioVolumeText.PreviewKeyDown += AudioVolumeText_KeyDown;
            AudioVolumeStepDownButton.Click += AudioVolumeStep_Click;
            AudioVolumeStepUpButton.Click += AudioVolumeStep_Click;
            // Checked and Unchecked together cover each toggle of a two-state check box. If
            // IsThreeState were enabled, a move to the indeterminate state would raise
            // Indeterminate, which is not subscribed.
            PeakNormalizeCheck.Checked += ProPeakNormalize_Changed;
            PeakNormalizeCheck.Unchecked += ProPeakNormalize_Changed;
            // The noise level controls follow the same slider, text box and shared step button
            // pattern as the volume controls above.
            AudioNoiseLevelSlider.ValueChanged += AudioNoiseLevelSlider_Changed;
            AudioNoiseLevelText.LostFocus += AudioNoiseLevelText_Commit;
            AudioNoiseLevelText.PreviewKeyDown += AudioNoiseLevelText_KeyDown;
            AudioNoiseLevelStepDownButton.Click += AudioNoiseLevelStep_Click;
            AudioNoiseLevelStepUpButton.Click += AudioNoiseLevelStep_Click;

            // WatermarkSettings_Changed is bound to CheckBox.Checked, whose arguments are
            // RoutedEventArgs, and to Slider.ValueChanged, whose arguments are
            // RoutedPropertyChangedEventArgs<double>. One method can serve both only because C#
            // lets a delegate accept a method whose parameter is a base type of its own. The
            // handler's second parameter is therefore RoutedEventArgs or wider, and it can get a
            // new slider value only by casting or by reading the slider.
            EnableWatermarkCheck.Checked += WatermarkSettings_Changed;
            EnableWatermarkCheck.Unchecked += WatermarkSettings_Changed;
            // Only Checked is subscribed for the two mode radios, so ProWatermarkMode_Changed runs
            // for the mode being chosen and is not called for the one being left.
            ImageWatermarkRadio.Checked += ProWatermarkMode_Changed;
            TextWatermarkRadio.Checked += ProWatermarkMode_Changed;
            // ProTextWatermark_Changed is reached through TextChanged, SelectionChanged,
            // ValueChanged, Checked and Unchecked. It runs on every keystroke in the text and
            // color boxes and on every value change of the two sliders, and its arguments
            // parameter must be a common base such as RoutedEventArgs.
            WatermarkTextBox.TextChanged += ProTextWatermark_Changed;
            WatermarkFontCombo.SelectionChanged += ProTextWatermark_Changed;
            WatermarkFontSizeSlider.ValueChanged += ProTextWatermark_Changed;
            // The fill and outline buttons, and both subtitle color buttons below, all share
            // ColorButton_Click. It has to work out from the sender which color to set.
            WatermarkColorButton.Click += ColorButton_Click;
            WatermarkColorText.TextChanged += ProTextWatermark_Changed;
            WatermarkOutlineColorButton.Click += ColorButton_Click;
            WatermarkOutlineColorText.TextChanged += ProTextWatermark_Changed;
            WatermarkOutlineCheck.Checked += ProTextWatermark_Changed;
            WatermarkOutlineCheck.Unchecked += ProTextWatermark_Changed;
            WatermarkOutlineSlider.ValueChanged += ProTextWatermark_Changed;
            BrowseWatermarkButton.Click += BrowseWatermark_Click;
            RemoveWatermarkButton.Click += RemoveWatermark_Click;
            WatermarkPositionCombo.SelectionChanged += WatermarkPosition_SelectionChanged;
            WatermarkSizeSlider.ValueChanged += WatermarkSettings_Changed;
            WatermarkOpacitySlider.ValueChanged += WatermarkSettings_Changed;

            ResetEffectsButton.Click += ResetEffects_Click;

            // Columns are added in this order, which is the left-to-right order the grid displays
            // unless a column's DisplayIndex is changed later.
            ChapterGrid.Columns.Add(ChapterUseColumn);
            ChapterGrid.Columns.Add(ChapterTitleColumn);
            ChapterGrid.Columns.Add(ChapterStartColumn);
            ChapterGrid.Columns.Add(ChapterEndColumn);
            AddChapterButton.Click += AddChapter_Click;
            SetChapterStartButton.Click += SetChapterStart_Click;
            SetChapterEndButton.Click += SetChapterEnd_Click;
            DeleteChapterButton.Click += DeleteChapter_Click;
            SortChaptersButton.Click += SortChapters_Click;
            MakeChaptersLinearButton.Click += MakeChaptersLinear_Click;

            ResetAdjustmentsButton.Click += ResetAdjustments_Click;

            BrowseSubtitleButton.Click += BrowseSubtitle_Click;
            SearchOnlineSubtitlesButton.Click += ProSearchOnlineSubtitles_Click;
            OpenSubtitleStudioButton.Click += OpenSubtitleStudio_Click;
            // SubtitleMediaExtractorButton shares OpenMediaExtractor_Click with
            // OpenMediaExtractorMenuItem, so both entry points run the same handler.
            SubtitleMediaExtractorButton.Click += OpenMediaExtractor_Click;
            SubtitleColorButton.Click += ColorButton_Click;
            SubtitleOutlineColorButton.Click += ColorButton_Click;

            // Both time boxes share TimeText_LostFocus, which receives the edited box as sender.
            // As with the crop boxes, a typed time is seen once the box loses focus rather than on
            // each keystroke.
            StartText.LostFocus += TimeText_LostFocus;
            EndText.LostFocus += TimeText_LostFocus;
            SetStartButton.Click += SetStart_Click;
            SetEndButton.Click += SetEnd_Click;
            ResetRangeButton.Click += ResetRange_Click;
            SegmentList.SelectionChanged += SegmentList_SelectionChanged;
            AddSegmentButton.Click += AddSegment_Click;
            SplitSegmentButton.Click += SplitSegment_Click;
            InvertSegmentsButton.Click += InvertSegments_Click;
            DeleteSegmentButton.Click += DeleteSegment_Click;
            MoveSegmentUpButton.Click += MoveSegmentUp_Click;
            MoveSegmentDownButton.Click += MoveSegmentDown_Click;

            // The zoom buttons and the slider have separate handlers. If a button handler sets
            // TimelineZoomSlider.Value to a different number, ValueChanged fires and
            // TimelineZoom_Changed runs as well, while setting the value it already holds raises
            // nothing.
            TimelineScroll.SizeChanged += TimelineScroll_SizeChanged;
            EditorZoomOutButton.Click += EditorZoomOut_Click;
            TimelineZoomSlider.ValueChanged += TimelineZoom_Changed;
            EditorZoomInButton.Click += EditorZoomIn_Click;

            // ProBeforeRadio and ProAfterRadio are wired only through Checked, so
            // ProPreviewMode_Changed runs for the mode being selected. ProApplyAllCheck, by
            // contrast, routes both Checked and Unchecked to ProApplyAll_Changed.
            ProBeforeRadio.Checked += ProPreviewMode_Changed;
            ProAfterRadio.Checked += ProPreviewMode_Changed;
            ProApplyAllCheck.Checked += ProApplyAll_Changed;
            ProApplyAllCheck.Unchecked += ProApplyAll_Changed;

            CancelButton.Click += Cancel_Click;
            ResetPageButton.Click += ResetCurrentPage_Click;
            // ResetAllButton and ResetAllEditsMenuItem both call ResetAllEdits_Click, so resetting
            // all edits from the button or from the menu item runs the same code.
            ResetAllButton.Click += ResetAllEdits_Click;
            ApplyButton.Click += Apply_Click;
        }
    }
}
