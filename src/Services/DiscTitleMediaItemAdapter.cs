using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Turns chosen disc titles into queue items. ffmpeg and the editor read one local file per item, so
/// each title is prepared into one in the cache: a DVD title's VOB ranges copied in order (cells are
/// whole 2048-byte packs, so the copy is a valid program stream), a Blu-ray playlist's clips joined
/// by ffmpeg without re-encoding. The file stays until its item is released.
/// </summary>
public sealed class DiscTitleMediaItemAdapter(FfmpegLocator locator) : IAsyncDisposable
{
    private readonly Dictionary<MediaItem, DiscTitlePreparationInfo> _prepared = [];

    public async Task<IReadOnlyList<MediaItem>> CreateMediaItemsAsync(
        IEnumerable<DiscSourceTitle> titles,
        IProgress<DiscTitlePreparationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        locator.EnsureAvailable();
        DiscSourceTitle[] chosen = titles.ToArray();
        var items = new List<MediaItem>(chosen.Length);
        try
        {
            for (int index = 0; index < chosen.Length; index++)
            {
                items.Add(await PrepareAsync(chosen[index],
                    (done, file) => progress?.Report(new DiscTitlePreparationProgress(100 * (index + done) / chosen.Length, "Preparing disc titles", file)),
                    cancellationToken).ConfigureAwait(false));
            }
        }
        catch
        {
            // The caller owns only the items it gets back, so those made before a failure or a
            // cancel are released here.
            foreach (var item in items) await ReleaseAsync(item).ConfigureAwait(false);
            throw;
        }
        return items;
    }

    /// <summary>
    /// Deletes the item's prepared file. It completes at once, because the window waits for it on
    /// the UI thread; items that are not prepared disc titles are left alone.
    /// </summary>
    public Task ReleaseAsync(MediaItem item)
    {
        DiscTitlePreparationInfo? preparation;
        lock (_prepared)
        {
            if (!_prepared.Remove(item, out preparation)) return Task.CompletedTask;
        }
        item.DiscTitles = [];
        item.PreparedInputPath = null;
        DeleteFolder(Path.GetDirectoryName(preparation.PreparedPath)!);
        return Task.CompletedTask;
    }

    public bool TryGetPreparationInfo(MediaItem item, [NotNullWhen(true)] out DiscTitlePreparationInfo? preparation)
    {
        lock (_prepared) return _prepared.TryGetValue(item, out preparation);
    }

    public async ValueTask DisposeAsync()
    {
        MediaItem[] items;
        lock (_prepared) items = [.. _prepared.Keys];
        foreach (var item in items) await ReleaseAsync(item).ConfigureAwait(false);
    }

