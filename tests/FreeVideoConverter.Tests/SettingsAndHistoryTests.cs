/*
 * Covers the JSON-backed stores and helpers around conversion. App settings load back after saving
 * and fall back to defaults when the file is damaged. Custom presets save, export, import and
 * filter, and unusable preset files are refused. The preset browser lists every built-in preset
 * plus each custom profile whose base preset exists. History entries append, filter, export to CSV
 * and clear. Exported diagnostics hide header values, and connected device names map to their
 * family's preset. Each test gives the services file paths inside its own TestMedia folder.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Presentation;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class SettingsAndHistoryTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        using var media = new TestMedia();
        var service = new AppSettingsService(media.PathOf("settings.json"));
        var settings = service.Load();
        // With no settings file yet, Load returns defaults, where the theme is "Dark".
        Assert.Equal("Dark", settings.ThemeMode);
        settings.ThemeMode = "Light";
        settings.LastPresetId = "flac";
        settings.TargetSizeMb = 95;
        settings.EncodingOptions = new ProEncodingOptions { Width = 1280, Height = 720 };
        service.Save(settings);
        var loaded = service.Load();
        // EncodingOptions may come back null, hence the conditional access on Width.
        Assert.Equal(("Light", "flac", 95, 1280), (loaded.ThemeMode, loaded.LastPresetId, loaded.TargetSizeMb, loaded.EncodingOptions?.Width));
    }

    /// <summary>
    /// Covers truncated JSON, a literal null and an array instead of an object. Each must yield the
    /// default settings rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("{ \"ThemeMode\": ")]
    [InlineData("null")]
    [InlineData("[1, 2]")]
    public void DamagedSettingsGiveDefaults(string content)
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf("settings.json"), content);
        var settings = new AppSettingsService(media.PathOf("settings.json")).Load();
        Assert.Equal(("Dark", "mp4-h264", 192, true), (settings.ThemeMode, settings.LastPresetId, settings.AudioBitrate, settings.CheckYtDlpUpdatesOnStartup));
        // The default output directory must be a real, non-blank location even when the file was
        // unreadable.
        Assert.False(string.IsNullOrWhiteSpace(settings.OutputDirectory));
    }

    [Fact]
    public void CustomPresetsSaveExportImportAndFilter()
    {
        using var media = new TestMedia();
        var service = new CustomPresetService(media.PathOf("presets.json"));
        var baseline = new ConversionSettings { Preset = PresetCatalog.Find("mp3"), OutputDirectory = media.Folder, AudioBitrate = 256 };
        var podcast = CustomPresetProfile.FromSettings("Podcast", baseline);
        // ConversionSettings is a record, so `with` makes a copy that differs only in the preset.
        var archive = CustomPresetProfile.FromSettings("Archive", baseline with { Preset = PresetCatalog.Find("flac") });
        archive.IsFavorite = true;
        service.Save([podcast, archive]);
        // Load returns profiles in the order they were saved.
        Assert.Equal(["Podcast", "Archive"], service.Load().Select(profile => profile.Name));

        CustomPresetService.Export(media.PathOf("podcast.fvcpreset"), podcast);
        var imported = service.Import(media.PathOf("podcast.fvcpreset"));
        // Import gives the profile a fresh Id, so it can sit in the same list as the profile it
        // was exported from.
        Assert.NotEqual(podcast.Id, imported.Id);
        // Converting the imported profile back with a folder and join strategy must rebuild the
        // baseline settings exactly, apart from the join strategy.
        Assert.Equal(baseline with { JoinStrategy = JoinStrategy.Auto }, imported.ToSettings(media.Folder, JoinStrategy.Auto));

        var all = new[] { podcast, archive, imported };
        // Only the archive profile is a favourite.
        Assert.Equal([archive], CustomPresetService.Filter(all, "", favoritesOnly: true));
        // "flac" matches through the archive profile's base preset, not its name.
        Assert.Equal([archive], CustomPresetService.Filter(all, "flac", favoritesOnly: false));
        // " POD " is trimmed and compared case-insensitively, so it matches "Podcast" and the
        // imported copy, which keeps that name.
        Assert.Equal([podcast, imported], CustomPresetService.Filter(all, " POD ", favoritesOnly: false));
    }

    /// <summary>
    /// Covers an empty name, a name containing a tab, an unknown base preset and truncated JSON.
    /// Import must raise InvalidDataException for each one.
    /// </summary>
    [Theory]
    [InlineData("{ \"Name\": \"\", \"BasePresetId\": \"mp3\" }")]
    [InlineData("{ \"Name\": \"Tab\\tname\", \"BasePresetId\": \"mp3\" }")]
    [InlineData("{ \"Name\": \"Phone\", \"BasePresetId\": \"no-such-preset\" }")]
    [InlineData("{ \"Name\": \"Phone\", \"BasePresetId\": ")]
    public void ImportRefusesUnusablePresets(string content)
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf("bad.fvcpreset"), content);
        Assert.Throws<InvalidDataException>(() => new CustomPresetService(media.PathOf("presets.json")).Import(media.PathOf("bad.fvcpreset")));
    }

    [Fact]
    public void PresetBrowserListsBuiltInAndUsableCustomPresets()
    {
        using var media = new TestMedia();
        var custom = new CustomPresetService(media.PathOf("presets.json"));
        var loud = CustomPresetProfile.FromSettings("Loud", new ConversionSettings { Preset = PresetCatalog.Find("mp3"), OutputDirectory = "", AudioBitrate = 320 });
        var orphan = CustomPresetProfile.FromSettings("Orphan", new ConversionSettings { Preset = PresetCatalog.Find("mp3"), OutputDirectory = "" });
        // Pointing the profile at a preset id that does not exist makes it unusable in the
        // browser.
        orphan.BasePresetId = "no-such-preset";
        custom.Save([loud, orphan]);

        var descriptors = new PresetCatalogService(custom).GetDescriptors();
        // One extra descriptor over the built-in count means "Loud" is listed and "Orphan" is left
        // out.
        Assert.Equal(PresetCatalog.All.Count + 1, descriptors.Count);
        var builtIn = descriptors.First(descriptor => descriptor.Preset.Id == "audio-ac3" && descriptor.CustomProfile is null).CreateSettings("/out", JoinStrategy.Auto);
        // The built-in AC-3 preset brings its own 384 kbps bitrate, and CreateSettings uses the
        // output folder it is given.
        Assert.Equal((384, "/out"), (builtIn.AudioBitrate, builtIn.OutputDirectory));
        Assert.Equal(320, descriptors.Single(descriptor => descriptor.Name == "Loud").CreateSettings("/out", JoinStrategy.Auto).AudioBitrate);
    }

    [Fact]
    public void HistoryAppendsFiltersAndExportsCsv()
    {
        using var media = new TestMedia();
        var service = new ConversionHistoryService(media.PathOf("history.json"));
        var settings = new ConversionSettings { Preset = PresetCatalog.Find("mp3"), OutputDirectory = media.Folder };
        var good = new MediaItem { FilePath = media.PathOf("good.wav") };
        // A file name with a comma and double quotes exercises CSV quoting.
        var bad = new MediaItem { FilePath = media.PathOf("a, \"quoted\" name.wav") };
        service.Append(ConversionHistoryService.Create([good], settings, new ConversionResult(good, true, media.PathOf("good.mp3"), null, null), false));
        // An error message starting with "=" checks that the CSV export keeps spreadsheet programs
        // from reading it as a formula.
        service.Append(ConversionHistoryService.Create([bad], settings, new ConversionResult(bad, false, null, "=HYPERLINK(\"x\")", "ffmpeg log"), false));

        var entries = service.Load();
        Assert.Equal(2, entries.Count);
        var failed = Assert.Single(ConversionHistoryService.Filter(entries, "", failedOnly: true));
        // A failed entry keeps its input path and preset, can be retried, and carries the
        // diagnostic log.
        Assert.Equal((bad.FilePath, "Failed", "mp3", true, true), (failed.InputPaths.Single(), failed.Status, failed.JobOptions?.PresetId, failed.CanRetry, failed.HasDiagnosticLog));
        // The search text is compared case-insensitively against the output path, and entries keep
        // the order they were appended in.
        Assert.Equal(entries[0].Id, Assert.Single(ConversionHistoryService.Filter(entries, "GOOD.MP3", failedOnly: false)).Id);

        ConversionHistoryService.ExportCsv(media.PathOf("history.csv"), [failed]);
        var lines = File.ReadAllLines(media.PathOf("history.csv"));
        Assert.Equal("Finished,Status,Input,Preset,Output,Retries,Error", lines[0]);
        // Fields with commas or quotes are wrapped in quotes with inner quotes doubled. The error
        // gains a leading apostrophe, and the empty output and zero retries show as ",," and "0".
        Assert.Contains(",\"" + bad.FilePath.Replace("\"", "\"\"") + "\",MP3 audio,,0,\"'=HYPERLINK(\"\"x\"\")\"", lines[1]);

        service.Clear();
        Assert.Empty(service.Load());
    }

    [Fact]
    public void ExportedDiagnosticsHideWholeHeaderValuesAfterALinePrefix()
    {
        using var media = new TestMedia();
        // Each log line starts with a timestamp, so header names appear after a prefix rather than
        // at the start of the line.
        var item = new MediaItem { FilePath = media.PathOf("clip.mp4"), DiagnosticLog = "12:00:01 Authorization: Basic SECRET\n12:00:02 Set-Cookie: SID=SECRET; Path=/" };

        ProPreferencesService.ExportDiagnostics(media.PathOf("diagnostics.zip"), [item]);

        using var archive = System.IO.Compression.ZipFile.OpenRead(media.PathOf("diagnostics.zip"));
        using var log = new StreamReader(archive.GetEntry("queue/job-001.txt")!.Open());
        // Everything after the header name and colon is replaced, including cookie attributes
        // after the semicolon. The first queue item is written as job-001.txt.
        Assert.Equal("12:00:01 Authorization: [redacted]\n12:00:02 Set-Cookie: [redacted]", log.ReadToEnd());
    }

    [Theory]
    [InlineData("Apple iPhone", "Apple")]
    [InlineData("Galaxy Note 10+", "Samsung")]
    [InlineData("Redmi Note 8 Pro", "Xiaomi")]
    [InlineData("Sony Xperia 5", "Sony")]
    [InlineData("Generic USB Hub", null)]
    [InlineData("USB Mass Storage Device", null)]
    public void ConnectedDevicesMapToTheirFamilysPreset(string deviceName, string? family)
    {
        // Passing each name twice, once in upper case, checks that matching ignores case and
        // yields at most one recommendation per device.
        var recommendations = DeviceRecommendationService.Recommend([deviceName, deviceName.ToUpperInvariant()]);
        if (family is null)
        {
            Assert.Empty(recommendations);
            return;
        }
        var recommendation = Assert.Single(recommendations);
        // The expected preset is the first preset id listed for the named device family.
        var presetId = ProDevicePresetCatalog.Families.Single(candidate => candidate.Label == family).PresetIds[0];
        Assert.Equal((deviceName, presetId, PresetCatalog.Find(presetId).LocalizedName), (recommendation.DeviceName, recommendation.PresetId, recommendation.PresetName));
    }
}
