using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Reads and writes .fvcproject files (the shapes in VideoProjectService.cs) and moves each item's
/// edits between the queue and the file. Plain JSON with no WPF, so projects load anywhere.
/// </summary>
public static class ProjectService
{
    private const int CurrentFormatVersion = 2;

    /// <summary>
    /// The autosaved copy of the open work, offered again after a crash.
    /// </summary>
    public static string RecoveryPath => AppDataPaths.UnderProduct("recovery.fvcproject");

    /// <summary>
    /// Refuses with InvalidDataException a damaged file and one written by a newer version, whose
    /// fields this version would silently drop on the next save.
    /// </summary>
    public static VideoProject Load(string path)
    {
        var project = JsonFileStore.Read<VideoProject>(path, 64 * 1024 * 1024);
        if (project.FormatVersion > CurrentFormatVersion)
            throw new InvalidDataException(LocalizationService.Current.Text("This project was saved by a newer version (format {0}).", project.FormatVersion));
        if (project.Items is null || project.Options is null || project.Items.Contains(null!))
            throw new InvalidDataException(LocalizationService.Current.Text("{0} is damaged and cannot be read.", Path.GetFileName(path)));
        return project;
    }

    /// <summary>
    /// Atomic, because the recovery copy is rewritten on every autosave tick.
    /// </summary>
    public static void Save(string path, VideoProject project) => JsonFileStore.Write(path, project);

    /// <summary>
    /// Copies every edit of the item. The result also keys the editor's preview cache, so the same
    /// item always gives the same result.
    /// </summary>
    public static VideoProjectItem CaptureItem(MediaItem item, DiscSourceTitle? discSource = null) => new()
    {
        FilePath = item.FilePath, OutputPath = item.OutputPath, IsIncluded = item.IsIncluded, OutputNameOverride = item.OutputNameOverride,
        DiscTitle = discSource is null ? null : new() { Title = discSource }, OnlineSource = item.OnlineSource,
        TrimStart = item.TrimStart, TrimEnd = item.TrimEnd, Rotation = item.Rotation,
        CropLeft = item.CropLeft, CropTop = item.CropTop, CropRight = item.CropRight, CropBottom = item.CropBottom,
        SubtitlePath = item.SubtitlePath, BurnSubtitles = item.BurnSubtitles, SubtitleLanguage = item.SubtitleLanguage,
        SubtitleTitle = item.SubtitleTitle, SubtitleDefault = item.SubtitleDefault, SubtitleForced = item.SubtitleForced,
        ProEditing = item.ProEditing, NormalizeAudio = item.NormalizeAudio, Deinterlace = item.Deinterlace, Detelecine = item.Detelecine,
        DenoiseStrength = item.DenoiseStrength, DebandStrength = item.DebandStrength, SharpenStrength = item.SharpenStrength,
        Brightness = item.Brightness, Contrast = item.Contrast, Saturation = item.Saturation, HueDegrees = item.HueDegrees, Gamma = item.Gamma,
        Grayscale = item.Grayscale, AudioGainDb = item.AudioGainDb, AudioNoiseReduction = item.AudioNoiseReduction, AudioCompressor = item.AudioCompressor,
        FadeInSeconds = item.FadeInSeconds, FadeOutSeconds = item.FadeOutSeconds,
        WatermarkPath = item.WatermarkPath, WatermarkPlacement = item.WatermarkPlacement, WatermarkX = item.WatermarkX, WatermarkY = item.WatermarkY,
        WatermarkScalePercent = item.WatermarkScalePercent, WatermarkOpacityPercent = item.WatermarkOpacityPercent,
        AudioTracks = item.AudioTracks.Select(Capture).ToList(),
        SubtitleTracks = item.SubtitleTracks.Select(Capture).ToList(),
        Segments = item.Segments.Select(segment => new VideoProjectSegment { Name = segment.Name, Start = segment.Start, End = segment.End }).ToList(),
        Chapters = item.Chapters.Select(chapter => new VideoProjectChapter { Title = chapter.Title, Start = chapter.Start, End = chapter.End, IsIncluded = chapter.IsIncluded }).ToList(),
        JobOptions = item.JobOptions
    };

