using System.Net;
using System.Net.Sockets;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using FreeVideoConverter.StandIns;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class OnlineTests
{
    private static readonly FfmpegLocator Locator = new();

    [Fact]
    public async Task AddedLinkIsLookedUpQueuedAndDownloadedWhenPrepared()
    {
        using var media = new TestMedia();
        media.Clip("clip.mp4", 2, extra: ["-c:v", "libx264", "-c:a", "aac"]);
        using var site = new MediaSite(media.Folder);
        var info = await new OnlineMediaService(Locator).GetInfoAsync(site.Url("clip.mp4"), CancellationToken.None);
        Assert.Equal("clip", info.Title);
        Assert.Equal("mp4", Assert.Single(info.Formats).Extension);

        var item = OnlineSourcePreparationService.CreateMediaItem(new OnlineInputSource { Url = site.Url("clip.mp4"), Title = info.Title, RequestedContainer = "auto" });
        Assert.True(item.IsOnlineSource && item.NeedsOnlineDownload && !item.CanEditSource);
        // The window's compatibility rule lets Convert start on the link before it is downloaded.
        var preset = PresetCatalog.Find("mp4-h264");
        Assert.True(preset.SupportsVideo ? item.HasVideo : item.HasAudio);
        string identity = item.SourceIdentity;
        var service = new OnlineSourcePreparationService(Locator);
        var reports = new List<OnlineSourcePreparationProgress>();
        service.ProgressChanged += (_, progress) => { lock (reports) reports.Add(progress); };
        await service.PrepareAsync(item, CancellationToken.None);
        try
        {
            Assert.False(item.NeedsOnlineDownload);
            Assert.Equal(identity, item.SourceIdentity);
            Assert.Equal("clip", item.Title);
            Assert.Equal((320, 240, "h264", "aac"), (item.Width, item.Height, item.VideoCodec, item.AudioCodec));
            Assert.InRange(item.Duration.TotalSeconds, 1.9, 2.2);
            Assert.Contains(reports, progress => progress.Item == item && progress.Message == "Downloading online source" && progress.Percent >= 95);
            // A downloaded item is ready: preparing it again asks the site nothing.
            int requests = site.Requests;
            await service.PrepareAsync(item, CancellationToken.None);
            Assert.Equal(requests, site.Requests);
            var result = Assert.Single(await new ConversionService(Locator).ConvertBatchAsync([item],
                new ConversionSettings { Preset = preset, OutputDirectory = media.PathOf("out") }, HardwareCapabilities.None, CancellationToken.None));
            Assert.True(result.Success, result.Error);
            Assert.True(File.Exists(result.OutputPath));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(item.FilePath)!, true);
        }
    }

    [Fact]
    public async Task CancelFromAnotherInstanceStopsTheDownloadAndRemovesItsFolder()
    {
        using var media = new TestMedia();
        media.Clip("clip.mp4", 2, extra: ["-c:v", "libx264", "-c:a", "aac"]);
        using var site = new MediaSite(media.Folder, slow: true);
        var item = OnlineSourcePreparationService.CreateMediaItem(new OnlineInputSource { Url = site.Url("clip.mp4"), Title = "clip" });
        var service = new OnlineSourcePreparationService(Locator);
        // The window cancels through its own OnlineMediaService, not the one that downloads.
        service.ProgressChanged += (_, progress) => { if (progress.Message == "Downloading online source") new OnlineMediaService(Locator).CancelActive(); };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.PrepareAsync(item, CancellationToken.None));
        var cleanup = new OnlineMediaService(Locator).LastCleanupResult;
        Assert.NotNull(cleanup);
        Assert.True(cleanup.WasRequired && cleanup.Succeeded);
        Assert.False(Directory.Exists(cleanup.Path));
        Assert.True(item.NeedsOnlineDownload);
    }

    [Fact]
    public async Task ThumbnailOfAQueuedLinkIsFetchedIntoTheCache()
    {
        using var media = new TestMedia();
        string image = media.PathOf("preview.png");
        TestMedia.Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=blue:size=64x36", "-frames:v", "1", image]);
        using var site = new MediaSite(media.Folder);
        var item = OnlineSourcePreparationService.CreateMediaItem(new OnlineInputSource { Url = site.Url("clip.mp4"), ThumbnailUrl = site.Url("preview.png") });
        string? thumbnail = await new OnlineSourcePreparationService(Locator).LoadThumbnailAsync(item, CancellationToken.None);
        Assert.NotNull(thumbnail);
        try { Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(thumbnail)); }
        finally { File.Delete(thumbnail); }
    }

    [Fact]
    public async Task FailedLinkGivesAdviceAndARedactedLog()
    {
        using var media = new TestMedia();
        using var site = new MediaSite(media.Folder);
        var failure = await Assert.ThrowsAsync<OnlineDownloadException>(() =>
            new OnlineMediaService(Locator).GetInfoAsync(site.Url("missing.mp4?token=SECRET1&sig=SECRET2"), CancellationToken.None));
        Assert.Equal("The link was not found (HTTP 404).", failure.Message);
        Assert.Contains(site.Url("missing.mp4") + "?[redacted]", failure.DiagnosticLog);
        Assert.DoesNotContain("SECRET", failure.DiagnosticLog);
        Assert.DoesNotContain("token", failure.DiagnosticLog);
    }

    [Fact]
    public async Task UpdateCheckFindsANewerModuleAndInstallsOnlyAVerifiedCopy()
    {
        using var media = new TestMedia();
        string name = FfmpegLocator.ExecutableName("yt-dlp");
        File.Copy(FfmpegLocator.Find("yt-dlp")!, media.PathOf(name));
        HttpsStandInHost.Shared.Handler = new YtDlpReleaseStandIn(media.Folder, "2999.01.01").Handle;
        var service = new YtDlpUpdateService(null);
        var release = await service.CheckForUpdateAsync(CancellationToken.None);
        Assert.True(release.IsUpdateAvailable);
        Assert.Equal("2999.01.01", release.LatestVersion);
        Assert.Equal(InstalledVersion(), release.InstalledVersion);

        var tampered = release with { Sha256 = new string('0', 64) };
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(tampered, null, CancellationToken.None));
        Assert.Contains("checksum", refused.Message);
        Assert.False(File.Exists(YtDlpResolver.UpdatedPath));

        try
        {
            await service.InstallAsync(release, null, CancellationToken.None);
            Assert.Equal(YtDlpResolver.UpdatedPath, service.GetResolver().Path);
            Assert.Equal(InstalledVersion(), service.GetResolver().Version);
        }
        finally
        {
            File.Delete(YtDlpResolver.UpdatedPath);
            File.Delete(YtDlpResolver.UpdatedPath + ".version");
        }
    }

    /// <summary>
    /// yt-dlp versions are zero-padded dates, compared as text; a nightly suffix is newer.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData(".1", true)]
    public async Task UpdateIsOfferedOnlyForALaterVersion(string suffix, bool expected)
    {
        string tag = InstalledVersion() + suffix;
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf(FfmpegLocator.ExecutableName("yt-dlp")), "not used");
        HttpsStandInHost.Shared.Handler = new YtDlpReleaseStandIn(media.Folder, tag).Handle;
        var release = await new YtDlpUpdateService(null).CheckForUpdateAsync(CancellationToken.None);
        Assert.Equal(expected, release.IsUpdateAvailable);
    }

    private static readonly OnlineMediaInfo Formats = OnlineMediaInfo.Parse("""
        {"title": "Sample", "formats": [
          {"format_id": "sb0", "ext": "mhtml", "vcodec": "none", "acodec": "none"},
          {"format_id": "18", "ext": "mp4", "vcodec": "avc1.42001E", "acodec": "mp4a.40.2", "height": 360, "fps": 30},
          {"format_id": "140", "ext": "m4a", "vcodec": "none", "acodec": "mp4a.40.2"},
          {"format_id": "251", "ext": "webm", "vcodec": "none", "acodec": "opus"},
          {"format_id": "136", "ext": "mp4", "vcodec": "avc1.4d401f", "acodec": "none", "height": 720, "fps": 30},
          {"format_id": "247", "ext": "webm", "vcodec": "vp9", "acodec": "none", "height": 720, "fps": 29.97},
          {"format_id": "298", "ext": "mp4", "vcodec": "avc1.4d4020", "acodec": "none", "height": 720, "fps": 60},
          {"format_id": "303", "ext": "webm", "vcodec": "vp09.00.41.08", "acodec": "none", "height": 1080, "fps": 60}]}
        """, "https://video.example/watch");

    [Theory]
    [InlineData(null, null, null, null, "303")]
    [InlineData(720, null, null, null, "298")]
    [InlineData(720, 29.97, null, null, "247")]
    [InlineData(720, 30.0, "h264", null, "136")]
    [InlineData(null, null, null, "MP4", "298")]
    [InlineData(360, null, null, "mp4", "18")]
    [InlineData(360, null, null, "webm", null)]
    [InlineData(1080, null, "avc1", null, null)]
    public void VideoIsTheLastFormatThatFitsTheRequest(int? height, double? fps, string? codec, string? container, string? expected)
        => Assert.Equal(expected, OnlineSourceSelection.SelectVideo(Formats, height, fps, codec, container)?.FormatId);

    [Theory]
    [InlineData("18", false, null, null, "18")]
    [InlineData("18", false, "140", null, null)]
    [InlineData("303", false, null, "webm", "251")]
    [InlineData("298", false, null, "mp4", "140")]
    [InlineData("303", false, " 140 ", null, "140")]
    [InlineData("298", false, "999", null, null)]
    [InlineData(null, true, null, "mp4", "251")]
    public void AudioFollowsTheVideoAndTheRequest(string? videoId, bool audioOnly, string? audioId, string? container, string? expected)
    {
        var video = Formats.Formats.SingleOrDefault(format => format.FormatId == videoId);
        Assert.Equal(expected, OnlineSourceSelection.SelectAudio(Formats, video, audioOnly, audioId, container)?.FormatId);
    }

    [Theory]
    [InlineData("298", "140", null, "mp4")]
    [InlineData("303", "251", "auto", "webm")]
    [InlineData("303", "140", null, "mkv")]
    [InlineData("298", "140", "mkv", "mkv")]
    [InlineData(null, "140", "mp4", null)]
    public void ContainerKeepsTheSourceOnlyWhenEveryStreamFits(string? videoId, string audioId, string? requested, string? expected)
    {
        var video = Formats.Formats.SingleOrDefault(format => format.FormatId == videoId);
        var audio = Formats.Formats.Single(format => format.FormatId == audioId);
        Assert.Equal(expected, OnlineSourceSelection.EffectiveContainer(video, audio, requested));
    }

    [Fact]
    public void UnknownContainerIsRefusedRatherThanGuessed()
        => Assert.Throws<ArgumentException>(() => OnlineSourceSelection.SelectVideo(Formats, null, null, null, "avi"));

    [Theory]
    [InlineData("GET https://cdn.example/v.mp4?sig=SECRET&expire=1 done", "GET https://cdn.example/v.mp4?[redacted] done")]
    [InlineData("proxy http://user:SECRET@proxy.example:8080/", "proxy http://[redacted]@proxy.example:8080/")]
    [InlineData("Cookie: SID=SECRET; HSID=SECRET", "Cookie: [redacted]")]
    [InlineData("[debug] 12:00 Cookie: SID=SECRET; HSID=SECRET", "[debug] 12:00 Cookie: [redacted]")]
    [InlineData("--add-header Authorization: Bearer SECRET", "--add-header Authorization: [redacted]")]
    [InlineData("{\"password\": \"SECRET\", \"api_key\":\"SECRET\"}", "{\"password\": \"[redacted]\", \"api_key\":\"[redacted]\"}")]
    [InlineData("{profile}/Videos/clip.mp4", "%USERPROFILE%/Videos/clip.mp4")]
    [InlineData("ERROR: [generic] Unable to download webpage: HTTP Error 404", "ERROR: [generic] Unable to download webpage: HTTP Error 404")]
    public void DiagnosticsLoseSecretsAndTheProfilePath(string text, string expected)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.Equal(expected, OnlineMediaService.RedactDiagnosticText(text.Replace("{profile}", profile)));
    }

    private static readonly Lazy<string> Installed = new(() => TestMedia.Run("yt-dlp", ["--version"]).Trim());

    private static string InstalledVersion() => Installed.Value;

    /// <summary>
    /// A video site on 127.0.0.1 that serves the files of a folder, trickling them out when slow
    /// so that a download can be stopped midway.
    /// </summary>
    private sealed class MediaSite : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _folder;
        private readonly bool _slow;
        private readonly string _prefix;
        private int _requests;

        public MediaSite(string folder, bool slow = false)
        {
            (_folder, _slow) = (folder, slow);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            _ = ServeAsync();
        }

        public int Requests => Volatile.Read(ref _requests);

        public string Url(string path) => _prefix + path;

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _requests);
                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            using var response = context.Response;
            string path = Path.Combine(_folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            response.ContentType = path.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "video/mp4";
            response.ContentLength64 = data.Length;
            try
            {
                for (int offset = 0; offset < data.Length; offset += 2048)
                {
                    await response.OutputStream.WriteAsync(data.AsMemory(offset, Math.Min(2048, data.Length - offset)));
                    if (_slow) await Task.Delay(200);
                }
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException) { }
        }

        public void Dispose() => _listener.Close();
    }
}
