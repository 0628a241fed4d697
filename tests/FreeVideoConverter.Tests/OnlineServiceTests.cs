using System.Net.Http;
using FreeVideoConverter.Services;
using FreeVideoConverter.StandIns;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>
/// The OpenSubtitles client and the application update check, against the stand-ins on the shared
/// host that the test branding.ini names.
/// </summary>
public sealed class OnlineServiceTests
{
    private const string Srt = "1\n00:00:01,000 --> 00:00:02,500\nHello there\n\n2\n00:00:03,000 --> 00:00:04,000\nSecond line\n";

    [Fact]
    public async Task SearchByTitleAndLanguageListsResultsAndDownloadSavesALoadableFile()
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf("Big.Buck.Bunny.2008.en.srt"), Srt);
        File.WriteAllText(media.PathOf("Big.Buck.Bunny.2008.de.srt"), Srt.Replace("Hello there", "Hallo"));
        File.WriteAllText(media.PathOf("Sintel.2010.en.srt"), Srt);
        _ = new OpenSubtitlesStandIn(HttpsStandInHost.Shared, media.Folder, "key-1", "viewer", "secret");

        string token = await new OnlineSubtitleService("key-1").LoginAsync("viewer", "secret", default);
        var service = new OnlineSubtitleService("key-1", token);
        var results = await service.SearchAsync("big buck bunny", "en", null, null, null, default);

        var result = Assert.Single(results);
        Assert.Equal(("en", "Big.Buck.Bunny.2008", "Big.Buck.Bunny.2008.en.srt"), (result.Language, result.Release, result.Name));
        string path = await service.DownloadAsync(result, default);
        try
        {
            var document = await new SubtitleFileService().LoadAsync(path);
            Assert.Equal(["Hello there", "Second line"], document.Cues.Select(cue => cue.Text));
            Assert.Equal(TimeSpan.FromSeconds(2.5), document.Cues[0].End);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task AWrongApiKeyGivesTheRejectedKeyMessage()
    {
        using var media = new TestMedia();
        _ = new OpenSubtitlesStandIn(HttpsStandInHost.Shared, media.Folder, "key-1", "viewer", "secret");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new OnlineSubtitleService("key-2").SearchAsync("sintel", "en", null, null, null, default));
        Assert.Equal("OpenSubtitles rejected the API key or login. Check your service connection.", error.Message);
    }

    [Fact]
    public async Task UpdateCheckReportsANewerReleaseAndTheSameVersionAsNotNewer()
    {
        using var media = new TestMedia();
        _ = new ReleaseFeedStandIn(HttpsStandInHost.Shared, media.Folder);
        string current = ProAppUpdateService.CurrentVersion;
        File.WriteAllText(media.PathOf($"FreeVideoConverter-{current}-setup.exe"), "installer");

        var same = await new ProAppUpdateService().CheckAsync();
        Assert.True(same.IsConfigured);
        Assert.False(same.IsUpdateAvailable);
        Assert.Equal(current, same.LatestVersion);

        var next = new Version(Version.Parse(current).Major + 1, 0, 0).ToString(3);
        File.WriteAllText(media.PathOf($"FreeVideoConverter-{next}-setup.exe"), "newer installer");
        File.WriteAllText(media.PathOf($"FreeVideoConverter-{next}-setup.exe.txt"), "Faster joins.");
        var newer = await new ProAppUpdateService().CheckAsync();
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal((next, "Faster joins."), (newer.LatestVersion, newer.ReleaseNotes));
        using var http = new HttpClient();
        Assert.Equal("newer installer", await http.GetStringAsync(newer.DownloadUrl));
    }
}