    private async Task<MediaItem> PrepareAsync(DiscSourceTitle title, Action<double, string?> report, CancellationToken token)
    {
        bool bluRay = title.Id.StartsWith("bluray:", StringComparison.Ordinal);
        // DVD control files sit in VIDEO_TS and playlists in BDMV/PLAYLIST; the folder above those
        // carries the disc's name.
        string? discFolder = Path.GetDirectoryName(Path.GetDirectoryName(title.ControlFile ?? ""));
        if (bluRay) discFolder = Path.GetDirectoryName(discFolder);
        string discName = Path.GetFileName(discFolder) is { Length: > 0 } name ? name : "Disc";
        string folder = AppDataPaths.UnderProduct("Cache", "DiscTitles", Guid.NewGuid().ToString("N"));
        string fileName = string.Concat($"{discName} - {title.Name}".Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        string path = Path.Combine(folder, fileName + (bluRay ? ".m2ts" : ".vob"));
        Directory.CreateDirectory(folder);
        try
        {
            if (bluRay) await JoinClipsAsync(title, path, report, token).ConfigureAwait(false);
            else await CopyExtentsAsync(title, path, report, token).ConfigureAwait(false);
            MediaItem item = await new MediaProbeService(locator).ProbeAsync(path, token).ConfigureAwait(false);
            item.Title = $"{discName} - {title.Name}";
            // The same title of the same disc keeps one identity however often it is prepared, so a
            // project or a second import does not queue it twice.
            item.SourceIdentity = $"disc:{title.ControlFile}#{title.Id}";
            item.PreparedInputPath = path;
            item.DiscSource = title;
            item.DiscTitles = [title];
            // ffprobe finds no chapters or languages in a VOB; the disc's control data has them.
            item.Chapters.Clear();
            foreach (var chapter in title.Chapters) item.Chapters.Add(new MediaChapter { Title = chapter.Title, Start = chapter.Start, End = chapter.End });
            item.ChapterCount = title.Chapters.Count;
            Label(item.AudioTracks, title, DiscSourceTrackKind.Audio);
            Label(item.SubtitleTracks, title, DiscSourceTrackKind.Subtitle);
            lock (_prepared) _prepared[item] = new DiscTitlePreparationInfo(title, path);
            return item;
        }
        catch
        {
            DeleteFolder(folder);
            throw;
        }
    }

    private static async Task CopyExtentsAsync(DiscSourceTitle title, string path, Action<double, string?> report, CancellationToken token)
    {
        DiscSourceFileExtent[] extents = title.Segments.SelectMany(segment => segment.Extents).ToArray();
        long total = Math.Max(1, extents.Sum(extent => extent.ByteLength)), done = 0;
        var buffer = new byte[1 << 20];
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.Asynchronous);
        foreach (var extent in extents)
        {
            report((double)done / total, extent.FilePath);
            await using var input = new FileStream(extent.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
            input.Seek(extent.ByteOffset, SeekOrigin.Begin);
            for (long left = extent.ByteLength; left > 0;)
            {
                int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), token).ConfigureAwait(false);
                if (read == 0) throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, "A disc file is shorter than its title needs.", extent.FilePath);
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                left -= read;
                done += read;
            }
        }
    }

    /// <summary>
    /// The concat demuxer takes inpoint and outpoint as the clip's own timestamps, which is what the
    /// playlist's IN and OUT times are, so they go in unchanged.
    /// </summary>
    private async Task JoinClipsAsync(DiscSourceTitle title, string path, Action<double, string?> report, CancellationToken token)
    {
        var lines = new List<string> { "ffconcat version 1.0" };
        foreach (var segment in title.Segments)
        {
            lines.Add("file '" + segment.Extents[0].FilePath.Replace("'", "'\\''") + "'");
            lines.Add("inpoint " + segment.InPoint.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture));
            lines.Add("outpoint " + segment.OutPoint.TotalSeconds.ToString("0.######", CultureInfo.InvariantCulture));
        }
        string list = Path.ChangeExtension(path, ".ffconcat");
        await File.WriteAllLinesAsync(list, lines, token).ConfigureAwait(false);
        report(0, title.Segments[0].Extents[0].FilePath);
        var (exitCode, _, error) = await MediaProbeService.RunAsync(locator.FfmpegPath,
            ["-hide_banner", "-nostdin", "-loglevel", "error", "-f", "concat", "-safe", "0", "-i", list,
             "-map", "0:v?", "-map", "0:a?", "-map", "0:s?", "-c", "copy", "-f", "mpegts", "-mpegts_m2ts_mode", "1", "-y", path], token).ConfigureAwait(false);
        if (exitCode != 0) throw new IOException(LocalizationService.Current.Text("The Blu-ray title could not be prepared: {0}", error.Trim()));
    }

    /// <summary>
    /// Names the disc's own languages, default and forced flags on the probed tracks, in order.
    /// </summary>
    private static void Label(List<MediaTrackMetadata> tracks, DiscSourceTitle title, DiscSourceTrackKind kind)
    {
        DiscSourceTrack[] declared = title.Tracks.Where(track => track.Kind == kind).ToArray();
        for (int index = 0; index < Math.Min(tracks.Count, declared.Length); index++)
        {
            tracks[index] = tracks[index] with
            {
                Language = declared[index].Language ?? tracks[index].Language,
                IsDefault = declared[index].IsDefault,
                IsForced = declared[index].IsForced ?? tracks[index].IsForced,
                IsCommentary = declared[index].IsCommentary
            };
        }
    }

    private static void DeleteFolder(string folder)
    {
        try { Directory.Delete(folder, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
