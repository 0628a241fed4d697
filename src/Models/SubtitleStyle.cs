using System.Globalization;
using System.Text.RegularExpressions;

namespace FreeVideoConverter.Models;

/// <summary>
/// How subtitles look when they are burnt in or written as ASS. Colours are "#RRGGBB" strings so
/// that the record stays free of WPF and saves as plain JSON.
/// </summary>
public sealed record SubtitleStyle
{
    public string FontFamily { get; init; } = "Arial";
    public double FontSize { get; init; } = 42;
    public string PrimaryColor { get; init; } = "#FFFFFF";
    public string OutlineColor { get; init; } = "#000000";
    public double OutlineWidth { get; init; } = 2;
    public double ShadowDepth { get; init; } = 1;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public SubtitlePosition Position { get; init; } = SubtitlePosition.BottomCenter;
    public int MarginHorizontal { get; init; } = 24;
    public int MarginVertical { get; init; } = 28;

    /// <summary>
    /// A copy with values that every writer can use: upper-case "#RRGGBB" colours (an invalid one
    /// gets the default), a font name, finite sizes in sane ranges and a defined position.
    /// </summary>
    public SubtitleStyle Normalize() => this with
    {
        FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? "Arial" : FontFamily.Trim(),
        FontSize = Clamp(FontSize, 6, 240, 42),
        PrimaryColor = Color(PrimaryColor, "#FFFFFF"),
        OutlineColor = Color(OutlineColor, "#000000"),
        OutlineWidth = Clamp(OutlineWidth, 0, 20, 2),
        ShadowDepth = Clamp(ShadowDepth, 0, 20, 1),
        Position = Enum.IsDefined(Position) ? Position : SubtitlePosition.BottomCenter,
        MarginHorizontal = Math.Max(0, MarginHorizontal),
        MarginVertical = Math.Max(0, MarginVertical)
    };

    private static double Clamp(double value, double minimum, double maximum, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;

    private static string Color(string? value, string fallback)
        => value is not null && Regex.IsMatch(value.Trim(), "^#[0-9A-Fa-f]{6}$") ? value.Trim().ToUpper(CultureInfo.InvariantCulture) : fallback;
}