    /// <summary>
    /// Puts saved edits back on a freshly probed item. Track choices apply by position to the
    /// tracks the source has now, so a saved track the file no longer has is not invented.
    /// </summary>
    public static void ApplyItem(MediaItem item, VideoProjectItem saved)
    {
        item.OutputPath = saved.OutputPath; item.IsIncluded = saved.IsIncluded; item.OutputNameOverride = saved.OutputNameOverride;
        item.TrimStart = saved.TrimStart; item.TrimEnd = saved.TrimEnd; item.Rotation = saved.Rotation;
        item.CropLeft = saved.CropLeft; item.CropTop = saved.CropTop; item.CropRight = saved.CropRight; item.CropBottom = saved.CropBottom;
        item.SubtitlePath = saved.SubtitlePath; item.BurnSubtitles = saved.BurnSubtitles; item.SubtitleLanguage = saved.SubtitleLanguage;
        item.SubtitleTitle = saved.SubtitleTitle; item.SubtitleDefault = saved.SubtitleDefault; item.SubtitleForced = saved.SubtitleForced;
        item.ProEditing = saved.ProEditing ?? new(); item.NormalizeAudio = saved.NormalizeAudio; item.Deinterlace = saved.Deinterlace; item.Detelecine = saved.Detelecine;
        item.DenoiseStrength = saved.DenoiseStrength; item.DebandStrength = saved.DebandStrength; item.SharpenStrength = saved.SharpenStrength;
        item.Brightness = saved.Brightness; item.Contrast = saved.Contrast; item.Saturation = saved.Saturation; item.HueDegrees = saved.HueDegrees; item.Gamma = saved.Gamma;
        item.Grayscale = saved.Grayscale; item.AudioGainDb = saved.AudioGainDb; item.AudioNoiseReduction = saved.AudioNoiseReduction; item.AudioCompressor = saved.AudioCompressor;
        item.FadeInSeconds = saved.FadeInSeconds; item.FadeOutSeconds = saved.FadeOutSeconds;
        item.WatermarkPath = saved.WatermarkPath; item.WatermarkPlacement = saved.WatermarkPlacement; item.WatermarkX = saved.WatermarkX; item.WatermarkY = saved.WatermarkY;
        item.WatermarkScalePercent = saved.WatermarkScalePercent; item.WatermarkOpacityPercent = saved.WatermarkOpacityPercent;
        Apply(item.AudioTracks, saved.AudioTracks);
        Apply(item.SubtitleTracks, saved.SubtitleTracks);
        item.Segments.Clear();
        foreach (var segment in saved.Segments) item.Segments.Add(new MediaSegment { Name = segment.Name, Start = segment.Start, End = segment.End });
        item.Chapters.Clear();
        foreach (var chapter in saved.Chapters) item.Chapters.Add(new MediaChapter { Title = chapter.Title, Start = chapter.Start, End = chapter.End, IsIncluded = chapter.IsIncluded });
        item.JobOptions = saved.JobOptions;
        item.NotifyEditSummary();
    }

    /// <summary>
    /// A saved online item comes back pending, with its edits, and downloads again when converted.
    /// </summary>
    public static MediaItem? RestoreOnlineItem(VideoProjectItem saved)
    {
        if (saved.OnlineSource is null) return null;
        var item = OnlineSourcePreparationService.CreateMediaItem(saved.OnlineSource);
        ApplyItem(item, saved);
        return item;
    }

    /// <summary>
    /// The saved title is prepared again as it was parsed, without scanning the disc.
    /// </summary>
    public static DiscSourceTitle RestoreDiscTitle(VideoProjectDiscTitle saved)
        => saved.Title ?? throw new InvalidDataException(LocalizationService.Current.Text("The saved disc title is incomplete."));

    private static VideoProjectTrack Capture(MediaTrackMetadata track) => new()
    {
        IsSelected = track.IsSelected, Language = track.Language, Title = track.Title, IsDefault = track.IsDefault, IsForced = track.IsForced,
        IsOriginal = track.IsOriginal, IsCommentary = track.IsCommentary, IsHearingImpaired = track.IsHearingImpaired, IsVisualImpaired = track.IsVisualImpaired
    };

    private static void Apply(List<MediaTrackMetadata> tracks, List<VideoProjectTrack> saved)
    {
        for (int index = 0; index < Math.Min(tracks.Count, saved.Count); index++)
        {
            var choice = saved[index];
            tracks[index] = tracks[index] with
            {
                IsSelected = choice.IsSelected, Language = choice.Language, Title = choice.Title, IsDefault = choice.IsDefault, IsForced = choice.IsForced,
                IsOriginal = choice.IsOriginal, IsCommentary = choice.IsCommentary, IsHearingImpaired = choice.IsHearingImpaired, IsVisualImpaired = choice.IsVisualImpaired
            };
        }
    }
}
