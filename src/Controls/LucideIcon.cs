/*
 * Renders a named outline icon as a WPF control by looking the name up in a table of path strings
 * and stroking the parsed geometry. Icon picks the entry and, because it is registered to affect
 * rendering, a new name redraws the control. The static constructor gives every instance a 24×24
 * default size and a foreground inherited from its parent. All drawing happens in OnRender, which
 * scales the 24-unit grid to the control's smaller side.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FreeVideoConverter.Controls;

/// <summary>
/// Draws a Lucide icon by name as a 2-pixel round stroke in the inherited foreground, scaled from
/// Lucide's 24×24 grid. With no name set it shows the image glyph, which is what the output
/// settings dialog's resize placeholders rely on; an unknown name draws nothing.
/// </summary>
public sealed class LucideIcon : Control
{
    /// <summary>
    /// The "image" default applies only while the property is unset; setting it to null explicitly
    /// makes OnRender draw nothing.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(LucideIcon), new FrameworkPropertyMetadata("image", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Path data from lucide-static 1.62.0 (ISC licence, Copyright (c) Lucide Icons and
    /// Contributors), with circles, rectangles and lines written as paths.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new(StringComparer.Ordinal)
    {
        ["image"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2zM7 9a2 2 0 1 0 4 0a2 2 0 1 0 -4 0M21 15l-3.086 -3.086a2 2 0 0 0 -2.828 0L6 21",
        ["play"] = "M5 5a2 2 0 0 1 3.008 -1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z",
        ["pause"] = "M15 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1zM6 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z",
        ["plus"] = "M5 12h14M12 5v14",
        ["check"] = "M20 6 9 17l-5 -5",
        ["crop"] = "M6 2v14a2 2 0 0 0 2 2h14M18 22V8a2 2 0 0 0 -2 -2H2",
        ["volume-2"] = "M11 4.702a.705 .705 0 0 0 -1.203 -.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0 -1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997 .413l3.383 3.384A.705 .705 0 0 0 11 19.298zM16 9a5 5 0 0 1 0 6M19.364 18.364a9 9 0 0 0 0 -12.728",
        ["volume-x"] = "M11 4.702a.7 .7 0 0 0 -1.203 -.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0 -1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997 .413l3.383 3.384A.7 .7 0 0 0 11 19.298zM16.5 14.5l5 -5M16.5 9.5l5 5",
        ["rectangle-horizontal"] = "M4 6h16a2 2 0 0 1 2 2v8a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-8a2 2 0 0 1 2 -2z",
        ["rectangle-vertical"] = "M8 2h8a2 2 0 0 1 2 2v16a2 2 0 0 1 -2 2h-8a2 2 0 0 1 -2 -2v-16a2 2 0 0 1 2 -2z",
        ["film"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2zM7 3v18M3 7.5h4M3 12h18M3 16.5h4M17 3v18M17 7.5h4M17 16.5h4",
        ["file-video-camera"] = "M4 12V4a2 2 0 0 1 2 -2h8a2.4 2.4 0 0 1 1.706 .706l3.588 3.588A2.4 2.4 0 0 1 20 8v12a2 2 0 0 1 -2 2M14 2v5a1 1 0 0 0 1 1h5M10 17.843l3.033 -1.755a.64 .64 0 0 1 .967 .56v4.704a.65 .65 0 0 1 -.967 .56L10 20.157M4 16h5a1 1 0 0 1 1 1v4a1 1 0 0 1 -1 1h-5a1 1 0 0 1 -1 -1v-4a1 1 0 0 1 1 -1z",
        ["monitor-play"] = "M15.033 9.44a.647 .647 0 0 1 0 1.12l-4.065 2.352a.645 .645 0 0 1 -.968 -.56V7.648a.645 .645 0 0 1 .967 -.56zM12 17v4M8 21h8M4 3h16a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2z",
        ["clapperboard"] = "M12.296 3.464l3.02 3.956M20.2 6 3 11l-.9 -2.4c-.3 -1.1 .3 -2.2 1.3 -2.5l13.5 -4c1.1 -.3 2.2 .3 2.5 1.3zM3 11h18v8a2 2 0 0 1 -2 2H5a2 2 0 0 1 -2 -2zM6.18 5.276l3.1 3.899",
        ["disc-3"] = "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0M6 12c0 -1.7 .7 -3.2 1.8 -4.2M10 12a2 2 0 1 0 4 0a2 2 0 1 0 -4 0M18 12c0 1.7 -.7 3.2 -1.8 4.2",
        ["cpu"] = "M12 20v2M12 2v2M17 20v2M17 2v2M2 12h2M2 17h2M2 7h2M20 12h2M20 17h2M20 7h2M7 20v2M7 2v2M6 4h12a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-12a2 2 0 0 1 -2 -2v-12a2 2 0 0 1 2 -2zM9 8h6a1 1 0 0 1 1 1v6a1 1 0 0 1 -1 1h-6a1 1 0 0 1 -1 -1v-6a1 1 0 0 1 1 -1z",
        ["layers"] = "M12.83 2.18a2 2 0 0 0 -1.66 0L2.6 6.08a1 1 0 0 0 0 1.83l8.58 3.91a2 2 0 0 0 1.66 0l8.58 -3.9a1 1 0 0 0 0 -1.83zM2 12a1 1 0 0 0 .58 .91l8.6 3.91a2 2 0 0 0 1.65 0l8.58 -3.9A1 1 0 0 0 22 12M2 17a1 1 0 0 0 .58 .91l8.6 3.91a2 2 0 0 0 1.65 0l8.58 -3.9A1 1 0 0 0 22 17",
        ["globe"] = "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0 -20M2 12h20",
        ["smartphone"] = "M7 2h10a2 2 0 0 1 2 2v16a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-16a2 2 0 0 1 2 -2zM12 18h.01",
        ["apple"] = "M12 6.528V3a1 1 0 0 1 1 -1h0M18.237 21A15 15 0 0 0 22 11a6 6 0 0 0 -10 -4.472A6 6 0 0 0 2 11a15.1 15.1 0 0 0 3.763 10 3 3 0 0 0 3.648 .648 5.5 5.5 0 0 1 5.178 0A3 3 0 0 0 18.237 21",
        ["music"] = "M21 16V3a1 1 0 0 0 -1.28 -.96l-10 2.917a1 1 0 0 0 -.72 .96V19M15 16a3 3 0 1 0 6 0a3 3 0 1 0 -6 0M3 19a3 3 0 1 0 6 0a3 3 0 1 0 -6 0",
        ["music-2"] = "M19 6l-5.2 -3.9a.5 .5 0 0 0 -.8 .4V18M5 18a4 4 0 1 0 8 0a4 4 0 1 0 -8 0",
        ["audio-lines"] = "M2 10v3M6 6v11M10 3v18M14 8v7M18 5v13M22 10v3",
        ["audio-waveform"] = "M2 13a2 2 0 0 0 2 -2V7a2 2 0 0 1 4 0v13a2 2 0 0 0 4 0V4a2 2 0 0 1 4 0v13a2 2 0 0 0 4 0v-4a2 2 0 0 1 2 -2",
        ["image-play"] = "M15 15.003a1 1 0 0 1 1.517 -.859l4.997 2.997a1 1 0 0 1 0 1.718l-4.997 2.997a1 1 0 0 1 -1.517 -.86zM21 12.17V5a2 2 0 0 0 -2 -2H5a2 2 0 0 0 -2 2v14a2 2 0 0 0 2 2h6M6 21l5 -5M7 9a2 2 0 1 0 4 0a2 2 0 1 0 -4 0",
        ["tv-minimal-play"] = "M15.033 9.44a.647 .647 0 0 1 0 1.12l-4.065 2.352a.645 .645 0 0 1 -.968 -.56V7.648a.645 .645 0 0 1 .967 -.56zM7 21h10M4 3h16a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2z",
        ["gamepad-2"] = "M6 11L10 11M8 9L8 13M15 12L15.01 12M18 10L18.01 10M17.32 5H6.68a4 4 0 0 0 -3.978 3.59c-.006 .052 -.01 .101 -.017 .152C2.604 9.416 2 14.456 2 16a3 3 0 0 0 3 3c1 0 1.5 -.5 2 -1l1.414 -1.414A2 2 0 0 1 9.828 16h4.344a2 2 0 0 1 1.414 .586L17 18c.5 .5 1 1 2 1a3 3 0 0 0 3 -3c0 -1.545 -.604 -6.584 -.685 -7.258 -.007 -.05 -.011 -.1 -.017 -.151A4 4 0 0 0 17.32 5z",
    };

    static LucideIcon()
    {
        // Width and Height default to 24, so an icon placed without a size draws at scale 1, one
        // device-independent pixel per grid unit.
        WidthProperty.OverrideMetadata(typeof(LucideIcon), new FrameworkPropertyMetadata(24d));
        HeightProperty.OverrideMetadata(typeof(LucideIcon), new FrameworkPropertyMetadata(24d));
        // Inherits makes the icon take the foreground of the button or text it sits in, and
        // AffectsRender redraws it when that foreground changes; with nothing to inherit, it uses
        // the system control-text brush.
        ForegroundProperty.OverrideMetadata(typeof(LucideIcon), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    /// <summary>
    /// Used by code and bindings; the string names a key of Paths.
    /// </summary>
    public string? Icon { get => (string?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The lookup is ordinal and therefore case-sensitive, so "Play" finds nothing and the
        // control stays blank, just as an unknown name does.
        if (Icon is null || !Paths.TryGetValue(Icon, out var data)) return;
        // The string is parsed again on every render, because Paths holds only text, not geometry.
        var geometry = Geometry.Parse(data);
        // The smaller side sets the scale so the square grid is not distorted. For example, a
        // 48×32 control gives 32 / 24 ≈ 1.33, and the icon fills 32×32 at the top-left corner,
        // because no offset centres it.
        double scale = Math.Min(ActualWidth, ActualHeight) / 24;
        // Round caps and joins give open paths rounded ends and corners.
        var pen = new Pen(Foreground, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // The pen is drawn under this same transform, so the 2-unit stroke scales with the icon;
        // at 48×48 the lines are 4 pixels wide.
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        // A null brush leaves the shapes unfilled, so only outlines appear.
        drawingContext.DrawGeometry(null, pen, geometry);
        // Pop removes the scale so that later drawing in this context is not scaled.
        drawingContext.Pop();
    }
}
