/*
 * Tests WatchFolderService end to end. A media file placed in the watched folder must be converted
 * with the chosen preset into the output folder and reported through FileFinished. An output
 * folder equal to the watched folder must be refused at construction.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class WatchFolderTests
{
    [Fact]
    public async Task FileAppearingInWatchedFolderIsConverted()
    {
        using var media = new TestMedia();
        string watched = Directory.CreateDirectory(media.PathOf("watched")).FullName;
        string output = Directory.CreateDirectory(media.PathOf("out")).FullName;
        var settings = new ConversionSettings { Preset = PresetCatalog.Find("mp3"), OutputDirectory = output };
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // FileFinished.
        var finished = new TaskCompletionSource<ConversionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var service = new WatchFolderService(new FfmpegLocator(), watched, settings, HardwareCapabilities.None);
        service.FileFinished += (_, result) => finished.TrySetResult(result);

        // A file of another kind is passed over; only the clip is converted.
        File.WriteAllText(Path.Combine(watched, "notes.txt"), "not media");
        // The clip is made outside the watched folder and then moved in, so the watcher only sees
        // the finished file.
        File.Move(media.Clip("clip.mp4", 1), Path.Combine(watched, "clip.mp4"));

        // The 60-second limit turns a missing event into a failure instead of a hang.
        var converted = await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(converted.Success, converted.Error);
        Assert.Equal("clip.mp4", converted.Item.FileName);
        Assert.Equal(output, Path.GetDirectoryName(converted.OutputPath));
        // The mp3 preset must leave no video stream in the output.
        Assert.False((await new MediaProbeService(new FfmpegLocator()).ProbeAsync(converted.OutputPath!, CancellationToken.None)).HasVideo);
    }

    /// <summary>
    /// A trailing "/" must still count as the same folder.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/")]
    public void OutputInsideTheWatchedFolderItselfIsRefused(string suffix)
    {
        using var media = new TestMedia();
        var settings = new ConversionSettings { Preset = PresetCatalog.Find("mp3"), OutputDirectory = media.Folder + suffix };
        Assert.Throws<ArgumentException>(() => new WatchFolderService(new FfmpegLocator(), media.Folder, settings, HardwareCapabilities.None));
    }
}
