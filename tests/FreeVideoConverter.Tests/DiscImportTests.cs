/*
 * Builds minimal DVD VIDEO_TS and Blu-ray BDMV folders byte by byte and scans them with
 * DiscSourceImportService. It checks durations, chapters, tracks and languages. Scanned titles are
 * turned into media items through DiscTitleMediaItemAdapter, whose prepared files must disappear
 * on release and dispose. Theories cover short and duplicate title filtering, and the error codes
 * for protected, damaged or incomplete folders. Further theories cover DiscSourceUtilities
 * readers: bounds checks, BCD times, language codes and keeping reads inside the disc folder.
 * WriteDvd, Mpls and Packets produce the control and stream files, so their offsets must line up
 * with what the readers parse.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class DiscImportTests
{
    /// <summary>
    /// At 1.2 s, the half-second DVD title counts as short, while the 1.5 s playlist and the 2 s
    /// titles pass.
    /// </summary>
    private static readonly DiscSourceScanOptions ShortTitles = new() { MinimumTitleDuration = TimeSpan.FromSeconds(1.2) };
    /// <summary>
    /// ffmpeg arguments for a small DVD-compliant MPEG-2 clip.
    /// </summary>
    private static readonly string[] DvdVideo = ["-target", "ntsc-dvd", "-s", "352x240", "-b:v", "800k"];
    /// <summary>
    /// ffmpeg arguments for an H.264 and AC-3 clip written in 192-byte M2TS packets.
    /// </summary>
    private static readonly string[] BluRayClip = ["-c:v", "libx264", "-preset", "ultrafast", "-c:a", "ac3", "-f", "mpegts", "-mpegts_m2ts_mode", "1"];

    [Fact]
    public async Task DvdFolderImportsATitleThatFfprobeReads()
    {
        using var media = new TestMedia();
        string vob = media.Clip("title.vob", 2, extra: DvdVideo);
        // Sector count truncated to whole 2048-byte sectors.
        uint sectors = (uint)(new FileInfo(vob).Length / 2048);
        string disc = media.PathOf("MOVIE");
        // One title of two one-second cells split at half the sectors; with 1000 sectors the cells
        // are 0–499 and 500–999, giving chapters at 0 and 1 s.
        WriteDvd(disc, [1], [[(1, 0, sectors / 2 - 1), (1, sectors / 2, sectors - 1)]], vob);
        var progress = new Recorder<DiscSourceProgress>();

        var scan = await new DiscSourceImportService().ScanAsync(disc, ShortTitles, progress: progress);

        var title = Assert.Single(scan.Titles);
        Assert.False(scan.IsBluRay);
        // The duration comes from the IFO cell times, so it is exactly 2 s rather than the clip's
        // measured length.
        Assert.Equal(TimeSpan.FromSeconds(2), title.Duration);
        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(1)], title.Chapters.Select(chapter => chapter.Start));
        // The "en" written into the VTS file comes back as "eng".
        Assert.Equal("eng", title.Tracks.Single(track => track.Kind == DiscSourceTrackKind.Audio).Language);
        Assert.Equal(100, progress.Values[^1].Percent);
        // Percents never go down: the reported sequence equals its own sorted copy.
        Assert.Equal(progress.Values.Select(value => value.Percent).Order(), progress.Values.Select(value => value.Percent));

        await using var adapter = new DiscTitleMediaItemAdapter(new FfmpegLocator());
        var item = Assert.Single(await adapter.CreateMediaItemsAsync(scan.Titles));
        Assert.True(item.IsDisc);
        Assert.Equal(item.FilePath, item.EffectiveInputPath);
        // The two cells span every sector, so the prepared file is the whole VOB.
        Assert.Equal(new FileInfo(vob).Length, new FileInfo(item.FilePath).Length);
        Assert.Equal(("mpeg2video", "ac3"), (item.VideoCodec, item.AudioCodec));
        // This duration is ffprobe's measurement of the prepared file, hence the tolerance.
        Assert.InRange(item.Duration.TotalSeconds, 1.8, 2.2);
        Assert.Equal("eng", item.AudioTracks[0].Language);
        Assert.Equal(2, item.Chapters.Count);
        // The item title joins the disc folder name and the title name.
        Assert.Equal("MOVIE - DVD Title 1", item.Title);
        Assert.True(adapter.TryGetPreparationInfo(item, out var preparation));
        Assert.Same(title, preparation.Source);

        // A project keeps the title as JSON and prepares it again with the same identity.
        string json = JsonSerializer.Serialize(new VideoProjectDiscTitle { Title = title });
        // A JSON round trip yields a new title object, not the scanned one.
        var restored = JsonSerializer.Deserialize<VideoProjectDiscTitle>(json)!.Title!;
        var again = Assert.Single(await adapter.CreateMediaItemsAsync([restored]));
        Assert.Equal(item.SourceIdentity, again.SourceIdentity);
        // Preparing again writes a new file while keeping the same source identity.
        Assert.NotEqual(item.FilePath, again.FilePath);

        // Release deletes the prepared file and forgets the item, so preparation info is no longer
        // found.
        await adapter.ReleaseAsync(item);
        Assert.False(File.Exists(item.FilePath));
        Assert.Empty(item.DiscTitles);
        Assert.False(adapter.TryGetPreparationInfo(item, out _));
        // Disposal deletes files still held, here the second preparation.
        await adapter.DisposeAsync();
        Assert.False(File.Exists(again.FilePath));
    }

    [Fact]
    public async Task BluRayFolderImportsAPlaylistThatFfprobeReads()
    {
        using var media = new TestMedia();
        string clip = media.Clip("clip.m2ts", 2, extra: BluRayClip);
        // The clip's start time is read with the invariant culture so a decimal comma cannot break
        // parsing.
        double start = double.Parse(TestMedia.Run("ffprobe", ["-v", "error", "-show_entries", "format=start_time", "-of", "csv=p=0", clip]), System.Globalization.CultureInfo.InvariantCulture);
        // Playlist times count 45000 per second, so 67500 makes a 1.5 s playlist starting where
        // the clip starts.
        uint inTime = (uint)Math.Round(start * 45000), outTime = inTime + 67500;
        string disc = media.PathOf("FILM");
        // Chapter marks at the playlist start and one second later.
        WriteBluRay(disc, File.ReadAllBytes(clip), Mpls([("00000", inTime, outTime)], [inTime, inTime + 45000]));

        // Scanning the BDMV folder itself is accepted, as well as the disc root.
        var scan = await new DiscSourceImportService().ScanAsync(Path.Combine(disc, "BDMV"), ShortTitles);

        var title = Assert.Single(scan.Titles);
        Assert.True(scan.IsBluRay);
        Assert.Equal(TimeSpan.FromSeconds(1.5), title.Duration);
        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(1)], title.Chapters.Select(chapter => chapter.Start));
        Assert.Equal(["h264", "ac3"], title.Tracks.Select(track => track.Codec));
        // Track 1 is the audio entry that Mpls writes with "eng".
        Assert.Equal("eng", title.Tracks[1].Language);

        await using var adapter = new DiscTitleMediaItemAdapter(new FfmpegLocator());
        var item = Assert.Single(await adapter.CreateMediaItemsAsync(scan.Titles));
        Assert.Equal(("h264", "ac3"), (item.VideoCodec, item.AudioCodec));
        Assert.InRange(item.Duration.TotalSeconds, 1.3, 1.7);
        Assert.Equal("eng", item.AudioTracks[0].Language);
        Assert.Equal("FILM - Blu-ray Playlist 00000", item.Title);
        await adapter.ReleaseAsync(item);
        Assert.False(File.Exists(item.FilePath));
    }

    [Theory]
    [InlineData(false, false, new[] { "DVD Title 1" })]
    [InlineData(true, false, new[] { "DVD Title 1", "DVD Title 3" })]
    [InlineData(false, true, new[] { "DVD Title 1", "DVD Title 2" })]
    public async Task ShortAndDuplicateTitlesAreFiltered(bool includeShort, bool includeDuplicates, string[] expected)
    {
        using var media = new TestMedia();
        string vob = media.PathOf("vob");
        // Four zeroed sectors are enough, since this test only scans the control files.
        File.WriteAllBytes(vob, new byte[4 * 2048]);
        string disc = media.PathOf("disc");
        // Global titles 1 and 2 play the same cells; title 3 is half a second long.
        WriteDvd(disc, [1, 1, 2], [[(1, 0, 1), (1, 2, 3)], [(0.5, 0, 0)]], vob);
        var options = ShortTitles with { IncludeShortTitles = includeShort, IncludeDuplicateTitles = includeDuplicates };

        var scan = await new DiscSourceImportService().ScanAsync(disc, options);

        Assert.Equal(expected, scan.Titles.Select(title => title.Name));
        // Every title not listed is counted as filtered, so the two lists together always hold all
        // three.
        Assert.Equal(3 - expected.Length, scan.FilteredTitles.Count);
        // The longest title is the main one, which the title picker checks.
        Assert.Equal("DVD Title 1", scan.Titles.Single(title => title.IsMainTitle).Name);
    }

    [Theory]
    [InlineData("aacs", DiscSourceErrorCode.ProtectedSource)]
    [InlineData("encrypted m2ts", DiscSourceErrorCode.ProtectedSource)]
    [InlineData("css", DiscSourceErrorCode.ProtectedSource)]
    [InlineData("plain folder", DiscSourceErrorCode.UnsupportedSource)]
    [InlineData("VIDEO_TS without IFO", DiscSourceErrorCode.MissingControlFile)]
    [InlineData("missing clip", DiscSourceErrorCode.MissingMedia)]
    [InlineData("too many playlists", DiscSourceErrorCode.InvalidControlFile)]
    [InlineData("damaged playlist", DiscSourceErrorCode.InvalidControlFile)]
    [InlineData("title table pointer overflows", DiscSourceErrorCode.InvalidControlFile)]
    [InlineData("cells past the VOB", DiscSourceErrorCode.MissingMedia)]
    public async Task UnreadableFoldersFailWithTheirCode(string damage, DiscSourceErrorCode code)
    {
        using var media = new TestMedia();
        string disc = media.PathOf("disc");
        string vob = media.PathOf("vob");
        var sector = new byte[2048];
        if (damage == "css")
        {
            // A video PES packet after the pack header, with its scrambling bits set.
            sector[16] = 1;
            sector[17] = 0xE0;
            sector[20] = 0xB0;
        }
        File.WriteAllBytes(vob, sector);
        // A valid one-second playlist shared by the Blu-ray cases that damage something else.
        byte[] playlist = Mpls([("00000", 0, 90000)], []);
        var options = ShortTitles;
        switch (damage)
        {
            case "aacs":
                // The clip's packets look unencrypted; the AACS folder alone must mark the source
                // protected.
                WriteBluRay(disc, Packets(32), playlist);
                Directory.CreateDirectory(Path.Combine(disc, "AACS"));
                break;
            case "encrypted m2ts":
                // Only the first packet has the sync byte; the 31 zeroed packets lack it.
                WriteBluRay(disc, [.. Packets(1), .. new byte[192 * 31]], playlist);
                break;
            case "plain folder":
                Directory.CreateDirectory(disc);
                break;
            case "VIDEO_TS without IFO":
                // The scan is pointed at an empty VIDEO_TS folder.
                disc = Directory.CreateDirectory(Path.Combine(disc, "VIDEO_TS")).FullName;
                break;
            case "missing clip":
                // The playlist names clip 00001, but only 00000.m2ts is written.
                WriteBluRay(disc, Packets(1), Mpls([("00001", 0, 90000)], []));
                break;
            case "too many playlists":
                WriteBluRay(disc, Packets(1), playlist);
                // With at most zero playlists allowed, the single playlist is already too many.
                options = options with { MaximumPlaylists = 0 };
                break;
            case "damaged playlist":
                // Cut to its first 40 bytes, the playlist ends inside its item section.
                WriteBluRay(disc, Packets(1), playlist[..40]);
                break;
            case "title table pointer overflows":
                // 0x100000 sectors of 2048 bytes is 2^31 bytes, one past int.MaxValue.
                WriteDvd(disc, [1], [[(1, 0, 0)]], vob, titleTableSector: 0x100000);
                break;
            case "cells past the VOB":
                // Cells 0 to 3 need four sectors, but the VOB holds one.
                WriteDvd(disc, [1], [[(1, 0, 3)]], vob);
                break;
            default:
                // Reached only by the "css" case, which writes a one-sector VOB carrying the
                // scrambled packet above.
                WriteDvd(disc, [1], [[(1, 0, 0)]], vob);
                break;
        }
        var error = await Assert.ThrowsAsync<DiscSourceException>(() => new DiscSourceImportService().ScanAsync(disc, options));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task BluRayStreamEntriesOfEveryTypeGiveTheirPid()
    {
        using var media = new TestMedia();
        string disc = media.PathOf("disc");
        // Subtitle entries of stream types 2 (subpath, subclip, PID) and 3 (subpath, PID).
        byte[][] subtitles = [[2, 0, 0, 0x12, 0x00, 0, 0, 0, 0], [3, 0, 0x12, 0x01, 0, 0, 0, 0, 0]];
        WriteBluRay(disc, Packets(1), Mpls([("00000", 0, 90000)], [], subtitles));

        var scan = await new DiscSourceImportService().ScanAsync(disc, ShortTitles);

        var tracks = Assert.Single(scan.Titles).Tracks.Where(track => track.Kind == DiscSourceTrackKind.Subtitle);
        // Each PID comes from the two bytes after the type-specific prefix: 0x12,0x00 gives 0x1200
        // and 0x12,0x01 gives 0x1201.
        Assert.Equal([0x1200, 0x1201], tracks.Select(track => track.StreamId));
    }

    [Fact]
    public async Task AFailedTitleReleasesTheTitlesPreparedBeforeIt()
    {
        using var media = new TestMedia();
        string vob = media.Clip("title.vob", 1, extra: DvdVideo);
        // A title whose one cell covers the whole real VOB.
        var good = new DiscSourceTitle("dvd:good", 1, "Good", TimeSpan.FromSeconds(1),
            [new DiscSourceSegment(0, "cell", [new DiscSourceFileExtent(vob, 0, new FileInfo(vob).Length)], TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1))], [], []);
        // A title whose cell points at a file that does not exist.
        var gone = new DiscSourceTitle("dvd:gone", 2, "Gone", TimeSpan.FromSeconds(1),
            [new DiscSourceSegment(0, "cell", [new DiscSourceFileExtent(media.PathOf("gone.vob"), 0, 2048)], TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1))], [], []);
        string cache = AppDataPaths.UnderProduct("Cache", "DiscTitles");
        // Cache folders present before the run, so folders left by other runs are not counted.
        string[] before = Directory.Exists(cache) ? Directory.GetDirectories(cache) : [];
        await using var adapter = new DiscTitleMediaItemAdapter(new FfmpegLocator());

        // The good title is prepared first; the missing file then fails the whole call.
        await Assert.ThrowsAsync<FileNotFoundException>(() => adapter.CreateMediaItemsAsync([good, gone]));

        // The cache holds the same folders as before, so the good title's preparation was removed.
        Assert.Equal(before.Order(), Directory.GetDirectories(cache).Order());
    }

    [Theory]
    [InlineData(-1, 1)]
    [InlineData(0, -1)]
    [InlineData(3, 2)]
    [InlineData(int.MaxValue, 2)]
    public void ReadsPastTheDataAreInvalidData(int offset, int length)
    {
        // Each case asks for bytes outside the four: a negative offset, a negative length, bytes
        // 3–4, or an offset whose sum with the length passes int.MaxValue.
        byte[] data = [1, 2, 3, 4];
        Assert.Throws<InvalidDataException>(() => DiscSourceUtilities.Ensure(data, offset, length));
        // U16 reads big-endian: bytes 3 and 4 give 0x0304.
        Assert.Equal(0x0304, DiscSourceUtilities.U16(data, 2));
        // U32 at offset 1 needs bytes 1 to 4, one past the end.
        Assert.Throws<InvalidDataException>(() => DiscSourceUtilities.U32(data, 1));
    }

    [Theory]
    [InlineData("010203D5", 3723 + 15 / (30000d / 1001))]
    [InlineData("00001045", 10.2)]
    [InlineData("00001005", 10)]
    [InlineData("000A0000", double.NaN)]
    [InlineData("00600000", double.NaN)]
    [InlineData("000000", double.NaN)]
    public void DvdTimesAreBcdWithTheirFrameRate(string hex, double seconds)
    {
        // The NaN rows expect InvalidDataException: 0x0A is not a decimal digit, 0x60 is 60
        // minutes, and three bytes are too short.
        byte[] value = Convert.FromHexString(hex);
        if (double.IsNaN(seconds)) Assert.Throws<InvalidDataException>(() => DiscSourceUtilities.DvdTime(value));
        else Assert.Equal(seconds, DiscSourceUtilities.DvdTime(value).TotalSeconds, 3);
    }

    [Theory]
    [InlineData("en", "eng")]
    [InlineData("DE", "deu")]
    [InlineData("ger", "deu")]
    [InlineData("fra", "fra")]
    [InlineData("e1", "und")]
    public void LanguagesGetOneThreeLetterCode(string code, string expected)
        => Assert.Equal(expected, DiscSourceUtilities.NormalizeLanguage(code));

    [Theory]
    [InlineData("inside/file.bin", null)]
    [InlineData("inside/../../outside.bin", DiscSourceErrorCode.UnsafePath)]
    [InlineData("inside/link.bin", DiscSourceErrorCode.UnsafePath)]
    [InlineData("inside/missing.bin", DiscSourceErrorCode.MissingMedia)]
    public void OnlyFilesInsideTheDiscFolderAreRead(string relative, DiscSourceErrorCode? code)
    {
        using var media = new TestMedia();
        string root = Directory.CreateDirectory(media.PathOf("root")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "inside"));
        File.WriteAllBytes(Path.Combine(root, "inside", "file.bin"), [1]);
        File.WriteAllBytes(media.PathOf("outside.bin"), [2]);
        File.CreateSymbolicLink(Path.Combine(root, "inside", "link.bin"), media.PathOf("outside.bin"));
        string path = Path.Combine(root, relative);
        if (code is null)
        {
            // A path accepted once is accepted again unchanged.
            string safe = DiscSourceUtilities.RequireSafeFile(root, path);
            Assert.Equal(safe, DiscSourceUtilities.RequireSafeFile(root, safe));
            // FindFile matches "FILE.BIN" to file.bin and returns the same path RequireSafeFile
            // gives.
            Assert.Equal(DiscSourceUtilities.FindFile(Path.Combine(root, "inside"), "FILE.BIN"), safe);
        }
        else Assert.Equal(code, Assert.Throws<DiscSourceException>(() => DiscSourceUtilities.RequireSafeFile(root, path)).Code);
    }

    /// <summary>
    /// A VIDEO_TS folder laid out as inventory disc.md §4 describes: global title g plays VTS title
    /// vtsTitleOf[g]; VTS title t is one PGC whose cells (seconds, first and last sector) are its chapters.
    /// </summary>
    private static void WriteDvd(string disc, byte[] vtsTitleOf, (double Seconds, uint First, uint Last)[][] titles, string vob, uint titleTableSector = 1)
    {
        // All titles play from one VOB, copied in as the first file of title set 1.
        string root = Directory.CreateDirectory(Path.Combine(disc, "VIDEO_TS")).FullName;
        File.Copy(vob, Path.Combine(root, "VTS_01_1.VOB"));
        var vmg = new byte[4096];
        Encoding.ASCII.GetBytes("DVDVIDEO-VMG").CopyTo(vmg, 0);
        // Sector of the title table; 1 places it at byte 2048, where the loop below writes it.
        Put32(vmg, 0xC4, titleTableSector);
        Put16(vmg, 2048, vtsTitleOf.Length);
        // Last byte of the title table: an 8-byte header plus 12 bytes per title, minus one; three
        // titles give 43.
        Put32(vmg, 2052, (uint)(8 + 12 * vtsTitleOf.Length - 1));
        for (int global = 0; global < vtsTitleOf.Length; global++)
        {
            int entry = 2056 + 12 * global;
            vmg[entry + 1] = 1;
            // Chapter count of the mapped VTS title, one per cell.
            Put16(vmg, entry + 2, titles[vtsTitleOf[global] - 1].Length);
            vmg[entry + 6] = 1;
            vmg[entry + 7] = vtsTitleOf[global];
        }
        File.WriteAllBytes(Path.Combine(root, "VIDEO_TS.IFO"), vmg);

        // Four sectors: header, chapter table at sector 1 and PGC table at sector 2, matching the
        // 1 and 2 written next.
        var vts = new byte[8192];
        Encoding.ASCII.GetBytes("DVDVIDEO-VTS").CopyTo(vts, 0);
        Put32(vts, 0xC8, 1);
        Put32(vts, 0xCC, 2);
        Put16(vts, 0x202, 1);
        "\0\u0001en"u8.ToArray().CopyTo(vts, 0x204);
        Put16(vts, 2048, titles.Length);
        // Last byte of the chapter table: 8-byte header, 4-byte pointer per title and 4 bytes per
        // chapter, minus one.
        Put32(vts, 2052, (uint)(8 + 4 * titles.Length + 4 * titles.Sum(cells => cells.Length) - 1));
        Put16(vts, 4096, titles.Length);
        // Chapter entries start after the pointer array; PGCs start after the 8-byte header and an
        // 8-byte entry per title.
        int chapter = 8 + 4 * titles.Length, pgc = 8 + 8 * titles.Length;
        for (int title = 0; title < titles.Length; title++)
        {
            var cells = titles[title];
            Put32(vts, 2056 + 4 * title, (uint)chapter);
            Put32(vts, 4096 + 12 + 8 * title, (uint)pgc);
            int at = 4096 + pgc;
            // Programs and cells both equal the cell count, one program per cell.
            vts[at + 2] = vts[at + 3] = (byte)cells.Length;
            DvdTime(vts, at + 4, cells.Sum(cell => cell.Seconds));
            vts[at + 0x0C] = 0x80;
            // These offsets, relative to the PGC, match the program map at 0xEC and the cell table
            // at 0xF0 written below.
            Put16(vts, at + 0xE6, 0xEC);
            Put16(vts, at + 0xE8, 0xF0);
            for (int cell = 0; cell < cells.Length; cell++)
            {
                // Chapter entry: title number, then program number.
                Put16(vts, 2048 + chapter, title + 1);
                Put16(vts, 2048 + chapter + 2, cell + 1);
                chapter += 4;
                vts[at + 0xEC + cell] = (byte)(cell + 1);
                // 24-byte cell entry with its playback time, first sector and last sector.
                int entry = at + 0xF0 + 24 * cell;
                DvdTime(vts, entry + 4, cells[cell].Seconds);
                Put32(vts, entry + 8, cells[cell].First);
                Put32(vts, entry + 20, cells[cell].Last);
            }
            // The next PGC follows this one's 0xF0-byte header and its cell entries.
            pgc += 0xF0 + 24 * cells.Length;
        }
        // Last byte of the PGC table.
        Put32(vts, 4100, (uint)(pgc - 1));
        File.WriteAllBytes(Path.Combine(root, "VTS_01_0.IFO"), vts);
    }

    /// <summary>
    /// BCD time at 29.97 fps.
    /// </summary>
    private static void DvdTime(byte[] data, int offset, double seconds)
    {
        // Two decimal digits per byte: 45 becomes 4 * 16 + 5 = 0x45.
        static byte Bcd(int value) => (byte)(value / 10 * 16 + value % 10);
        // Hours and minutes stay zero, so only times under 60 s are written correctly.
        data[offset + 2] = Bcd((int)seconds);
        // Frames are the fraction times 29.97, so 0.5 s gives round(14.985) = 15, written as 0x15
        // with 0xC0 added.
        data[offset + 3] = (byte)(0xC0 | Bcd((int)Math.Round((seconds % 1) * 30000 / 1001)));
    }

    private static void WriteBluRay(string disc, byte[] clip, byte[] playlist)
    {
        string bdmv = Path.Combine(disc, "BDMV");
        Directory.CreateDirectory(Path.Combine(bdmv, "PLAYLIST"));
        Directory.CreateDirectory(Path.Combine(bdmv, "STREAM"));
        // An index file of only its type tag and 32 zeroed bytes.
        File.WriteAllBytes(Path.Combine(bdmv, "index.bdmv"), [.. "INDX0200"u8, .. new byte[32]]);
        File.WriteAllBytes(Path.Combine(bdmv, "PLAYLIST", "00000.mpls"), playlist);
        File.WriteAllBytes(Path.Combine(bdmv, "STREAM", "00000.m2ts"), clip);
    }

    /// <summary>
    /// An MPLS with one PlayItem per clip, each with an H.264 video and an English AC-3 audio entry
    /// and the given PG subtitle entries, and chapter marks on the first item.
    /// </summary>
    private static byte[] Mpls((string Clip, uint In, uint Out)[] items, uint[] marks, byte[][]? subtitles = null)
    {
        subtitles ??= [];
        // The subtitle entry count sits at byte 4 of the stream table, so it matches the entries
        // appended below.
        var stn = new List<byte> { 0, 0, 1, 1, (byte)subtitles.Length, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        stn.AddRange([9, 1, 0x10, 0x11, 0, 0, 0, 0, 0, 0, 5, 0x1B, 0x61, 0, 0, 0]);
        stn.AddRange([9, 1, 0x11, 0x00, 0, 0, 0, 0, 0, 0, 5, 0x81, 0x31, (byte)'e', (byte)'n', (byte)'g']);
        foreach (byte[] entry in subtitles) stn.AddRange([9, .. entry, 5, 0x90, (byte)'e', (byte)'n', (byte)'g', 0]);
        var playlist = new List<byte> { 0, 0, 0, (byte)items.Length, 0, 0 };
        foreach (var (clip, inTime, outTime) in items)
        {
            // Each PlayItem is 32 fixed bytes, a 2-byte stream table length and the stream table.
            byte[] item = new byte[32 + 2 + stn.Count];
            Encoding.ASCII.GetBytes(clip + "M2TS").CopyTo(item, 0);
            item[10] = 1;
            Put32(item, 12, inTime);
            Put32(item, 16, outTime);
            Put16(item, 32, stn.Count);
            stn.CopyTo(item, 34);
            // Each PlayItem is preceded by its big-endian 16-bit length.
            playlist.AddRange([(byte)(item.Length >> 8), (byte)item.Length, .. item]);
        }
        // The mark section is a 4-byte length, a 2-byte count and 14 bytes per mark, with the time
        // at +4.
        var mark = new byte[6 + 14 * marks.Length];
        Put32(mark, 0, (uint)(2 + 14 * marks.Length));
        Put16(mark, 4, marks.Length);
        for (int index = 0; index < marks.Length; index++)
        {
            mark[6 + 14 * index + 1] = 1;
            Put32(mark, 6 + 14 * index + 4, marks[index]);
        }
        var header = new byte[24];
        Encoding.ASCII.GetBytes("MPLS0200").CopyTo(header, 0);
        // The playlist section starts at byte 20 with its 4-byte length, so its items start at 24.
        Put32(header, 8, 20);
        // The mark section follows the playlist: 20 + 4 + its length.
        Put32(header, 12, (uint)(20 + 4 + playlist.Count));
        Put32(header, 20, (uint)playlist.Count);
        return [.. header, .. playlist, .. mark];
    }

    /// <summary>
    /// Empty 192-byte source packets with the 0x47 sync byte where an unencrypted clip has it.
    /// </summary>
    private static byte[] Packets(int count)
    {
        var data = new byte[192 * count];
        for (int packet = 0; packet < count; packet++) data[192 * packet + 4] = 0x47;
        return data;
    }

    private static void Put16(byte[] data, int offset, int value) => BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset), (ushort)value);

    private static void Put32(byte[] data, int offset, uint value) => BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset), value);

    /// <summary>
    /// Records reports as they are made; Progress&lt;T&gt; would post them later.
    /// </summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Values { get; } = [];
        /// <summary>
        /// No lock: reports arrive synchronously from the scan, unlike the other file's recorder.
        /// </summary>
        public void Report(T value) => Values.Add(value);
    }
}
