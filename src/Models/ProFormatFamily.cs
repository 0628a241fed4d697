namespace FreeVideoConverter.Models;

/// <summary>
/// A presentation-only grouping for the Pro tab sidebar. Each family names a set of existing preset IDs
/// and supplies the chip label, badge, icon, and category used by the UI.
/// </summary>
public sealed record ProFormatFamily(string Label, string Badge, string Icon, string Category, string[] PresetIds);
