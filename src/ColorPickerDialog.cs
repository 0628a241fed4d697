/*
 * Lets the user pick a color as an uppercase #RRGGBB string, holding the draft color as hue,
 * saturation and value fields. Preset buttons convert a hex string into those fields, while the
 * hue slider and drags on the color plane change them directly. Every change ends in RefreshColor,
 * which repaints the hue background, the new-color swatch and the marker. Accept stores the draft
 * as SelectedColor, and Cancel restores the normalized starting color.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace FreeVideoConverter;

public partial class ColorPickerDialog : Window
{
    /// <summary>
    /// Normalized starting color, shown in the current swatch and restored on cancel.
    /// </summary>
    private readonly string _original;
    /// <summary>
    /// _ready stays false until the constructor has built the draft, and _syncing is true only
    /// while code moves the hue slider; Hue_Changed ignores the slider in both cases so it cannot
    /// overwrite _hue.
    /// </summary>
    private bool _ready, _syncing;
    /// <summary>
    /// Hue in degrees, with saturation and value in 0..1; these three fields are the only source of
    /// the draft color.
    /// </summary>
    private double _hue, _saturation, _value;

    public string SelectedColor { get; private set; }
    /// <summary>
    /// Recomputed on each read, so a color loaded from a hex string comes back after a round trip
    /// through FromHsv.
    /// </summary>
    public string DraftColor => ToHex(FromHsv(_hue, _saturation, _value));

    public ColorPickerDialog(string color)
    {
        // Normalizing first means SelectedColor is already a valid color if the window is closed
        // without Accept or Cancel.
        _original = SelectedColor = NormalizeColor(color);
        InitializeComponent();
        PresetColors.ItemsSource = new[]
        {"#FFFFFF","#D1D5DB","#6B7280","#374151","#111827","#000000",
         "#EF4444","#F97316","#F59E0B","#FACC15","#84CC16","#22C55E",
         "#14B8A6","#06B6D4","#3B82F6","#6366F1","#8B5CF6","#D946EF",
         "#EC4899","#F43F5E"};
        CurrentColorSwatch.Background = Brush(_original);
        // SetDraftColor moves HueSlider, so it must run after InitializeComponent and before
        // _ready is set.
        SetDraftColor(_original);
        _ready = true;
        RefreshColor();
        Services.LocalizationService.Current.Apply(this);
    }

    /// <summary>
    /// Accepts only '#' followed by six hex digits and uppercases them, e.g. "#a1b2c3" becomes
    /// "#A1B2C3"; null, three-digit or alpha forms fall back to "#FFFFFF".
    /// </summary>
    private static string NormalizeColor(string color)
        => color is { Length: 7 } && color[0] == '#' &&
           color.Skip(1).All(Uri.IsHexDigit) ? color.ToUpperInvariant() : "#FFFFFF";

    private static SolidColorBrush Brush(string hex)
    {
        return new((Color)ColorConverter.ConvertFromString(hex));
    }

    private static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static Color FromHsv(double hue, double saturation, double value)
    {
        // Hue wraps into 0..360 even when negative, e.g. -30 becomes 330, and the other two inputs
        // are clamped to 0..1.
        hue = (hue % 360 + 360) % 360; saturation = Math.Clamp(saturation, 0, 1); value = Math.Clamp(value, 0, 1);
        // For hue 30, saturation 1 and value 1: chroma is 1, 30/60 % 2 is 0.5, so segment is 1 *
        // (1 - 0.5) = 0.5.
        double chroma = value * saturation, segment = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
        // Each 60-degree sector orders the channels differently; hue 30 falls in the first arm,
        // giving (1, 0.5, 0).
        var (red, green, blue) = hue switch
        {
            < 60 => (chroma, segment, 0.0),
            < 120 => (segment, chroma, 0.0),
            < 180 => (0.0, chroma, segment),
            < 240 => (0.0, segment, chroma),
            < 300 => (segment, 0.0, chroma),
            _ => (chroma, 0.0, segment)
        };
        // match raises every channel by value - chroma; in the example it is 0, and Math.Round's
        // default to-even rounding turns 127.5 into 128, giving #FF8000.
        double match = value - chroma;
        return Color.FromRgb((byte)Math.Round((red + match) * 255),
            (byte)Math.Round((green + match) * 255),
            (byte)Math.Round((blue + match) * 255));
    }

    private void SetDraftColor(string color)
    {
        // Inverse of FromHsv: for #FF8000, red is 1, green 128/255 ≈ 0.502 and blue 0, giving
        // value 1, saturation 1 and hue ≈ 30.1.
        var rgb = (Color)ColorConverter.ConvertFromString(NormalizeColor(color));
        double red = rgb.R / 255.0, green = rgb.G / 255.0, blue = rgb.B / 255.0;
        double maximum = Math.Max(red, Math.Max(green, blue));
        double minimum = Math.Min(red, Math.Min(green, blue));
        double delta = maximum - minimum;
        _value = maximum;
        // Black gets saturation 0, and greys (delta 0) get hue 0, so loading them discards the
        // previous hue.
        _saturation = maximum == 0 ? 0 : delta / maximum;
        // The red branch adds 6 before % 6 so a negative green - blue still gives a hue in 0..360.
        _hue = delta == 0 ? 0 :
            maximum == red ? 60 * (((green - blue) / delta + 6) % 6) :
            maximum == green ? 60 * ((blue - red) / delta + 2) :
            60 * ((red - green) / delta + 4);
        // _syncing makes Hue_Changed skip this programmatic change, so _hue keeps the exact
        // computed value.
        _syncing = true; HueSlider.Value = _hue; _syncing = false;
        RefreshColor();
    }

    private void RefreshColor()
    {
        if (HueBackground is null) return;
        HueBackground.Background = new SolidColorBrush(FromHsv(_hue, 1, 1));
        NewColorSwatch.Background = new SolidColorBrush(FromHsv(_hue, _saturation, _value));
        UpdateMarker();
    }

    private void UpdateMarker()
    {
        if (ColorPlane is null || SelectionMarker is null) return;
        // Offsetting by 7 and clamping to size - 14 centers a 14-pixel marker on the point inside
        // the plane; on a 200-wide plane, saturation 1 gives 193, clamped to 186.
        Canvas.SetLeft(SelectionMarker, Math.Clamp(_saturation * ColorPlane.ActualWidth - 7, 0,
            Math.Max(0, ColorPlane.ActualWidth - 14)));
        Canvas.SetTop(SelectionMarker, Math.Clamp((1 - _value) * ColorPlane.ActualHeight - 7, 0,
            Math.Max(0, ColorPlane.ActualHeight - 14)));
    }

    private void SelectPlanePoint(Point point)
    {
        // Math.Max(1, ...) avoids dividing by zero before layout; x 50 on a 200-wide plane gives
        // saturation 0.25, and y is inverted so the top edge is value 1.
        _saturation = Math.Clamp(point.X / Math.Max(1, ColorPlane.ActualWidth), 0, 1);
        _value = 1 - Math.Clamp(point.Y / Math.Max(1, ColorPlane.ActualHeight), 0, 1);
        RefreshColor();
    }

    private void ColorPlane_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Capture keeps move and up events arriving when the drag leaves the plane, and
        // SelectPlanePoint clamps those outside points to the edge.
        ColorPlane.CaptureMouse(); SelectPlanePoint(e.GetPosition(ColorPlane)); e.Handled = true;
    }

    private void ColorPlane_MouseMove(object sender, MouseEventArgs e)
    {
        if (ColorPlane.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            SelectPlanePoint(e.GetPosition(ColorPlane));
    }

    private void ColorPlane_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!ColorPlane.IsMouseCaptured) return;
        // The final point is applied before the capture is released.
        SelectPlanePoint(e.GetPosition(ColorPlane)); ColorPlane.ReleaseMouseCapture(); e.Handled = true;
    }

    private void ColorPlane_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateMarker();

    private void Hue_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _syncing) return;
        _hue = HueSlider.Value; RefreshColor();
    }

    private void PresetColor_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their hex string in Tag; any other sender is ignored.
        if (sender is Button { Tag: string color }) SetDraftColor(color);
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        SelectedColor = DraftColor;
        // DialogResult is set only while the window is visible, so the handler can also run on a
        // window that is not shown.
        if (IsVisible) DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SelectedColor = _original; if (IsVisible) DialogResult = false;
    }
}
