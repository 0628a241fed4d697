/*
 * Runs the preview services against real clips made by TestMedia. Extracting a frame writes a PNG
 * once, and a second request for the same source and position returns that file. A cancelled
 * extraction leaves no cache entry behind. Proxy preparation turns an MPEG-2 MKV into a
 * full-length H.264/AAC proxy and passes a browser-ready MP4 through unchanged. Frames and proxies
 * that the services return are deleted in finally blocks, so the next run starts without them.
 */
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class PreviewTests
{
    [Fact]
    public async Task FrameIsExtractedOnceThenComesFromTheCache()
    {
        using var media = new TestMedia();
        // A 2-second clip with no audio, so the 1-second position lies well inside the video
        // stream.
        string clip = media.Clip("frame.mp4", 2, audioTracks: 0);
        var service = new PreviewFrameService(new FfmpegLocator());
        string frame = await service.ExtractAsync(clip, TimeSpan.FromSeconds(1), CancellationToken.None);
        try
        {
            Assert.Equal(".png", Path.GetExtension(frame));
            // The write time is recorded so the second call can be shown to leave the file
            // untouched, not just to return the same path.
            var written = File.GetLastWriteTimeUtc(frame);
            // A cancelled token would stop any ffmpeg run, so a result proves the cache answered.
            string again = await service.ExtractAsync(clip, TimeSpan.FromSeconds(1), new CancellationToken(true));
            Assert.Equal(frame, again);
            Assert.Equal(written, File.GetLastWriteTimeUtc(again));
        }
        finally { File.Delete(frame); }
    }

    [Fact]
    public async Task CancellingAFrameLeavesNothingInTheCache()
    {
        using var media = new TestMedia();
        string clip = media.Clip("cancel.mp4", 1, audioTracks: 0);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new PreviewFrameService(new FfmpegLocator()).ExtractAsync(clip, TimeSpan.FromSeconds(0.5), new CancellationToken(true)));
        // The key must be built exactly the way PreviewFrameService builds it ("frame-v1", the
        // source key, then the position 0.5). Otherwise File.Exists would check a path the service
        // never writes.
        string cached = ProEditingAssetService.CachePath($"frame-v1|{ProColorAnalysisService.SourceKey(clip)}|0.5", ".png");
        Assert.False(File.Exists(cached));
    }

    [Fact]
    public async Task UnplayableSourceGetsAFullLengthProxyAndH264Mp4PlaysAsIs()
    {
        using var media = new TestMedia();
        var locator = new FfmpegLocator();
        var probe = new MediaProbeService(locator);
        var service = new PreviewProxyService(locator);
        // MPEG-2 video with MP2 audio in MKV is the unplayable case that must trigger a proxy.
        var mkv = await probe.ProbeAsync(media.Clip("source.mkv", 3, extra: ["-c:v", "mpeg2video", "-c:a", "mp2"]), CancellationToken.None);
        var reports = new List<PreviewPreparationProgress>();
        var proxy = await service.PrepareAsync(mkv, new SynchronousProgress(reports.Add), CancellationToken.None);
        try
        {
            Assert.True(proxy.IsProxy);
            var probed = await probe.ProbeAsync(proxy.FilePath, CancellationToken.None);
            Assert.Equal(("h264", "aac"), (probed.VideoCodec, probed.AudioCodec));
            // A duration within ±0.1 s of the source shows the proxy covers the whole clip rather
            // than a preview window.
            Assert.InRange(probed.Duration.TotalSeconds, mkv.Duration.TotalSeconds - 0.1, mkv.Duration.TotalSeconds + 0.1);
            // Distinct keeps the first-seen order, so this checks that the "preparing" reports all
            // come before "ready". The last report must also be 100 percent.
            Assert.Equal(["Preparing smooth preview", "Smooth preview ready"], reports.Select(report => report.Message).Distinct());
            Assert.Equal(100, reports[^1].Percent);

            reports.Clear();
            // A second call with the same item must reuse the proxy path and emit exactly one
            // report, the cached message.
            Assert.Equal(proxy.FilePath, (await service.PrepareAsync(mkv, new SynchronousProgress(reports.Add), CancellationToken.None)).FilePath);
            Assert.Equal("Using cached smooth preview", Assert.Single(reports).Message);

            var mp4 = await probe.ProbeAsync(media.Clip("native.mp4", 1, extra: ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac"]), CancellationToken.None);
            // H.264 with yuv420p and AAC in MP4 needs no proxy. The result is the original path
            // with IsProxy false, and a null progress reporter is accepted.
            Assert.Equal(new PreviewSource(mp4.FilePath, false, "Native preview"), await service.PrepareAsync(mp4, null, CancellationToken.None));
        }
        finally { File.Delete(proxy.FilePath); }
    }

    /// <summary>
    /// Reports on the calling thread, so the list holds every report when PrepareAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<PreviewPreparationProgress> report) : IProgress<PreviewPreparationProgress>
    {
        public void Report(PreviewPreparationProgress value) => report(value);
    }
}
