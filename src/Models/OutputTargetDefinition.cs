namespace FreeVideoConverter.Models;

/// <summary>
/// What a source must contain for an output tile to be offered.
/// </summary>
public enum OutputMediaRequirement { Video, Audio, Unavailable }

/// <summary>
/// One output tile. The badge may hold a line break, and the accent stays a hex string so this
/// record needs no WPF; tiles that omit the requirement need video.
/// </summary>
public sealed record OutputTargetDefinition(string Badge, string Caption, string? PresetId, string AccentColor, string Description, OutputMediaRequirement Requirement = OutputMediaRequirement.Video);

/// <summary>
/// A tile as shown: its definition, its translated label and whether the current queue allows it.
/// </summary>
public sealed class OutputTargetViewModel
{
    public required OutputTargetDefinition Definition { get; init; }
    public string Label { get; init; } = string.Empty;
    public bool IsEnabled { get; set; }
}
