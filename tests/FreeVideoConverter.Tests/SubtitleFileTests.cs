/*
 * Tests the subtitle service and models against files written into a TestMedia temporary folder,
 * which is deleted when each test ends. SRT and ASS files must load into the same cues and save
 * back unchanged, and WebVTT files must load. Malformed files and unusable cues must raise
 * InvalidDataException. Style values must normalise to usable ones, and ASS colours must convert
 * between RGB and BGR order. A studio subtitle file must be deleted on dispose unless it was
 * detached.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>Subtitle files as the editor and the online search load and save them.</summary>
public sealed class SubtitleFileTests
{
    /// <summary>
    /// Uses CRLF line ends and holds the same two cues as the Ass text, so one theory can expect
    /// identical cues from both formats.
    /// </summary>
    private const string Srt = "1\r\n00:00:01,000 --> 00:00:02,500\r\nHello, {there}\r\nsecond line\r\n\r\n2\r\n00:01:03,250 --> 00:01:04,000\r\nBye\r\n";
    private const string Ass = """
        [Script Info]
        ScriptType: v4.00+

        [V4+ Styles]
        Format: Name, Fontname, Fontsize, PrimaryColour, OutlineColour, Bold, Italic, Outline, Shadow, Alignment, MarginL, MarginV
        Style: Default,Verdana,36,&H0000FFFF,&H00332211,-1,0,3,0,8,10,40

        [Events]
        Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text
        Dialogue: 0,0:00:01.00,0:00:02.50,Default,,0,0,0,,Hello, \{there\}\Nsecond line
        Dialogue: 0,0:01:03.25,0:01:04.00,Default,,0,0,0,,Bye
        """;

    /// <summary>
    /// xUnit builds a new class instance for each test case, so every test gets its own service.
    /// </summary>
    private readonly SubtitleFileService _service = new();

    [Theory]
    [InlineData("movie.srt", Srt, SubtitleFileFormat.SubRip)]
    [InlineData("movie.ass", Ass, SubtitleFileFormat.AdvancedSubStationAlpha)]
    public async Task SubRipAndAssLoadAndSaveBackWithTheSameCuesAndStyle(string name, string text, SubtitleFileFormat format)
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf(name), text);
        var loaded = await _service.LoadAsync(media.PathOf(name));
        Assert.Equal(format, loaded.Format);
        // A literal {there} in SRT and an escaped \{there\} in ASS must both load as plain braces.
        // The SRT line break and the ASS \N must both become Environment.NewLine.
        Assert.Equal([$"Hello, {{there}}{Environment.NewLine}second line", "Bye"], loaded.Cues.Select(cue => cue.Text));
        // 00:01:03,250 in SRT and 0:01:03.25 in ASS both come to 60 + 3.25 = 63.25 seconds.
        Assert.Equal(TimeSpan.FromSeconds(63.25), loaded.Cues[1].Start);

        // The copy gets a new name in the same folder, so overwrite: false meets no existing file.
        await _service.SaveAsync(loaded, media.PathOf("copy" + Path.GetExtension(name)), format, overwrite: false);
        var copy = await _service.LoadAsync(media.PathOf("copy" + Path.GetExtension(name)));
        Assert.Equal(loaded.Cues.Select(cue => (cue.Start, cue.End, cue.Text)), copy.Cues.Select(cue => (cue.Start, cue.End, cue.Text)));
        Assert.Equal(loaded.Style, copy.Style);
        // Traces the ASS Style line. &H0000FFFF is read in BGR order as #FFFF00, &H00332211 as
        // #112233, Bold -1 as true and Alignment 8 as TopCenter.
        if (format == SubtitleFileFormat.AdvancedSubStationAlpha)
            Assert.Equal(new SubtitleStyle { FontFamily = "Verdana", FontSize = 36, PrimaryColor = "#FFFF00", OutlineColor = "#112233", Bold = true, OutlineWidth = 3, ShadowDepth = 0, Position = SubtitlePosition.TopCenter, MarginHorizontal = 10, MarginVertical = 40 }, copy.Style);
    }

    [Fact]
    public async Task AWebVttFileLoads()
    {
        using var media = new TestMedia();
        // The header text, NOTE block, STYLE block, cue identifier "intro" and the cue setting
        // align:start must all be passed over. The short mm:ss.fff form must also be accepted.
        File.WriteAllText(media.PathOf("movie.vtt"), "WEBVTT - from the web\n\nNOTE a remark\n\nSTYLE\n::cue { color: lime }\n\nintro\n00:01.000 --> 00:02.500 align:start\nHello\n\n01:00:03.000 --> 01:00:04.000\nBye\n");
        var document = await _service.LoadAsync(media.PathOf("movie.vtt"));
        // 01:00:03.000 is 3600 + 3 = 3603 seconds.
        Assert.Equal([("Hello", 1.0, 2.5), ("Bye", 3603.0, 3604.0)], document.Cues.Select(cue => (cue.Text, cue.Start.TotalSeconds, cue.End.TotalSeconds)));
    }

    /// <summary>
    /// The cases cover a missing end time, a non-numeric end time, missing milliseconds, no timing
    /// line at all, and an end before the start.
    /// </summary>
    [Theory]
    [InlineData("1\n00:00:01,000 -->\nNo end time\n")]
    [InlineData("1\n00:00:01,000 --> soon\nWord end time\n")]
    [InlineData("1\n00:00:01 --> 00:00:02\nNo milliseconds\n")]
    [InlineData("1\nJust text\n")]
    [InlineData("1\n00:00:02,000 --> 00:00:01,000\nEnds before it starts\n")]
    public async Task AMalformedCueGivesInvalidDataException(string text)
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf("bad.srt"), text);
        await Assert.ThrowsAsync<InvalidDataException>(() => _service.LoadAsync(media.PathOf("bad.srt")));
    }

    /// <summary>
    /// Bad values fall back to defaults and out-of-range numbers clamp. For example, "red" gives
    /// #FFFFFF, NaN gives 42, 1000 caps at 240 and 1 rises to 6.
    /// </summary>
    [Theory]
    [InlineData(nameof(SubtitleStyle.PrimaryColor), "#abcdef", "#ABCDEF")]
    [InlineData(nameof(SubtitleStyle.PrimaryColor), "red", "#FFFFFF")]
    [InlineData(nameof(SubtitleStyle.OutlineColor), "#12345", "#000000")]
    [InlineData(nameof(SubtitleStyle.FontFamily), "  ", "Arial")]
    [InlineData(nameof(SubtitleStyle.FontSize), double.NaN, 42.0)]
    [InlineData(nameof(SubtitleStyle.FontSize), 1000.0, 240.0)]
    [InlineData(nameof(SubtitleStyle.FontSize), 1.0, 6.0)]
    [InlineData(nameof(SubtitleStyle.OutlineWidth), double.PositiveInfinity, 2.0)]
    [InlineData(nameof(SubtitleStyle.ShadowDepth), -3.0, 0.0)]
    [InlineData(nameof(SubtitleStyle.MarginVertical), -5, 0)]
    [InlineData(nameof(SubtitleStyle.Position), (SubtitlePosition)42, SubtitlePosition.BottomCenter)]
    public void StyleNormalisationMakesEveryValueUsable(string property, object value, object expected)
    {
        // Reflection lets one theory set any single property by name and read the same property
        // from the normalised copy.
        var member = typeof(SubtitleStyle).GetProperty(property)!;
        var style = new SubtitleStyle();
        member.SetValue(style, value);
        Assert.Equal(expected, member.GetValue(style.Normalize()));
    }

    /// <summary>
    /// Each case has one fault: zero length, a negative start, a NUL character, or null text.
    /// </summary>
    [Theory]
    [InlineData(1.0, 1.0, "same time")]
    [InlineData(-1.0, 1.0, "negative start")]
    [InlineData(1.0, 2.0, "nul\0inside")]
    [InlineData(1.0, 2.0, null)]
    public void CueValidationRefusesUnusableCues(double start, double end, string? text)
    {
        var document = new SubtitleDocument();
        // The null-forgiving operator lets the null case reach the validation.
        document.Cues.Add(new SubtitleCue { Start = TimeSpan.FromSeconds(start), End = TimeSpan.FromSeconds(end), Text = text! });
        Assert.Throws<InvalidDataException>(() => _service.Serialize(document, SubtitleFileFormat.SubRip));
    }

    [Theory]
    [InlineData("#112233", "&H00332211", "&H00332211", "#112233")]
    [InlineData("#ff8000", "&H000080FF", "&HFF", "#FF0000")]
    [InlineData("not a colour", "&H00FFFFFF", "&HZZ", "#FFFFFF")]
    [InlineData("#000000", "&H00000000", "&H8000FF00", "#00FF00")]
    public async Task AssColoursConvertBetweenRgbAndBgr(string rgb, string written, string read, string parsed)
    {
        var document = new SubtitleDocument { Style = new SubtitleStyle { PrimaryColor = rgb } };
        document.Cues.Add(new SubtitleCue { Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(1), Text = "x" });
        // #112233 is written in ASS BGR order with a leading 00 byte as &H00332211.
        Assert.Contains($"Style: Default,Arial,42,{written},", _service.Serialize(document, SubtitleFileFormat.AdvancedSubStationAlpha));

        using var media = new TestMedia();
        // Short, invalid and alpha-prefixed values exercise reading. &HFF fills only the red byte,
        // &H8000FF00 drops its 80 byte to give #00FF00, and &HZZ falls back to #FFFFFF.
        File.WriteAllText(media.PathOf("colour.ass"), $"[V4+ Styles]\nFormat: Name, PrimaryColour\nStyle: Default,{read}\n\n[Events]\nDialogue: 0,0:00:00.00,0:00:01.00,Default,,0,0,0,,x\n");
        Assert.Equal(parsed, (await _service.LoadAsync(media.PathOf("colour.ass"))).Style.PrimaryColor);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheStudioResultIsDeletedOnDisposeUnlessTheEditorKeptIt(bool kept)
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf("studio.srt"), "1\n00:00:01,000 --> 00:00:02,000\nx\n");
        var candidate = new OwnedSubtitleCandidate(media.PathOf("studio.srt"), SubtitleOutputMode.EmbeddedTrack, "eng", "", false, false);
        if (kept) candidate.Detach();
        candidate.Dispose();
        // Disposing a second time must neither throw nor change the outcome.
        candidate.Dispose();
        Assert.Equal(kept, File.Exists(media.PathOf("studio.srt")));
    }
}
