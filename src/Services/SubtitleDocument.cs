using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public enum SubtitleFileFormat { SubRip, AdvancedSubStationAlpha }

/// <summary>
/// One timed text; the editor and the asset service change its times in place.
/// </summary>
public sealed class SubtitleCue
{
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public string Text { get; set; } = string.Empty;
    public string StyleName { get; set; } = "Default";
}

/// <summary>
/// A subtitle file in memory: its cues and the one style they are written with.
/// </summary>
public sealed class SubtitleDocument
{
    public SubtitleFileFormat Format { get; set; }
    public string? SourcePath { get; set; }
    public SubtitleStyle Style { get; set; } = new();
    public List<SubtitleCue> Cues { get; } = [];
}

/// <summary>
/// The checks a document passes after it is read and before it is written, so that a file that
/// does not load as subtitles is refused rather than burnt in or muxed.
/// </summary>
internal static class SubtitleFileServiceValidation
{
    private const int MaximumCues = 100_000;
    private const int MaximumCueLength = 10_000;

    public static void Validate(SubtitleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Style is null) throw new InvalidDataException("The subtitle style is missing.");
        if (document.Cues.Count > MaximumCues) throw new InvalidDataException("The subtitle file has too many cues.");
        foreach (var cue in document.Cues)
        {
            if (cue is null) throw new InvalidDataException("The subtitle file contains an empty cue.");
            if (cue.Start < TimeSpan.Zero || cue.End <= cue.Start) throw new InvalidDataException("A subtitle cue ends before it starts.");
            if (cue.Text is null || cue.Text.Length > MaximumCueLength || cue.Text.Contains('\0')) throw new InvalidDataException("A subtitle cue contains invalid text.");
        }
    }
}
