using System;

namespace FreeVideoConverter.Models;

/// <summary>Audio or subtitle stream that can be extracted without re-encoding the video.</summary>
public sealed record ExtractableStream(
    int StreamIndex,
    int TypeIndex,
    ExtractableStreamKind Kind,
    string Codec,
    string Language,
    string Title,
    bool IsDefault,
    bool IsForced,
    TimeSpan Duration)
{
    /// <summary>
    /// TypeIndex is zero-based, so the first audio track reads "Audio 1 · aac · eng"; the title is
    /// added only when not blank.
    /// </summary>
    public string DisplayName =>
        $"{Kind} {TypeIndex + 1} · {Codec} · {Language}{(string.IsNullOrWhiteSpace(Title) ? string.Empty : " · " + Title)}";

    /// <summary>
    /// Mutable so a picker can toggle it; record equality still compares it.
    /// </summary>
    public bool IsSelected { get; set; }
}
