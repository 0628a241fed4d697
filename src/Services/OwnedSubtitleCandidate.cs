using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>Whether a subtitle is drawn into the picture or added as a track the viewer can switch.</summary>
public enum SubtitleOutputMode { BurnIntoVideo, EmbeddedTrack }

/// <summary>
/// The subtitle the studio made, with the track settings chosen there. It owns its file: a result
/// the editor drops (cancel, another subtitle, closing) is deleted on Dispose, so studio files do
/// not pile up; once the editor keeps it, Detach hands the file over.
/// </summary>
public sealed class OwnedSubtitleCandidate(string candidatePath, SubtitleOutputMode mode, string language, string title, bool isDefault, bool isForced) : IDisposable
{
    private bool _owned = true;

    public string CandidatePath { get; } = candidatePath;
    public SubtitleOutputMode Mode { get; } = mode;
    public string Language { get; } = language;
    public string Title { get; } = title;
    public bool IsDefault { get; } = isDefault;
    public bool IsForced { get; } = isForced;

    /// <summary>The editor keeps the file; Dispose leaves it in place from now on.</summary>
    public void Detach() => _owned = false;

    public void Dispose()
    {
        if (!_owned) return;
        _owned = false;
        // Closing the editor must not fail over a file that is locked or already gone.
        try { File.Delete(CandidatePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
