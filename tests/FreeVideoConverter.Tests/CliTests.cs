/*
 * Drives the command-line converter through CliConversionRunner.RunAsync, with a StringWriter as
 * its log, and checks the exit code. Code 0 means every file converted, 1 means a file failed
 * while the others still converted, and 2 means the command line was incomplete or unknown, with
 * an error message followed by the help text.
 */
using FreeVideoConverter.Diagnostics;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class CliTests
{
    [Fact]
    public async Task ConvertsClipsWithAVideoPresetIntoTheFolder()
    {
        using var media = new TestMedia();
        string[] clips = [media.Clip("first.mkv", 2), media.Clip("second.mkv", 1)];
        string folder = media.PathOf("out");
        var log = new StringWriter();
        // The clips come last, after both options; each output path must also appear in the log.
        Assert.Equal(0, await CliConversionRunner.RunAsync(["--preset", "mp4-h264", "--output", folder, .. clips], log));
        var converted = Directory.GetFiles(folder, "*.mp4").Order().ToArray();
        Assert.Equal(2, converted.Length);
        foreach (string path in converted)
        {
            Assert.Contains(path, log.ToString());
            var item = await new MediaProbeService(new FfmpegLocator()).ProbeAsync(path, CancellationToken.None);
            Assert.Equal((true, "h264", "aac"), (item.HasVideo, item.VideoCodec, item.AudioCodec));
        }
    }

    [Fact]
    public async Task AFileThatFailsGivesOneAndTheOthersStillConvert()
    {
        using var media = new TestMedia();
        string clip = media.Clip("tone.wav", 1, size: null);
        string broken = media.PathOf("broken.wav");
        File.WriteAllText(broken, "not audio");
        var log = new StringWriter();
        // The options come in the other order here, and the unreadable file comes first, so the
        // test shows a failure does not stop the clip after it: the code is 1, the log names the
        // failed path, and one flac still appears.
        Assert.Equal(1, await CliConversionRunner.RunAsync(["--output", media.PathOf("out"), "--preset", "flac", broken, clip], log));
        Assert.Contains("Failed: " + broken, log.ToString());
        Assert.Single(Directory.GetFiles(media.PathOf("out"), "*.flac"));
    }

    /// <summary>
    /// The first value is the text the log must begin with; params gathers the remaining values as
    /// the command line.
    /// </summary>
    [Theory]
    [InlineData("Unknown preset no-such-preset.", "--preset", "no-such-preset", "--output", "out", "a.wav")]
    [InlineData("A preset, an output folder and at least one file are required.", "--preset", "mp3", "a.wav")]
    [InlineData("A preset, an output folder and at least one file are required.", "--preset", "mp3", "--output", "out")]
    [InlineData("Unknown option --quality.", "--quality", "5", "a.wav")]
    public async Task AnIncompleteCommandLineGivesTwoWithTheHelp(string message, params string[] arguments)
    {
        var log = new StringWriter();
        Assert.Equal(2, await CliConversionRunner.RunAsync(arguments, log));
        Assert.StartsWith(message, log.ToString());
        Assert.Contains(CliConversionRunner.HelpText, log.ToString());
    }
}
