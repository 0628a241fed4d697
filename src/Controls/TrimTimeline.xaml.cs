/*
 * Positions a trim timeline without a ruler: a track, a highlighted span between start and end
 * handles, and a playhead with its own handle, all placed on a canvas from four values kept in
 * fields. Each setter clamps, calls UpdateVisuals, then raises ValuesChanged tagged Range or
 * Position unless notify is false. Handle drags and clicks on empty canvas convert pixels into
 * values and go through the same setters. IsPositionDragging and the position drag events are set
 * and raised around position-thumb drags, and the range drag events from the RangeThumb handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System;

namespace FreeVideoConverter.Controls;

public partial class TrimTimeline : UserControl
{
    private double _maximum = 1;
    private double _upperValue = 1;
    private double _lowerValue;
    private double _position;
    /// <summary>
    /// Pixel margin on each side of the track; value 0 sits at x=14.
    /// </summary>
    private const double Origin = 14;

    public event EventHandler<TimelineChangedEventArgs>? ValuesChanged;
    public event EventHandler? PositionDragStarted;
    public event EventHandler? PositionDragCompleted;
    public event EventHandler? RangeDragStarted;
    public event EventHandler? RangeDragCompleted;
    /// <summary>
    /// Set only while the position thumb is being dragged.
    /// </summary>
    public bool IsPositionDragging { get; private set; }

    public TrimTimeline()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateVisuals();
        Loaded += (_, _) => UpdateVisuals();
    }

    public double Maximum
    {
        get => _maximum;
        set
        {
            // Floored above zero because every value-to-pixel mapping divides by Maximum. A smaller
            // Maximum pulls the upper value, then the lower value and position, back within it.
            _maximum = Math.Max(.001, value);
            _upperValue = Math.Min(_upperValue, _maximum);
            _lowerValue = Math.Min(_lowerValue, _upperValue);
            _position = Math.Min(_position, _maximum);
            UpdateVisuals();
        }
    }

    public double LowerValue
    {
        get => _lowerValue;
        set
        {
            // The ceiling stays MinimumGap below UpperValue, never below 0; the event fires even
            // if the value did not change.
            _lowerValue = Math.Clamp(value, 0, Math.Max(0, _upperValue - MinimumGap));
            UpdateVisuals();
            OnValuesChanged(TimelineChangeKind.Range);
        }
    }

    public double UpperValue
    {
        get => _upperValue;
        set
        {
            // The floor stays MinimumGap above LowerValue but never past Maximum.
            _upperValue = Math.Clamp(value, Math.Min(_maximum, _lowerValue + MinimumGap), _maximum);
            UpdateVisuals();
            OnValuesChanged(TimelineChangeKind.Range);
        }
    }

    public double Position
    {
        get => _position;
        set => SetPosition(value);
    }

    /// <summary>
    /// Sets all three values at once without the minimum gap, so lower and upper may coincide;
    /// notify false moves the visuals silently.
    /// </summary>
    public void SetRange(double lower, double upper, double position, bool notify = true)
    {
        _lowerValue = Math.Clamp(lower, 0, _maximum);
        _upperValue = Math.Clamp(upper, _lowerValue, _maximum);
        _position = Math.Clamp(position, 0, _maximum);
        UpdateVisuals();
        if (notify)
        {
            OnValuesChanged(TimelineChangeKind.Range);
        }
    }

    public void SetPosition(double value, bool notify = true)
    {
        _position = Math.Clamp(value, 0, _maximum);
        UpdateVisuals();
        if (notify)
        {
            OnValuesChanged(TimelineChangeKind.Position);
        }
    }

    /// <summary>
    /// 0.05, or a tenth of Maximum if smaller, so short clips still allow a gap.
    /// </summary>
    private double MinimumGap => Math.Min(.05, _maximum / 10);
    /// <summary>
    /// At least 1 so DeltaToValue and the click mapping never divide by zero.
    /// </summary>
    private double UsableWidth => Math.Max(1, ActualWidth - Origin * 2);

    private void UpdateVisuals()
    {
        // Skips layout until the control is initialized.
        if (!IsInitialized)
        {
            return;
        }

        double width = UsableWidth;
        Track.Width = width;
        Canvas.SetLeft(Track, Origin);
        // Maps a value to Origin + width*value/Maximum; ActualWidth 228 gives width 200, and with
        // Maximum 10 a value of 5 lands at x=114.
        double start = Origin + width * _lowerValue / _maximum;
        double end = Origin + width * _upperValue / _maximum;
        double position = Origin + width * _position / _maximum;
        Canvas.SetLeft(SelectedRange, start);
        SelectedRange.Width = Math.Max(0, end - start);
        // Subtracting half a thumb's width centres it on its value.
        Canvas.SetLeft(StartThumb, start - StartThumb.Width / 2);
        Canvas.SetLeft(EndThumb, end - EndThumb.Width / 2);
        Canvas.SetLeft(Playhead, position - 1);
        Canvas.SetLeft(PositionThumb, position - PositionThumb.Width / 2);
    }

    /// <summary>
    /// Turns a pixel drag offset into a value offset, without Origin since offsets are relative.
    /// </summary>
    private double DeltaToValue(double pixels) => pixels / UsableWidth * _maximum;
    /// <summary>
    /// Goes through the setters so drags get clamping and ValuesChanged.
    /// </summary>
    private void StartThumb_DragDelta(object sender, DragDeltaEventArgs e) => LowerValue += DeltaToValue(e.HorizontalChange);
    private void EndThumb_DragDelta(object sender, DragDeltaEventArgs e) => UpperValue += DeltaToValue(e.HorizontalChange);
    private void RangeThumb_DragStarted(object sender, DragStartedEventArgs e) => RangeDragStarted?.Invoke(this, EventArgs.Empty);
    private void RangeThumb_DragCompleted(object sender, DragCompletedEventArgs e) => RangeDragCompleted?.Invoke(this, EventArgs.Empty);
    private void PositionThumb_DragDelta(object sender, DragDeltaEventArgs e) => Position += DeltaToValue(e.HorizontalChange);
    private void PositionThumb_DragStarted(object sender, DragStartedEventArgs e) { IsPositionDragging = true; PositionDragStarted?.Invoke(this, EventArgs.Empty); }
    private void PositionThumb_DragCompleted(object sender, DragCompletedEventArgs e) { IsPositionDragging = false; PositionDragCompleted?.Invoke(this, EventArgs.Empty); }

    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press inside any Thumb is left to that thumb's drag.
        if (FindAncestor<Thumb>(e.OriginalSource as DependencyObject) != null)
        {
            return;
        }

        // Clicks left of Origin or past the track clamp to 0 or Maximum.
        Position = Math.Clamp((e.GetPosition(TimelineCanvas).X - Origin) / UsableWidth * _maximum, 0, _maximum);
        e.Handled = true;
    }

    private void OnValuesChanged(TimelineChangeKind kind) => ValuesChanged?.Invoke(this, new TimelineChangedEventArgs(kind));

    /// <summary>
    /// Climbs visual parents until one is a T; null if none is.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? value) where T : DependencyObject
    {
        while (value != null)
        {
            if (value is T match)
            {
                return match;
            }

            value = VisualTreeHelper.GetParent(value);
        }

        return null;
    }
}
