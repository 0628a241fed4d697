using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// One entry of yt-dlp's formats list. Its signed media address is never kept, since it is a
/// credential for a while.
/// </summary>
public sealed record OnlineFormatInfo
{
    public string FormatId { get; init; } = string.Empty;
    public string Extension { get; init; } = string.Empty;
    public string? VideoCodec { get; init; }
    public string? AudioCodec { get; init; }
    /// <summary>
    /// yt-dlp writes "none" for an absent stream; a missing codec, common for direct files, means
    /// the stream may be there, as yt-dlp itself assumes.
    /// </summary>
    public bool HasVideo => VideoCodec != "none";
    public bool HasAudio => AudioCodec != "none";
    public int? Height { get; init; }
    public double? Fps { get; init; }
}

/// <summary>
/// What yt-dlp -J says about a link. Formats keep yt-dlp's order, worst first, because selection
/// takes the last match.
/// </summary>
public sealed record OnlineMediaInfo(string Title, double? Duration, string? ThumbnailUrl,
    IReadOnlyList<OnlineFormatInfo> Formats, IReadOnlyList<string> Entries)
{
    internal static OnlineMediaInfo Parse(string json, string url)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var formats = Items(root, "formats").Select(Format).ToList();
        string? thumbnail = Text(root, "thumbnail") ?? Items(root, "thumbnails").Select(item => Text(item, "url")).LastOrDefault(value => value is not null);
        var entries = Items(root, "entries").Select(entry => Text(entry, "url") ?? Text(entry, "webpage_url")).OfType<string>().ToList();
        return new(Text(root, "title") ?? Text(root, "id") ?? url, Number(root, "duration"), thumbnail, formats, entries);
    }

    private static OnlineFormatInfo Format(JsonElement format) => new()
    {
        FormatId = Text(format, "format_id") ?? "",
        Extension = Text(format, "ext") ?? "",
        VideoCodec = Text(format, "vcodec"),
        AudioCodec = Text(format, "acodec"),
        Height = (int?)Number(format, "height"),
        Fps = Number(format, "fps")
    };

    private static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : [];

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? Number(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
}

/// <summary>
/// The saved request for one link, kept in project files: the link and what the user asked for,
/// not the formats found, because signed format addresses expire and are read again before the
/// download.
/// </summary>
public sealed class OnlineInputSource
{
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public double? Duration { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int? RequestedHeight { get; set; }
    public double? RequestedFps { get; set; }
    public string? RequestedVideoCodec { get; set; }
    /// <summary>
    /// "auto", "mp4", "webm" or "mkv", as OnlineSourceSelection reads it.
    /// </summary>
    public string? RequestedContainer { get; set; }
    public bool AudioOnly { get; set; }
    public string? RequestedAudioId { get; set; }
}

/// <summary>
/// A failed lookup or download. The log is redacted here, so no caller can show or store a
/// signed address or a token by mistake.
/// </summary>
public sealed class OnlineDownloadException(string message, string diagnosticLog) : Exception(message)
{
    public string DiagnosticLog { get; } = OnlineMediaService.RedactDiagnosticText(diagnosticLog);
}

/// <summary>
/// Message is an untranslated English key; speed and ETA are yt-dlp's own texts, such as
/// "2.1MiB/s" and "00:12", and null when it has none.
/// </summary>
public sealed record OnlineSourcePreparationProgress(MediaItem Item, double Percent, string Message, string? Speed, string? Eta);
