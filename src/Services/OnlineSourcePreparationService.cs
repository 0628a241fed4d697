using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Turns saved online requests into queue items and downloads them when conversion starts, so a
/// link costs nothing until it is converted.
/// </summary>
public sealed class OnlineSourcePreparationService(FfmpegLocator locator)
{
    private const long MaximumThumbnail = 5 * 1024 * 1024;
    private readonly OnlineMediaService _online = new(locator);

    /// <summary>
    /// Raised on a background thread.
    /// </summary>
    public event EventHandler<OnlineSourcePreparationProgress>? ProgressChanged;

    /// <summary>
    /// A pending item with no local file yet. Its identity is a hash of the link and the request,
    /// lower-case so the window's case-insensitive set cannot merge two video ids that differ only
    /// in case, and it never changes after the download. Until then it says what the link gives, a
    /// video unless only audio was asked for, so the output checks accept it; the probe corrects it.
    /// </summary>
    public static MediaItem CreateMediaItem(OnlineInputSource source)
    {
        string request = string.Join('\n', source.Url.Trim(), source.RequestedHeight, source.RequestedFps, source.RequestedVideoCodec,
            source.RequestedContainer, source.AudioOnly, source.RequestedAudioId);
        return new MediaItem
        {
            OnlineSource = source,
            Title = string.IsNullOrWhiteSpace(source.Title) ? LocalizationService.Current.Text("Online video") : source.Title.Trim(),
            SourceIdentity = "online:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request))),
            HasVideo = !source.AudioOnly,
            HasAudio = true,
            Duration = source.Duration is > 0 and < 1e9 ? TimeSpan.FromSeconds(source.Duration.Value) : TimeSpan.Zero
        };
    }

    /// <summary>
    /// Returns at once for local, disc and already downloaded items. Otherwise reads the link
    /// again, since format addresses expire, selects the requested formats, downloads them and
    /// probes the file into this same item on the caller's context, because the queue shows it.
    /// </summary>
    public async Task PrepareAsync(MediaItem item, CancellationToken cancellationToken)
    {
        if (item.OnlineSource is not { } source || !item.NeedsOnlineDownload) return;
        Report(item, 0, "Reading online source", null, null);
        var info = await _online.GetInfoAsync(source.Url, cancellationToken);
        var video = source.AudioOnly ? null
            : OnlineSourceSelection.SelectVideo(info, source.RequestedHeight, source.RequestedFps, source.RequestedVideoCodec, source.RequestedContainer);
        var audio = OnlineSourceSelection.SelectAudio(info, video, source.AudioOnly, source.RequestedAudioId, source.RequestedContainer);
        if (source.AudioOnly ? audio is null : video is null)
            throw new OnlineDownloadException(LocalizationService.Current.Text("The source no longer offers the requested quality. Add the link again to choose another."),
                string.Join(Environment.NewLine, info.Formats.Select(format => $"{format.FormatId} {format.Extension} {format.Height} {format.Fps} {format.VideoCodec} {format.AudioCodec}")));
        string path = await _online.DownloadAsync(source.Url, video?.FormatId, audio?.FormatId,
            OnlineSourceSelection.EffectiveContainer(video, audio, source.RequestedContainer),
            (percent, message, speed, eta) => Report(item, percent, message, speed, eta), cancellationToken);
        var probed = await new MediaProbeService(locator).ProbeAsync(path, cancellationToken);
        item.ApplyDownloadedMedia(probed);
    }

    /// <summary>
    /// The link's preview image in the thumbnail cache, or null. An item restored from a project
    /// has no image address yet, so the link is read first.
    /// </summary>
    public async Task<string?> LoadThumbnailAsync(MediaItem item, CancellationToken cancellationToken)
    {
        if (item.OnlineSource is not { } source) return null;
        source.ThumbnailUrl ??= (await _online.GetInfoAsync(source.Url, cancellationToken)).ThumbnailUrl;
        if (!Uri.TryCreate(source.ThumbnailUrl, UriKind.Absolute, out var address) || address.Scheme is not ("https" or "http")) return null;
        string path = AppDataPaths.UnderProduct("Cache", "Thumbnails", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(address.AbsoluteUri))) + ".img");
        if (File.Exists(path)) return path;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = MaximumThumbnail };
        using var response = await client.GetAsync(address, cancellationToken);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true) return null;
        byte[] data = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, data, cancellationToken);
        return path;
    }

    private void Report(MediaItem item, double percent, string message, string? speed, string? eta)
        => ProgressChanged?.Invoke(this, new OnlineSourcePreparationProgress(item, percent, message, speed, eta));
}
