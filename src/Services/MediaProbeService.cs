/*
 * Turns one media file into a MediaItem. ProbeAsync checks that the tools and the file exist, then
 * runs ffprobe for a JSON report of the format, streams and chapters and parses it through small
 * helpers that give empty, null, 0, false or zero for a missing or wrongly typed property. The
 * first video stream and the first audio stream fill the item's own fields, while each audio and
 * subtitle stream adds a track. A thumbnail is made last, because its seek point depends on the
 * final duration. RunAsync is the shared process runner that the other services here also call.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Reads a file's streams with ffprobe into a new MediaItem and makes its thumbnail.
/// </summary>
public sealed class MediaProbeService(FfmpegLocator locator)
{
    /// <summary>
    /// Files with these extensions get a zero duration after probing. ".gif" is supported but not
    /// listed, so a GIF keeps whatever duration ffprobe reports.
    /// </summary>
    private static readonly string[] StillImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff"];

    /// <summary>
    /// The extensions the file dialogs offer, with the dot.
    /// </summary>
    public static IReadOnlySet<string> SupportedExtensions { get; } = new HashSet<string>(
    [
        ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".webm", ".mpg", ".mpeg", ".m2ts", ".mts", ".ts", ".vob", ".flv", ".3gp",
        ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma", ".aiff", ".ac3",
        ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff", ".gif"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Throws FileNotFoundException for a missing file, and InvalidDataException when ffprobe
    /// fails, prints nothing, or finds neither audio nor video.
    /// </summary>
    public async Task<MediaItem> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        locator.EnsureAvailable();
        // The full path serves as both FilePath and SourceIdentity, so a relative and an absolute
        // spelling of the same file get one identity.
        string fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists) throw new FileNotFoundException(LocalizationService.Current.Text("The file does not exist."), fullPath);

        var (exitCode, output, error) = await RunAsync(locator.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", fullPath], cancellationToken);
        if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
            throw new InvalidDataException(LocalizationService.Current.Text("The file could not be read as media: {0}", error.Trim()));

        using var json = JsonDocument.Parse(output);
        var root = json.RootElement;
        var item = new MediaItem
        {
            FilePath = fullPath,
            Title = Path.GetFileNameWithoutExtension(fullPath),
            SourceIdentity = fullPath,
            FileSize = file.Length
        };
        // The container's duration wins. A stream's duration is read only while this is still
        // zero, which Seconds returns for a missing, non-numeric, non-finite or non-positive
        // value.
        if (root.TryGetProperty("format", out var format)) item.Duration = Seconds(format, "duration");

        foreach (var stream in Array(root, "streams"))
        {
            string type = Text(stream, "codec_type") ?? "";
            var disposition = stream.TryGetProperty("disposition", out var flags) ? flags : default;
            // Cover art is reported as a video stream with attached_pic set. Skipping it keeps
            // such an audio file audio-only, so it gets no video count and no thumbnail.
            if (type == "video" && Flag(disposition, "attached_pic")) continue;
            switch (type)
            {
                case "video":
                    item.VideoTrackCount++;
                    // VideoTrackCount counts every video stream, but only the first one sets the
                    // item's video fields, because HasVideo is set after this check.
                    if (item.HasVideo) break;
                    item.HasVideo = true;
                    item.VideoCodec = Text(stream, "codec_name") ?? "";
                    item.Width = Number(stream, "width");
                    item.Height = Number(stream, "height");
                    item.PixelFormat = Text(stream, "pix_fmt");
                    item.HdrTransfer = Text(stream, "color_transfer");
                    // The average rate is preferred. The raw r_frame_rate is used only when the
                    // average does not parse.
                    string? ratio = new[] { Text(stream, "avg_frame_rate"), Text(stream, "r_frame_rate") }
                        .FirstOrDefault(value => FrameRateValue.TryParse(value, out _));
                    if (ratio is not null && FrameRateValue.TryParse(ratio, out var rate))
                    {
                        item.FrameRateRatio = ratio;
                        item.FrameRate = rate.FramesPerSecond;
                    }
                    if (item.Duration <= TimeSpan.Zero) item.Duration = Seconds(stream, "duration");
                    break;
                case "audio":
                    item.AudioTrackCount++;
                    // Every audio stream adds a track in stream order, including those after the
                    // first; only the first sets the item's codec, bitrate and format fields.
                    item.AudioTracks.Add(Track(stream, disposition));
                    if (item.HasAudio) break;
                    item.HasAudio = true;
                    item.AudioCodec = Text(stream, "codec_name") ?? "";
                    // ffprobe gives bit_rate as a string, which Number also parses. For example,
                    // "192000" becomes 192 through integer division, and a missing rate gives 0.
                    item.AudioBitrateKbps = Number(stream, "bit_rate") / 1000;
                    item.AudioSampleRate = Number(stream, "sample_rate");
                    item.AudioChannels = Number(stream, "channels");
                    if (item.Duration <= TimeSpan.Zero) item.Duration = Seconds(stream, "duration");
                    break;
                case "subtitle":
                    item.SubtitleTrackCount++;
                    item.SubtitleTracks.Add(Track(stream, disposition));
                    break;
                case "attachment":
                    item.AttachmentTrackCount++;
                    break;
            }
        }
        if (!item.HasVideo && !item.HasAudio)
            throw new InvalidDataException(LocalizationService.Current.Text("The file contains no audio or video."));
        // A still image is video with no length of its own.
        if (StillImageExtensions.Contains(Path.GetExtension(fullPath), StringComparer.OrdinalIgnoreCase)) item.Duration = TimeSpan.Zero;

        foreach (var chapter in Array(root, "chapters"))
        {
            // ChapterCount and Chapters grow together, one per chapter entry.
            item.ChapterCount++;
            item.Chapters.Add(new MediaChapter
            {
                Title = chapter.TryGetProperty("tags", out var tags) ? Text(tags, "title") ?? "" : "",
                Start = Seconds(chapter, "start_time"),
                End = Seconds(chapter, "end_time")
            });
        }

        // Only items with video get a thumbnail.
        if (item.HasVideo) item.ThumbnailPath = await CreateThumbnailAsync(item, cancellationToken);
        return item;
    }

    /// <summary>
    /// A small JPEG of a frame near the start, kept in the cache under a name made from the path,
    /// size and time of the file. A failure leaves the item without a thumbnail.
    /// </summary>
    private async Task<string?> CreateThumbnailAsync(MediaItem item, CancellationToken cancellationToken)
    {
        var info = new FileInfo(item.FilePath);
        // The key is the first 32 hex characters of a SHA-256 over path, length and write time. A
        // file that changes size or write time therefore gets a new name and never reuses a stale
        // image.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}")))[..32];
        string directory = AppDataPaths.UnderProduct("Cache", "Thumbnails");
        string path = Path.Combine(directory, key + ".jpg");
        // A cached image is returned without running ffmpeg.
        if (File.Exists(path)) return path;
        try
        {
            Directory.CreateDirectory(directory);
            // The seek is a third of the duration, capped at 1 second. A 2 s clip seeks to 0.667
            // s, a 60 s clip to 1 s, and a zero-length still image to 0.
            double seek = item.Duration > TimeSpan.Zero ? Math.Min(1, item.Duration.TotalSeconds / 3) : 0;
            var (exitCode, _, _) = await RunAsync(locator.FfmpegPath,
                ["-hide_banner", "-nostdin", "-loglevel", "error", "-ss", seek.ToString("0.###", CultureInfo.InvariantCulture), "-i", item.FilePath,
                 "-frames:v", "1", "-vf", "scale=320:-2", "-y", path], cancellationToken);
            // A failed run or a missing output file leaves the item without a thumbnail instead of
            // throwing.
            return exitCode == 0 && File.Exists(path) ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    private static MediaTrackMetadata Track(JsonElement stream, JsonElement disposition)
    {
        var tags = stream.TryGetProperty("tags", out var value) ? value : default;
        return new MediaTrackMetadata(Text(tags, "language"), Text(tags, "title"), true,
            Flag(disposition, "default"), Flag(disposition, "forced"), Flag(disposition, "original"), Flag(disposition, "comment"),
            Flag(disposition, "hearing_impaired"), Flag(disposition, "visual_impaired"))
        { Codec = Text(stream, "codec_name") };
    }

    /// <summary>
    /// Runs a tool with both pipes drained; cancelling kills its process tree.
    /// </summary>
    internal static async Task<(int ExitCode, string Output, string Error)> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + Path.GetFileName(fileName) + ".");
        // Killing the whole tree also stops child processes. Errors are swallowed because the
        // process may already have exited.
        using var cancel = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
        // Both pipes are drained at the same time, before the wait. A tool that fills one pipe
        // cannot then block while the other is being read.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.WaitForExitAsync(CancellationToken.None);
        // When cancellation was requested, this throws even if the killed process has already
        // exited, so callers never treat a killed run's exit code as a result.
        cancellationToken.ThrowIfCancellationRequested();
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// A missing property or a non-array value gives an empty sequence, so a report without
    /// "chapters" simply adds none.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A JSON number must fit Int32 exactly; a value such as 23.976 gives 0. A string is parsed as
    /// an invariant integer.
    /// </summary>
    private static int Number(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
           && (value.ValueKind == JsonValueKind.Number ? value.TryGetInt32(out int number) : int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            ? number : 0;

    /// <summary>
    /// A stream without a disposition passes default(JsonElement), whose kind is Undefined, so
    /// every flag reads false.
    /// </summary>
    private static bool Flag(JsonElement disposition, string name)
        => disposition.ValueKind == JsonValueKind.Object && disposition.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.GetInt32() != 0;

    /// <summary>
    /// Values such as "N/A", negative numbers or infinity all come back as TimeSpan.Zero.
    /// </summary>
    private static TimeSpan Seconds(JsonElement element, string name)
        => double.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && double.IsFinite(seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
}
