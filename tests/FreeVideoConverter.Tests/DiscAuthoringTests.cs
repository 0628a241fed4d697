/*
 * Authors DVDs and Blu-ray discs from short clips made by TestMedia, then reads each result back
 * through DiscSourceImportService to check titles, durations, tracks, progress and the ISO volume
 * id. Blu-ray authoring runs through a muxer script found beside this source file. Fault injection
 * at publishing checks that published results are rolled back. It also checks that a later run
 * recovers a leftover work folder before doing anything else. A capacity test checks that too long
 * a running time is refused before any output folder exists, and checks the fit-to-disc bitrate
 * estimate.
 */
using System.Runtime.CompilerServices;
using System.Text;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class DiscAuthoringTests
{
    /// <summary>
    /// One locator is shared by every probe and authoring service in these tests.
    /// </summary>
    private static readonly FfmpegLocator Locator = new();
    /// <summary>
    /// A one-second minimum keeps the 1.5 and 2 second titles authored here from being dropped as
    /// short.
    /// </summary>
    private static readonly DiscSourceScanOptions ShortTitles = new() { MinimumTitleDuration = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Each call builds its own probe service and cannot be cancelled.
    /// </summary>
    private static Task<MediaItem> ProbeAsync(string path) => new MediaProbeService(Locator).ProbeAsync(path, CancellationToken.None);

    /// <summary>
    /// Returns bare names in sorted order, so assertions do not depend on the order the file system
    /// lists entries in.
    /// </summary>
    private static string[] Listing(string folder) => Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).Order().ToArray()!;

    /// <summary>The tsMuxeR stand-in, run from the source tree where git keeps it executable.</summary>
    private static string Muxer([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs", "tsmuxer-standin.py"));

    /// <summary>
    /// With the disc title "Film", every Blu-ray run publishes a "Film" folder and a "Film.iso"
    /// beside it.
    /// </summary>
    private static DiscAuthoringOptions BluRay(string folder) =>
        new() { OutputDirectory = folder, DiscTitle = "Film", Capacity = DiscCapacity.Bd25, Quality = DiscQuality.Low };

    [Fact]
    public async Task CreatesADvdWithAMenuThatReadsBackAsTwoTitles()
    {
        using var media = new TestMedia();
        MediaItem[] items = [await ProbeAsync(media.Clip("one.mkv", 2)), await ProbeAsync(media.Clip("two.mkv", 1.5))];
        string output = media.PathOf("out");
        var progress = new List<DiscAuthoringProgress>();

        // The recorder keeps every report in the order it arrives, so the test can inspect the
        // stages and the final percent.
        var result = await new DvdAuthoringService(Locator).CreateAsync(items,
            new DiscAuthoringOptions { OutputDirectory = output, DiscTitle = "Holiday 2026", Quality = DiscQuality.Low },
            new Recorder<DiscAuthoringProgress>(progress));

        // The output holds only the disc folder and the ISO, both named after the disc title,
        // spaces included.
        Assert.Equal(["Holiday 2026", "Holiday 2026.iso"], Listing(output));
        Assert.Equal((Path.Combine(output, "Holiday 2026"), Path.Combine(output, "Holiday 2026.iso")), (result.DvdFolder, result.IsoPath));
        // The menu's buttons are the subpicture stream that spumux adds to the menu video.
        Assert.Contains("subtitle", TestMedia.Run("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0",
            Path.Combine(result.DvdFolder!, "VIDEO_TS", "VIDEO_TS.VOB")]));
        var scan = await new DiscSourceImportService().ScanAsync(result.DvdFolder!, ShortTitles);
        Assert.False(scan.IsBluRay);
        // Durations are rounded to the nearest half second, so 1.97 s becomes round(3.94) / 2 =
        // 2.0; titles come back in input order.
        Assert.Equal([2.0, 1.5], scan.Titles.Select(title => Math.Round(title.Duration.TotalSeconds * 2) / 2));
        // The primary volume descriptor (sector 16) holds the volume id at byte 40.
        using (var iso = File.OpenRead(result.IsoPath!))
        {
            // The volume id is 32 ASCII bytes padded with spaces, hence TrimEnd; the title's space
            // comes back as an underscore and its letters in upper case.
            var descriptor = new byte[2048];
            iso.Seek(16 * 2048, SeekOrigin.Begin);
            iso.ReadExactly(descriptor);
            Assert.Equal("HOLIDAY_2026", Encoding.ASCII.GetString(descriptor, 40, 32).TrimEnd());
        }
        // Encoding progress is reported strictly between 0 and 80 percent.
        Assert.Contains(progress, update => update.Stage == "Encoding the titles" && update.Percent is > 0 and < 80);
        Assert.Equal(100, progress[^1].Percent);

        // Without a menu, PAL and 4:3, the titles still make a disc; the longest is the main title.
        var plain = await new DvdAuthoringService(Locator).CreateAsync([items[1], items[0]], new DiscAuthoringOptions { OutputDirectory = output,
            DiscTitle = "Plain", Standard = DiscStandard.Pal, Widescreen = false, MenuTheme = DiscMenuTheme.None, CreateIso = false });
        // A second disc in the same output folder, with the items reversed, reads back in its own
        // input order.
        scan = await new DiscSourceImportService().ScanAsync(plain.DvdFolder!, ShortTitles);
        // The 2 s item is marked as the main title even though it comes second.
        Assert.Equal([(1.5, false), (2.0, true)], scan.Titles.Select(title => (Math.Round(title.Duration.TotalSeconds * 2) / 2, title.IsMainTitle)));
    }

    [Fact]
    public async Task CreatesABluRayThroughTheMuxerThatReadsBack()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("clip.mkv", 2));
        string output = media.PathOf("out");

        var result = await new BluRayAuthoringService(Locator, muxerPath: Muxer()).CreateAsync([item], BluRay(output));

        Assert.Equal(["Film", "Film.iso"], Listing(output));
        Assert.Equal(Path.Combine(output, "Film"), result.BluRayFolder);
        // One clip gives exactly one playlist title.
        var title = Assert.Single((await new DiscSourceImportService().ScanAsync(result.BluRayFolder!, ShortTitles)).Titles);
        // The range allows for the encoder rounding the 2 s clip.
        Assert.InRange(title.Duration.TotalSeconds, 1.9, 2.2);
        Assert.Equal(["h264", "ac3"], title.Tracks.Select(track => track.Codec));
        // The ISO must be larger than the stream file, since it holds that file plus the disc's
        // file system.
        Assert.True(new FileInfo(result.IsoPath!).Length > new FileInfo(Path.Combine(result.BluRayFolder!, "BDMV", "STREAM", "00000.m2ts")).Length);
    }

    [Fact]
    public async Task AFaultAtPublishingLeavesTheOutputFolderAsItWasAndStaleWorkIsRecovered()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("clip.mkv", 1));
        string output = Directory.CreateDirectory(media.PathOf("out")).FullName;
        // A plain file already named "Film" forces the disc folder onto another name, "Film (2)".
        File.WriteAllText(Path.Combine(output, "Film"), "a file the disc folder must not replace");
        // Builds an injector that fails at one publishing point, optionally making the folder
        // rollback fail too.
        BluRayAuthoringFaultInjection Fault(BluRayFaultPoint point, bool failFolderRollback = false) => new(new HashSet<BluRayFaultPoint> { point }, failFolderRollback);

        // Both results were published (the folder as "Film (2)"), and both go back.
        await Assert.ThrowsAsync<IOException>(() => new BluRayAuthoringService(Locator, Fault(BluRayFaultPoint.AfterIsoPublish), Muxer()).CreateAsync([item], BluRay(output)));
        // Only the pre-existing file is left after the rollback.
        Assert.Equal(["Film"], Listing(output));

        // A folder whose rollback fails stays, with the work folder and its journal ...
        await Assert.ThrowsAsync<IOException>(() =>
            new BluRayAuthoringService(Locator, Fault(BluRayFaultPoint.BeforeIsoPublish, failFolderRollback: true), Muxer()).CreateAsync([item], BluRay(output)));
        // Names starting with a dot are work folders; the rest are the published results.
        var left = Listing(output);
        Assert.Equal(["Film", "Film (2)"], left.Where(name => !name.StartsWith('.')));
        Assert.Single(left, name => name.StartsWith(".fvc-bluray-"));

        // ... until the next run recovers the stale work before it starts, even when it is cancelled at once.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new BluRayAuthoringService(Locator, muxerPath: Muxer()).CreateAsync([item], BluRay(output), null, new CancellationToken(true)));
        // The already-cancelled run still removes the stale folder and work folder, leaving only
        // the original file.
        Assert.Equal(["Film"], Listing(output));
    }

    [Fact]
    public async Task TooMuchVideoIsRefusedBeforeAnyEncoding()
    {
        using var media = new TestMedia();
        // The file does not exist; refusal must come from the three-hour duration alone, before
        // anything reads the file.
        MediaItem[] film = [new() { FilePath = media.PathOf("missing.mkv"), Duration = TimeSpan.FromHours(3) }];
        string output = media.PathOf("out");
        var dvd = new DiscAuthoringOptions { OutputDirectory = output, Quality = DiscQuality.High };

        await Assert.ThrowsAsync<InvalidOperationException>(() => new DvdAuthoringService(Locator).CreateAsync(film, dvd));
        var bluRay = new DiscAuthoringOptions { OutputDirectory = output, Capacity = DiscCapacity.Bd25, Quality = DiscQuality.High };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new BluRayAuthoringService(Locator, muxerPath: Muxer()).CreateAsync(film, bluRay));
        // Neither refused run created the output folder.
        Assert.False(Directory.Exists(output));

        // Fit to disc spreads what the disc holds over the running time, but not below
        // BuildDvdTitle's 1500 kbps: three hours fit a DVD-5 at 3115 kbps, twelve do not.
        var fit = DiscAuthoring.Estimate(film, new DiscAuthoringOptions { OutputDirectory = output });
        Assert.Equal((true, 3115), (fit.Fits, fit.VideoBitrateKbps));
        // Duration is settable, so the same item is reused for the twelve-hour case.
        film[0].Duration = TimeSpan.FromHours(12);
        Assert.False(DiscAuthoring.Estimate(film, new DiscAuthoringOptions { OutputDirectory = output }).Fits);
    }

    private sealed class Recorder<T>(List<T> values) : IProgress<T>
    {
        /// <summary>
        /// Adds under a lock on the list, so reports arriving from several threads cannot corrupt
        /// it.
        /// </summary>
        public void Report(T value) { lock (values) values.Add(value); }
    }
}
