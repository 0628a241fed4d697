namespace FreeVideoConverter.Services;

/// <summary>
/// Why a disc folder could not be read; the window picks its message by the code.
/// </summary>
public enum DiscSourceErrorCode
{
    MissingControlFile,
    InvalidControlFile,
    NoTitles,
    MissingMedia,
    ProtectedSource,
    UnsupportedSource,
    UnsafePath
}

/// <summary>
/// A disc folder that cannot be imported. Message is an English key that the window translates.
/// </summary>
public sealed class DiscSourceException : Exception
{
    public DiscSourceException(DiscSourceErrorCode code, string message, string? sourcePath)
        : this(code, message, sourcePath, null)
    {
    }

    public DiscSourceException(DiscSourceErrorCode code, string message, string? sourcePath, Exception? innerException)
        : base(message, innerException)
    {
        Code = code;
        SourcePath = sourcePath;
    }

    public DiscSourceErrorCode Code { get; }
    public string? SourcePath { get; }
}

public enum DiscSourceTrackKind
{
    Video,
    Audio,
    Subtitle
}

/// <summary>
/// A byte range of one disc file; a title's file is these ranges read in order.
/// </summary>
public sealed record DiscSourceFileExtent(string FilePath, long ByteOffset, long ByteLength);

/// <summary>
/// One DVD cell or Blu-ray PlayItem. DVD in and out points are relative to the cell; Blu-ray ones are
/// the clip's own 45 kHz presentation times, which are absolute. ConnectionCondition is true for a
/// seamless join to the segment before.
/// </summary>
public sealed record DiscSourceSegment(
    int Index,
    string SourceId,
    IReadOnlyList<DiscSourceFileExtent> Extents,
    TimeSpan InPoint,
    TimeSpan OutPoint,
    TimeSpan Duration,
    long? FirstSector = null,
    long? LastSector = null,
    bool ConnectionCondition = false,
    int Angle = 1);

public sealed record DiscSourceChapter(int Number, string Title, TimeSpan Start, TimeSpan End);

/// <summary>
/// A stream that the disc's control data declares. StreamId is the DVD MPEG-PS stream id or the
/// Blu-ray PID; IsForced is null where the disc does not say.
/// </summary>
public sealed record DiscSourceTrack(
    DiscSourceTrackKind Kind,
    int LogicalIndex,
    int? StreamId,
    string? Codec,
    string? Language,
    bool IsDefault,
    bool? IsForced,
    bool IsCommentary = false,
    int? Channels = null,
    int? SampleRate = null);

/// <summary>
/// A DVD title or Blu-ray playlist. The constructor's parameter names are those the parsers pass
/// by name, and the ones System.Text.Json matches when a saved project is read again.
/// </summary>
public sealed class DiscSourceTitle
{
    public DiscSourceTitle(
        string id,
        int number,
        string name,
        TimeSpan duration,
        IReadOnlyList<DiscSourceSegment> segments,
        IReadOnlyList<DiscSourceChapter> chapters,
        IReadOnlyList<DiscSourceTrack> tracks,
        bool isMainTitle = false,
        string? controlFile = null,
        int angleCount = 1)
    {
        Id = id;
        Number = number;
        Name = name;
        Duration = duration;
        Segments = segments;
        Chapters = chapters;
        Tracks = tracks;
        IsMainTitle = isMainTitle;
        ControlFile = controlFile;
        AngleCount = angleCount;
    }

    /// <summary>
    /// "dvd:vts01:tt01:global01" or "bluray:mpls:00800".
    /// </summary>
    public string Id { get; }
    public int Number { get; }
    public string Name { get; }
    public TimeSpan Duration { get; }
    public IReadOnlyList<DiscSourceSegment> Segments { get; }
    public IReadOnlyList<DiscSourceChapter> Chapters { get; }
    public IReadOnlyList<DiscSourceTrack> Tracks { get; }
    public bool IsMainTitle { get; internal set; }
    /// <summary>
    /// The VTS IFO or MPLS file the title was read from.
    /// </summary>
    public string? ControlFile { get; }
    public int AngleCount { get; }
}

/// <summary>
/// A title that the scan left out, with the English reason shown in the title picker.
/// </summary>
public sealed record DiscSourceFilteredTitle(string Source, string Reason, TimeSpan Duration);

public sealed record DiscSourceParserResult(
    IReadOnlyList<DiscSourceTitle> Titles,
    IReadOnlyList<DiscSourceFilteredTitle> FilteredTitles,
    IReadOnlyList<string> Warnings);

/// <summary>
/// What a scan lists. Menus and trailers are short and discs repeat titles under other numbers, so
/// both are left out unless asked for; Blu-ray playlist names run 00000-01999, which bounds the
/// playlists read.
/// </summary>
public sealed record DiscSourceScanOptions
{
    public bool IncludeShortTitles { get; init; }
    public TimeSpan MinimumTitleDuration { get; init; } = TimeSpan.FromSeconds(60);
    public bool IncludeDuplicateTitles { get; init; }
    public int PreferredAngle { get; init; } = 1;
    public int MaximumPlaylists { get; init; } = 2000;
}

/// <summary>
/// Scan progress. Stage is an English key; CurrentFile is the control file being read.
/// </summary>
public sealed record DiscSourceProgress(double Percent, string Stage, string? CurrentFile, int Completed, int Total);

/// <summary>
/// Passes the parsers' reports on to the window, clamped to 0-100 and never going back, so that a
/// stage that restarts its count cannot make the bar jump backwards.
/// </summary>
internal sealed class DiscSourceProgressReporter(IProgress<DiscSourceProgress>? progress)
{
    private double _percent;

    public void Report(double percent, string stage, string? currentFile, int completed, int total)
    {
        _percent = Math.Max(_percent, Math.Clamp(percent, 0, 100));
        progress?.Report(new DiscSourceProgress(_percent, stage, currentFile, completed, total));
    }
}

/// <summary>
/// What the title picker shows: the titles of the VIDEO_TS or BDMV folder at Root, those left out,
/// and the warnings about damaged titles that were skipped.
/// </summary>
public sealed record DiscSourceScanResult(
    string Root,
    bool IsBluRay,
    IReadOnlyList<DiscSourceTitle> Titles,
    IReadOnlyList<DiscSourceFilteredTitle> FilteredTitles,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Progress of preparing titles. Stage is an English key; CurrentFile is the disc file being read.
/// </summary>
public sealed record DiscTitlePreparationProgress(double Percent, string Stage, string? CurrentFile);

/// <summary>
/// The title a queue item was prepared from and the file made for it.
/// </summary>
public sealed record DiscTitlePreparationInfo(DiscSourceTitle Source, string PreparedPath);

/// <summary>
/// A disc title as a project saves it: the whole parsed title, so that opening the project prepares
/// it again without scanning the disc.
/// </summary>
public sealed class VideoProjectDiscTitle
{
    public DiscSourceTitle? Title { get; set; }
}
