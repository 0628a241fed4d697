using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class ExtractionTests
{
    [Fact]
    public async Task ExtractorListsAndCopiesStreams()
    {
        using var media = new TestMedia();
        string subtitles = media.PathOf("in.srt");
        File.WriteAllText(subtitles, "1\n00:00:00,000 --> 00:00:01,500\nHello\n");
        // The second audio track is tagged French; the first is left untagged.
        string plain = media.Clip("plain.mkv", 2, audioTracks: 2, extra: ["-c:v", "libx264", "-c:a", "aac", "-metadata:s:a:1", "language=fra"]);
        string clip = media.PathOf("source.mkv");
        // The subtitle is added as a third stream and marked forced.
        TestMedia.Run("ffmpeg", ["-loglevel", "error", "-i", plain, "-i", subtitles, "-map", "0", "-map", "1", "-c", "copy", "-c:s", "srt", "-disposition:s:0", "forced", clip]);
        var service = new MediaStreamExtractionService(new FfmpegLocator());

        var streams = await service.ListAsync(clip, CancellationToken.None);
        Assert.Equal([ExtractableStreamKind.Audio, ExtractableStreamKind.Audio, ExtractableStreamKind.Subtitle], streams.Select(stream => stream.Kind));
        // Streams without a language tag are listed as "und".
        Assert.Equal(["und", "fra", "und"], streams.Select(stream => stream.Language));
        Assert.True(streams[2].IsForced);
        // Audio tracks are numbered from 1 within their kind.
        Assert.Equal("Audio 2 · aac · fra", streams[1].DisplayName);

        string folder = media.PathOf("out");
        string audio = await service.ExtractAsync(clip, streams[1], folder, CancellationToken.None);
        // Extracting the same stream again writes a new file instead of overwriting the first.
        string again = await service.ExtractAsync(clip, streams[1], folder, CancellationToken.None);
        string text = await service.ExtractAsync(clip, streams[2], folder, CancellationToken.None);
        // AAC audio is copied into an .m4a container.
        Assert.EndsWith(".m4a", audio);
        Assert.NotEqual(audio, again);
        var probed = await new MediaProbeService(new FfmpegLocator()).ProbeAsync(audio, CancellationToken.None);
        Assert.False(probed.HasVideo);
        Assert.Equal("aac", probed.AudioCodec);
        Assert.Contains("Hello", File.ReadAllText(text));
    }
}
