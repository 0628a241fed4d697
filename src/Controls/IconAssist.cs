using System.Windows;

namespace FreeVideoConverter.Controls;

/// <summary>
/// Names the icon of a button apart from its content: code swaps the content for localized text,
/// while the button's template draws a LucideIcon bound to this property.
/// </summary>
public static class IconAssist
{
    public static readonly DependencyProperty NameProperty =
        DependencyProperty.RegisterAttached("Name", typeof(string), typeof(IconAssist), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static string? GetName(DependencyObject target) => (string?)target.GetValue(NameProperty);
    public static void SetName(DependencyObject target, string? value) => target.SetValue(NameProperty, value);
}
