using System.Text;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeVideoConverter.Tests;

public sealed class ModelTests
{
    [Fact]
    public void FormatCardFamiliesResolveToPresets()
    {
        var mp4 = ProPresetCatalog.Families.Single(family => family.Label == "MP4");
        Assert.Equal("Video", mp4.Category);
        Assert.NotEmpty(mp4.PresetIds);
        Assert.All(ProPresetCatalog.Families.Concat(ProDevicePresetCatalog.Families).SelectMany(family => family.PresetIds), id => Assert.Equal(id, PresetCatalog.Find(id).Id));
        Assert.Throws<KeyNotFoundException>(() => PresetCatalog.Find("no-such-preset"));
        Assert.Contains(ProDevicePresetCatalog.Families, family => family.Category == "Devices" && family.PresetIds.Length > 0);
    }

    [Fact]
    public void PreferencesSaveLoadAndRepair()
    {
        string path = Path.Combine(Path.GetTempPath(), "fvc-test-" + Guid.NewGuid().ToString("N"), "prefs.json");
        try
        {
            var service = new ProPreferencesService(path);
            service.Save(new ProPreferences { DetectLowVolume = false, ConflictPolicy = ProOutputConflictPolicy.Overwrite, UseAmd = false });
            var loaded = service.Load();
            Assert.False(loaded.DetectLowVolume);
            Assert.False(loaded.UseAmd);
            Assert.Equal(ProOutputConflictPolicy.Overwrite, loaded.ConflictPolicy);

            var broken = new ProPreferences { ConflictPolicy = (ProOutputConflictPolicy)42 };
            Assert.Equal(ProOutputConflictPolicy.Rename, broken.Validate().ConflictPolicy);
            File.WriteAllText(path, "{ not json");
            Assert.Equal(new ProPreferences(), service.Load());
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }

    [Theory]
    [InlineData("1.3.0", "1.2.9", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("1.2.0", "1.2.0-beta", true)]
    [InlineData("1.2.0-beta.10", "1.2.0-beta.2", true)]
    [InlineData("1.2.0-beta", "1.2.0-beta.1", false)]
    [InlineData("1.2.0-rc", "1.2.0-2", true)]
    [InlineData("1.1", "1.2.0", false)]
    public void ReleaseFeedComparesVersions(string published, string installed, bool newer)
    {
        var page = new Uri("https://product-site.example/");
        var body = Encoding.UTF8.GetBytes($$"""{"version":"{{published}}","downloadUrl":"https://product-site.example/setup.exe","releaseNotes":"Fixes"}""");
        var release = ProAppUpdateService.ParseRelease(body, installed, page);
        Assert.Equal(newer, release.IsUpdateAvailable);
        Assert.Equal(published, release.LatestVersion);
        Assert.Equal("Fixes", release.ReleaseNotes);
    }

    [Fact]
    public void ReleaseFeedRefusesBadMetadata()
    {
        var page = new Uri("https://product-site.example/");
        Assert.Throws<InvalidDataException>(() => ProAppUpdateService.ParseRelease("""{"version":"one"}"""u8.ToArray(), "1.0.0", page));
        Assert.Throws<InvalidDataException>(() => ProAppUpdateService.ParseRelease("""{"version":"2.0.0","downloadUrl":"http://insecure.example/a"}"""u8.ToArray(), "1.0.0", page));
    }

    [Fact]
    public void InterfaceLanguageTranslatesKnownTexts()
    {
        var service = LocalizationService.Current;
        try
        {
            service.SetLanguage("de");
            Assert.Equal("de", service.LanguageCode);
            Assert.Equal("Hochskalieren", service.Text("Upscale"));
            Assert.Equal("Allgemein:", service.Text("General:"));
            Assert.Equal("No such text here", service.Text("No such text here"));
            service.SetLanguage("Deutsch");
            Assert.Equal("de", service.LanguageCode);
            service.SetLanguage("xx");
            Assert.Equal("en", service.LanguageCode);
        }
        finally
        {
            service.SetLanguage("en");
        }
    }

    [Fact]
    public void JobOptionsKeepAudioPresetSettings()
    {
        var preset = PresetCatalog.All.First(p => p.Id == "mp3");
        var settings = new ConversionSettings { Preset = preset, OutputDirectory = "/out", AudioBitrate = 256, Quality = 30, TwoPass = true, TargetSizeTolerancePercent = 8 };
        var roundTrip = JobConversionOptions.From(settings).ToSettings(JoinStrategy.Encode);
        Assert.Equal(settings with { JoinStrategy = JoinStrategy.Encode }, roundTrip);
    }

    [Theory]
    [InlineData("29.97", true, "30000/1001")]
    [InlineData("29.97", false, "2997/100")]
    [InlineData("25 fps", false, "25")]
    [InlineData("60000/1001", false, "60000/1001")]
    [InlineData("-30/1", false, null)]
    [InlineData("0", false, null)]
    [InlineData("abc", false, null)]
    public void FrameRatesParse(string text, bool ntsc, string? expression)
    {
        bool parsed = FrameRateValue.TryParse(text, out var value, ntsc);
        Assert.Equal(expression is not null, parsed);
        if (parsed) Assert.Equal(expression, value.Expression);
    }

    [Fact]
    public void SourceFrameRatePrefersTheProbedRatio()
    {
        Assert.Equal("24000/1001", FrameRateValue.ForSource(new MediaItem { FrameRateRatio = "24000/1001", FrameRate = 25 }).Expression);
        Assert.Equal("30000/1001", FrameRateValue.ForSource(new MediaItem { FrameRate = 29.97 }).Expression);
        Assert.Equal("30", FrameRateValue.ForSource(new MediaItem()).Expression);
    }

    [Fact]
    public void SegmentVariantsAreIndependentCopies()
    {
        var item = new MediaItem { FilePath = "/media/clip.mp4", Title = "clip" };
        item.AudioTracks.Add(new MediaTrackMetadata("eng", "Main"));
        item.Chapters.Add(new MediaChapter { Title = "One", End = TimeSpan.FromSeconds(5) });
        item.Segments.Add(new MediaSegment { Name = "Intro", End = TimeSpan.FromSeconds(3) });
        var variant = item.CreateSegmentVariant(item.Segments[0]);
        variant.AudioTracks[0] = variant.AudioTracks[0] with { IsSelected = false };
        variant.Chapters[0].Title = "Changed";
        Assert.True(item.AudioTracks[0].IsSelected);
        Assert.Equal("One", item.Chapters[0].Title);
        Assert.Empty(variant.Segments);
        Assert.Equal(TimeSpan.FromSeconds(3), variant.TrimEnd);
        Assert.Equal("clip - Intro", variant.OutputNameOverride);
        Assert.Equal("default+forced+comment", new MediaTrackMetadata("eng", null, IsDefault: true, IsForced: true, IsCommentary: true).FfmpegDisposition);
        Assert.Equal("0", new MediaTrackMetadata(null, null).FfmpegDisposition);
    }
}
