using System;

namespace FreeVideoConverter.Controls;

/// <summary>
/// Carries which kind of value changed, so a handler can tell range edits from position moves.
/// </summary>
public sealed class TimelineChangedEventArgs : EventArgs
{
    public TimelineChangedEventArgs(TimelineChangeKind kind)=>Kind=kind;
    public TimelineChangeKind Kind { get; }
}

/// <summary>
/// Range is a change of the trim handles; Position a move of the playhead.
/// </summary>
public enum TimelineChangeKind { Range, Position }
