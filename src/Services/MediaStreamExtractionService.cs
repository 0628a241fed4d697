/*
 * Lists a media file's audio and subtitle streams with ffprobe and copies one chosen stream into
 * its own file with ffmpeg. ExtractAsync depends on the ExtractableStream values that ListAsync
 * builds, since it reads their stream index, per-kind number, codec and language. The private
 * helpers read the JSON tolerantly and give an empty string, false or zero when a field is missing
 * or has the wrong type.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Lists a file's audio and subtitle streams and copies chosen ones into files of their own,
/// without re-encoding (timed-text MP4 subtitles become SubRip, which no other container holds).
/// </summary>
public sealed class MediaStreamExtractionService(FfmpegLocator locator)
{
    /// <summary>
    /// Each stream keeps ffprobe's absolute index for mapping and gets a zero-based number within
    /// its kind for naming.
    /// </summary>
    public async Task<IReadOnlyList<ExtractableStream>> ListAsync(string path, CancellationToken cancellationToken)
    {
        locator.EnsureAvailable();
        var (exitCode, output, error) = await MediaProbeService.RunAsync(locator.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_streams", "-show_format", path], cancellationToken);
        if (exitCode != 0) throw new InvalidDataException(LocalizationService.Current.Text("The file could not be read as media: {0}", error.Trim()));
        using var json = JsonDocument.Parse(output);
        var root = json.RootElement;
        // The container's duration is the fallback for streams that report none; it is zero when
        // the format block is missing.
        double fileSeconds = root.TryGetProperty("format", out var format) ? Seconds(format) : 0;
        var streams = new List<ExtractableStream>();
        // Separate counters per kind: for streams video, audio, subtitle, audio, the audio streams
        // get 0 and 1 and the subtitle gets 0.
        int audio = 0, subtitle = 0;
        foreach (var stream in root.GetProperty("streams").EnumerateArray())
        {
            string type = String(stream, "codec_type");
            if (type is not ("audio" or "subtitle")) continue;
            var kind = type == "audio" ? ExtractableStreamKind.Audio : ExtractableStreamKind.Subtitle;
            // A default JsonElement is not an object, so String and Flag return "" and false for a
            // stream without tags or disposition.
            var tags = stream.TryGetProperty("tags", out var t) ? t : default;
            var disposition = stream.TryGetProperty("disposition", out var d) ? d : default;
            double seconds = Seconds(stream);
            streams.Add(new ExtractableStream(stream.GetProperty("index").GetInt32(), kind == ExtractableStreamKind.Audio ? audio++ : subtitle++, kind,
                String(stream, "codec_name"), String(tags, "language") is { Length: > 0 } language ? language : "und", String(tags, "title"),
                Flag(disposition, "default"), Flag(disposition, "forced"), TimeSpan.FromSeconds(seconds > 0 ? seconds : fileSeconds)));
        }
        return streams;
    }

    /// <summary>
    /// Writes one stream into the folder under a free name made from the source name, the kind and
    /// the language; returns the file's path.
    /// </summary>
    public async Task<string> ExtractAsync(string sourcePath, ExtractableStream stream, string folder, CancellationToken cancellationToken)
    {
        locator.EnsureAvailable();
        Directory.CreateDirectory(folder);
        // For "movie.mkv" and a second audio stream tagged "eng", the stem is "movie.audio2.eng",
        // because the number is one-based.
        string stem = $"{Path.GetFileNameWithoutExtension(sourcePath)}.{stream.Kind.ToString().ToLowerInvariant()}{stream.TypeIndex + 1}.{stream.Language}";
        string target = Path.Combine(folder, stem + Extension(stream));
        // A taken name moves on to "movie.audio2.eng (2).m4a", then "(3)", until a free name is
        // found.
        for (int number = 2; File.Exists(target); number++) target = Path.Combine(folder, $"{stem} ({number}){Extension(stream)}");
        // Only mov_text is converted, to SubRip; every other codec is copied unchanged.
        string codec = stream.Codec == "mov_text" ? "srt" : "copy";
        // "-n" makes ffmpeg refuse to overwrite an existing file, and "0:N" selects the stream by
        // its absolute index.
        var (exitCode, _, error) = await MediaProbeService.RunAsync(locator.FfmpegPath,
            ["-hide_banner", "-nostdin", "-loglevel", "error", "-i", sourcePath, "-map", "0:" + stream.StreamIndex.ToString(CultureInfo.InvariantCulture),
             "-c", codec, "-n", target], cancellationToken);
        if (exitCode != 0)
        {
            // Removes any partial output before the error is reported.
            File.Delete(target);
            throw new InvalidOperationException(LocalizationService.Current.Text("The stream could not be extracted: {0}", error.Trim()));
        }
        return target;
    }

    /// <summary>
    /// The "pcm_" guard catches every PCM variant. Codecs not listed fall back to Matroska audio
    /// (.mka) or Matroska subtitle (.mks) files.
    /// </summary>
    private static string Extension(ExtractableStream stream) => stream.Codec switch
    {
        "aac" => ".m4a",
        "mp3" => ".mp3",
        "ac3" => ".ac3",
        "eac3" => ".eac3",
        "dts" => ".dts",
        "flac" => ".flac",
        "opus" => ".opus",
        "vorbis" => ".ogg",
        _ when stream.Codec.StartsWith("pcm_", StringComparison.Ordinal) => ".wav",
        "subrip" or "mov_text" => ".srt",
        "ass" or "ssa" => ".ass",
        "webvtt" => ".vtt",
        "hdmv_pgs_subtitle" => ".sup",
        _ => stream.Kind == ExtractableStreamKind.Subtitle ? ".mks" : ".mka"
    };

    private static string String(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// ffprobe writes disposition flags as numbers, so any nonzero value counts as set.
    /// </summary>
    private static bool Flag(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.GetInt32() != 0;

    /// <summary>
    /// ffprobe writes duration as a string, so it is parsed with the invariant culture; a missing
    /// or unparseable value gives zero.
    /// </summary>
    private static double Seconds(JsonElement element)
        => double.TryParse(String(element, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ? seconds : 0;
}
