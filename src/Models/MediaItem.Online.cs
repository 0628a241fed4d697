using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public sealed partial class MediaItem
{
    /// <summary>
    /// The saved request of an online input; projects store this, not the downloaded file.
    /// </summary>
    public OnlineInputSource? OnlineSource { get; set; }
    public bool IsOnlineSource => OnlineSource is not null;
    /// <summary>
    /// An online input has no file until its download; the file then stays for the session.
    /// </summary>
    public bool NeedsOnlineDownload => OnlineSource is not null && string.IsNullOrEmpty(FilePath);

    /// <summary>
    /// Copies what the probe of the downloaded file found into this queued item, keeping its title,
    /// identity and edits, so the queue and its dictionaries keep the same instance.
    /// </summary>
    internal void ApplyDownloadedMedia(MediaItem probed)
    {
        FilePath = probed.FilePath;
        FileSize = probed.FileSize;
        Duration = probed.Duration;
        HasVideo = probed.HasVideo;
        HasAudio = probed.HasAudio;
        Width = probed.Width;
        Height = probed.Height;
        FrameRate = probed.FrameRate;
        FrameRateRatio = probed.FrameRateRatio;
        VideoCodec = probed.VideoCodec;
        PixelFormat = probed.PixelFormat;
        HdrTransfer = probed.HdrTransfer;
        VideoTrackCount = probed.VideoTrackCount;
        AudioCodec = probed.AudioCodec;
        AudioBitrateKbps = probed.AudioBitrateKbps;
        AudioSampleRate = probed.AudioSampleRate;
        AudioChannels = probed.AudioChannels;
        AudioTrackCount = probed.AudioTrackCount;
        AudioTracks = probed.AudioTracks;
        SubtitleTrackCount = probed.SubtitleTrackCount;
        SubtitleTracks = probed.SubtitleTracks;
        AttachmentTrackCount = probed.AttachmentTrackCount;
        ChapterCount = probed.ChapterCount;
        Chapters = probed.Chapters;
        ThumbnailPath ??= probed.ThumbnailPath;
        // An empty name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }
}
