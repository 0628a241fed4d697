/*
 * Checks MediaProbeService on generated files. A two-track MKV must yield size, codecs, frame
 * rate, per-track language, title and commentary flag, file identity, size and a thumbnail. A text
 * file with a media extension raises InvalidDataException, while a missing path raises
 * FileNotFoundException. A single PNG frame counts as video with zero duration.
 */
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class ProbeTests
{
    [Fact]
    public async Task ProbeReadsStreamsAndTracks()
    {
        using var media = new TestMedia();
        // Track 0 is tagged English. Track 1 is tagged German, titled "Commentary" and given the
        // comment disposition, which the probe must report as IsCommentary.
        string clip = media.Clip("two-audio.mkv", 3, audioTracks: 2, extra: ["-c:v", "libx264", "-c:a", "aac", "-metadata:s:a:0", "language=eng", "-metadata:s:a:1", "language=deu", "-metadata:s:a:1", "title=Commentary", "-disposition:a:1", "comment"]);
        var item = await new MediaProbeService(new FfmpegLocator()).ProbeAsync(clip, CancellationToken.None);
        // The 2.9–3.2 s range allows for container rounding around the 3-second clip.
        Assert.InRange(item.Duration.TotalSeconds, 2.9, 3.2);
        Assert.True(item.HasVideo && item.HasAudio);
        Assert.Equal((320, 240, "h264", "aac"), (item.Width, item.Height, item.VideoCodec, item.AudioCodec));
        Assert.Equal("25/1", item.FrameRateRatio);
        Assert.Equal(2, item.AudioTrackCount);
        Assert.Equal(["eng", "deu"], item.AudioTracks.Select(track => track.Language));
        Assert.True(item.AudioTracks[1].IsCommentary);
        Assert.Equal("Commentary", item.AudioTracks[1].Title);
        // For a local file, SourceIdentity is the path itself, and FileSize must match the length
        // on disk.
        Assert.Equal(clip, item.SourceIdentity);
        Assert.Equal(new FileInfo(clip).Length, item.FileSize);
        Assert.True(File.Exists(item.ThumbnailPath));
    }

    [Fact]
    public async Task ProbeRefusesWhatIsNotMedia()
    {
        using var media = new TestMedia();
        string text = media.PathOf("notes.mp4");
        File.WriteAllText(text, "this is not a video");
        var service = new MediaProbeService(new FfmpegLocator());
        // A file that exists but cannot be parsed gets a different exception type from a missing
        // file, so callers can tell the two cases apart.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.ProbeAsync(text, CancellationToken.None));
        Assert.Contains("could not be read as media", error.Message);
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.ProbeAsync(media.PathOf("missing.mp4"), CancellationToken.None));
    }

    [Fact]
    public async Task StillImagesHaveVideoAndNoDuration()
    {
        using var media = new TestMedia();
        string image = media.PathOf("frame.png");
        // Writes one red 64×48 frame as a PNG with the ffmpeg CLI directly, bypassing the services
        // under test.
        TestMedia.Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=red:size=64x48", "-frames:v", "1", image]);
        var item = await new MediaProbeService(new FfmpegLocator()).ProbeAsync(image, CancellationToken.None);
        Assert.True(item.HasVideo);
        Assert.False(item.HasAudio);
        Assert.Equal(TimeSpan.Zero, item.Duration);
        // Looking up the upper-case form checks that the supported-extension set accepts ".PNG",
        // not only the lower-case spelling.
        Assert.Contains(".PNG", MediaProbeService.SupportedExtensions);
    }
}
