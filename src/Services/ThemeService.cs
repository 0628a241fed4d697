using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using FreeVideoConverter.Controls;

namespace FreeVideoConverter.Services;

/// <summary>
/// Switches the application between its light and dark palettes. The brushes are replaced in the
/// application's resources, so every DynamicResource and SetResourceReference follows at once.
/// </summary>
public sealed class ThemeService
{
    public static ThemeService Current { get; } = new();

    /// <summary>
    /// Brush keys with their light and dark colours; the windows and editor look these names up.
    /// </summary>
    private static readonly (string Key, string Light, string Dark)[] Palette =
    [
        ("WindowBrush", "#F4F5F9", "#14161B"),
        ("PanelBrush", "#FFFFFF", "#1D2027"),
        ("InkBrush", "#1A1D24", "#ECEEF3"),
        ("MutedBrush", "#5F6878", "#9AA3B2"),
        ("LineBrush", "#D7DBE3", "#353A46"),
        ("AccentBrush", "#4B56D2", "#7C86FF"),
        ("ProAccentSoftBrush", "#E4E6FF", "#2A2E55")
    ];

    public event EventHandler? ThemeChanged;

    /// <summary>
    /// "Light" or "Dark"; anything but "Light" is Dark, the default.
    /// </summary>
    public string Mode { get; private set; } = "Dark";

    public void Apply(string? mode)
    {
        Mode = mode == "Light" ? "Light" : "Dark";
        if (Application.Current?.Resources is { } resources)
        {
            foreach (var (key, light, dark) in Palette)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Mode == "Light" ? light : dark));
                brush.Freeze();
                resources[key] = brush;
            }
            // The style refers to the brushes dynamically, so it is made once and follows every
            // later switch.
            if (!resources.Contains(typeof(Button))) resources[typeof(Button)] = CreateIconButtonStyle();
            if (!resources.Contains("PrimaryButton")) resources["PrimaryButton"] = CreatePrimaryButtonStyle((Style)resources[typeof(Button)]);
        }
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The implicit button style: a button whose IconAssist.Name is set shows that LucideIcon
    /// before its content; for the others the trigger clears the template, so they look as before.
    /// </summary>
    private static Style CreateIconButtonStyle()
    {
        var icon = new FrameworkElementFactory(typeof(LucideIcon));
        icon.SetBinding(LucideIcon.IconProperty, new Binding { Path = new PropertyPath(IconAssist.NameProperty), RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        icon.SetValue(FrameworkElement.WidthProperty, 16d);
        icon.SetValue(FrameworkElement.HeightProperty, 16d);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, new Binding());
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(icon);
        panel.AppendChild(content);
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = panel }));
        style.Triggers.Add(new Trigger { Property = IconAssist.NameProperty, Value = null, Setters = { new Setter(ContentControl.ContentTemplateProperty, null) } });
        return style;
    }

    /// <summary>
    /// Based on the icon style, so a primary button keeps its icon.
    /// </summary>
    private static Style CreatePrimaryButtonStyle(Style iconStyle)
    {
        var style = new Style(typeof(Button), iconStyle);
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("AccentBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return style;
    }
}

/// <summary>
/// With Windows' high-contrast mode on, the window's own resources override the palette with the
/// system colours, so list rows and panels keep the contrast the user chose; with it off they are
/// removed again and the palette shows through.
/// </summary>
public static class HighContrastTheme
{
    public static void Refresh(FrameworkElement root)
    {
        var system = new (string Key, Brush Brush)[]
        {
            ("WindowBrush", SystemColors.WindowBrush), ("PanelBrush", SystemColors.WindowBrush),
            ("InkBrush", SystemColors.WindowTextBrush), ("MutedBrush", SystemColors.GrayTextBrush),
            ("LineBrush", SystemColors.WindowTextBrush), ("AccentBrush", SystemColors.HighlightBrush),
            ("ProAccentSoftBrush", SystemColors.HighlightBrush)
        };
        foreach (var (key, brush) in system)
        {
            if (SystemParameters.HighContrast) root.Resources[key] = brush;
            else root.Resources.Remove(key);
        }
    }
}
