/*
 * Lays out a trim timeline on a canvas: a track, a highlighted span between a start and an end
 * handle, a playhead with its own handle, and a ruler of time ticks. All state lives in the
 * maximum, lower, upper and position fields. Each setter clamps its value, then calls
 * UpdateVisuals to move the elements, then raises ValuesChanged tagged Range or Position unless
 * notify is false. Thumb drags and canvas clicks turn pixels back into values through the same
 * setters, so user input gets the same clamping and events as calls from code.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FreeVideoConverter.Controls;

public partial class ProTrimTimeline : UserControl
{
    private double _maximum = 1;
    private double _upperValue = 1;
    private double _lowerValue;
    private double _position;
    /// <summary>
    /// Width and Maximum used for the last ruler build; the -1 start values make the first
    /// UpdateRuler call always build.
    /// </summary>
    private double _lastRulerWidth = -1;
    private double _lastRulerMaximum = -1;
    /// <summary>
    /// Left and right margin in pixels: value 0 maps to x=14 and Maximum to x=ActualWidth-14.
    /// </summary>
    private const double Origin = 14;

    public event EventHandler<TimelineChangedEventArgs>? ValuesChanged;
    public event EventHandler? PositionDragStarted;
    public event EventHandler? PositionDragCompleted;
    public event EventHandler? RangeDragStarted;
    public event EventHandler? RangeDragCompleted;
    /// <summary>
    /// True only between the position thumb's drag start and drag completion.
    /// </summary>
    public bool IsPositionDragging { get; private set; }
    public ProTrimTimeline() { InitializeComponent(); SizeChanged += (_, _) => UpdateVisuals(); Loaded += (_, _) => UpdateVisuals(); }
    /// <summary>
    /// Floored at 0.001 so the value-to-pixel divisions never divide by zero. UpperValue, then
    /// LowerValue and Position, are pulled down within a smaller Maximum.
    /// </summary>
    public double Maximum { get => _maximum; set { _maximum = Math.Max(.001, value); _upperValue = Math.Min(_upperValue, _maximum); _lowerValue = Math.Min(_lowerValue, _upperValue); _position = Math.Min(_position, _maximum); UpdateVisuals(); } }
    /// <summary>
    /// Keeps the lower handle at least MinimumGap below UpperValue, floored at 0, and raises
    /// ValuesChanged even when clamping leaves the value as it was.
    /// </summary>
    public double LowerValue { get => _lowerValue; set { _lowerValue = Math.Clamp(value, 0, Math.Max(0, _upperValue - MinimumGap)); UpdateVisuals(); OnValuesChanged(TimelineChangeKind.Range); } }
    /// <summary>
    /// Keeps the upper handle at least MinimumGap above LowerValue, capped at Maximum.
    /// </summary>
    public double UpperValue { get => _upperValue; set { _upperValue = Math.Clamp(value, Math.Min(_maximum, _lowerValue + MinimumGap), _maximum); UpdateVisuals(); OnValuesChanged(TimelineChangeKind.Range); } }
    public double Position { get => _position; set => SetPosition(value); }
    /// <summary>
    /// Unlike the LowerValue and UpperValue setters, applies no minimum gap: lower is clamped to
    /// [0, Maximum] and upper to [lower, Maximum], so both may be equal.
    /// </summary>
    public void SetRange(double lower,double upper,double position,bool notify=true){_lowerValue=Math.Clamp(lower,0,_maximum);_upperValue=Math.Clamp(upper,_lowerValue,_maximum);_position=Math.Clamp(position,0,_maximum);UpdateVisuals();if(notify)OnValuesChanged(TimelineChangeKind.Range);}
    public void SetPosition(double value,bool notify=true){_position=Math.Clamp(value,0,_maximum);UpdateVisuals();if(notify)OnValuesChanged(TimelineChangeKind.Position);}
    /// <summary>
    /// 0.05, or a tenth of Maximum when that is smaller; Maximum 0.2 gives 0.02.
    /// </summary>
    private double MinimumGap => Math.Min(.05,_maximum/10);
    private double UsableWidth => Math.Max(1,ActualWidth-Origin*2);
    /// <summary>
    /// Does nothing until the control is initialized. Value v maps to Origin + width*v/Maximum:
    /// ActualWidth 428 gives width 400, so with Maximum 100 a lower value of 25 lands at x=114.
    /// Handles are centred on their x by subtracting half their width.
    /// </summary>
    private void UpdateVisuals(){if(!IsInitialized)return;double width=UsableWidth;UpdateRuler(width);Track.Width=width;Canvas.SetLeft(Track,Origin);double start=Origin+width*_lowerValue/_maximum,end=Origin+width*_upperValue/_maximum,position=Origin+width*_position/_maximum;Canvas.SetLeft(SelectedRange,start);SelectedRange.Width=Math.Max(0,end-start);Canvas.SetLeft(StartThumb,start-StartThumb.Width/2);Canvas.SetLeft(EndThumb,end-EndThumb.Width/2);Canvas.SetLeft(Playhead,position-1);Canvas.SetLeft(PositionThumb,position-PositionThumb.Width/2);}

    private void UpdateRuler(double width)
    {
        // Rebuilds only when the width moves by half a pixel or more, or Maximum changes.
        if (Math.Abs(width - _lastRulerWidth) < .5 && _maximum == _lastRulerMaximum) return;
        _lastRulerWidth = width; _lastRulerMaximum = _maximum; RulerCanvas.Children.Clear();
        // Aims for one major tick per about 110 px, at least two in all, rounded up to 1, 2, 5 or
        // 10 times a power of ten, with five minor steps per major. Width 880 and Maximum 120 give
        // roughStep 15, power 10, normal 1.5, major 20, minor 4.
        double roughStep = _maximum / Math.Max(2, Math.Floor(width / 110));
        double power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1e-6, roughStep))));
        double normal = roughStep / power; double major = (normal <= 1 ? 1 : normal <= 2 ? 2 : normal <= 5 ? 5 : 10) * power, minor = major / 5;
        // The small tolerance keeps a tick that lands on Maximum despite floating-point error;
        // every fifth index is major and gets a longer line.
        for (int index = 0; index <= Math.Ceiling(_maximum / minor); index++) { double value = index * minor; if (value > _maximum + .00001) break; double x = Origin + width * value / _maximum; bool isMajor = index % 5 == 0;
        var line = new Line { X1 = x, X2 = x, Y1 = 44, Y2 = isMajor ? 54 : 49, StrokeThickness = 1 }; line.SetResourceReference(Line.StrokeProperty, "MutedBrush"); RulerCanvas.Children.Add(line);
            // Values are read as seconds; the format shows hours when Maximum is an hour or more
            // and milliseconds when the major step is under a second. Labels start 22 px left of
            // their tick, clamped to 0..ActualWidth-62.
            if (!isMajor) continue; var time = TimeSpan.FromSeconds(value); var label = new TextBlock { Text = time.ToString(_maximum >= 3600 ? @"hh\:mm\:ss" : major < 1 ? @"mm\:ss\.fff" : @"mm\:ss", CultureInfo.InvariantCulture), FontSize = 10, FontFamily = new FontFamily("Consolas") }; label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); Canvas.SetLeft(label, Math.Clamp(x - 22, 0, Math.Max(0, ActualWidth - 62))); Canvas.SetTop(label,57); RulerCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Inverse of the UpdateVisuals scale without the Origin offset, since drag changes are
    /// relative.
    /// </summary>
    private double DeltaToValue(double pixels) => pixels / UsableWidth * _maximum;
    private void StartThumb_DragDelta(object sender, DragDeltaEventArgs e) => LowerValue += DeltaToValue(e.HorizontalChange);
    private void EndThumb_DragDelta(object sender, DragDeltaEventArgs e) => UpperValue += DeltaToValue(e.HorizontalChange);
    private void RangeThumb_DragStarted(object sender, DragStartedEventArgs e) => RangeDragStarted?.Invoke(this, EventArgs.Empty);
    private void RangeThumb_DragCompleted(object sender, DragCompletedEventArgs e) => RangeDragCompleted?.Invoke(this, EventArgs.Empty);
    private void PositionThumb_DragDelta(object sender, DragDeltaEventArgs e) => Position += DeltaToValue(e.HorizontalChange);
    private void PositionThumb_DragStarted(object sender, DragStartedEventArgs e) { IsPositionDragging = true; PositionDragStarted?.Invoke(this, EventArgs.Empty); }
    private void PositionThumb_DragCompleted(object sender, DragCompletedEventArgs e) { IsPositionDragging = false; PositionDragCompleted?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Ignores presses that start inside any Thumb, so grabbing a handle does not also seek;
    /// otherwise moves the playhead to the clicked point.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e){if(FindAncestor<Thumb>(e.OriginalSource as DependencyObject)!=null)return;Position=Math.Clamp((e.GetPosition(TimelineCanvas).X-Origin)/UsableWidth*_maximum,0,_maximum);e.Handled=true;}
    private void OnValuesChanged(TimelineChangeKind kind)=>ValuesChanged?.Invoke(this,new TimelineChangedEventArgs(kind));
    /// <summary>
    /// Walks up visual parents; returns null at the tree root or for null input.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? value) where T : DependencyObject { while (value != null) { if (value is T match) return match; value = VisualTreeHelper.GetParent(value); } return null; }
}
