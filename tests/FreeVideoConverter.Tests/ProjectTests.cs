/*
 * Round-trips edited media items through ProjectService. Each item is captured, saved to a
 * .fvcproject file, loaded back and reapplied to a freshly probed item, and must produce identical
 * JSON. Truncated files, files with FormatVersion 3 and files with null items are refused. Disc
 * titles and online sources are rebuilt from their saved descriptions. ProEditorPreviewService
 * must render a frame whose size shows the crop and rotation, reusing the file while the edits
 * stay the same.
 */
using System.Text.Json;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class ProjectTests
{
    /// <summary>
    /// Serializing both sides compares every public property of a whole object graph in one
    /// assertion, without needing equality on the model types.
    /// </summary>
    private static string Json<T>(T value) => JsonSerializer.Serialize(value);

    [Fact]
    public async Task ProjectSavesAndReopensEveryEdit()
    {
        using var media = new TestMedia();
        var probe = new MediaProbeService(new FfmpegLocator());
        string first = media.Clip("first.mkv", 1, audioTracks: 2, size: "160x120");
        var a = await probe.ProbeAsync(first, CancellationToken.None);
        (a.TrimStart, a.TrimEnd, a.CropLeft, a.CropBottom, a.Rotation) = (TimeSpan.FromSeconds(0.2), TimeSpan.FromSeconds(0.9), 8, 4, Rotation.Clockwise90);
        a.Segments.Add(new MediaSegment { Name = "Intro", Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(0.5) });
        // The audio track is a record, so the modified copy made by `with` must be stored back
        // into the list.
        a.AudioTracks[1] = a.AudioTracks[1] with { IsSelected = false, Language = "deu", IsCommentary = true };
        a.Chapters.Add(new MediaChapter { Title = "Opening", End = TimeSpan.FromSeconds(1), IsIncluded = false });
        a.JobOptions = new JobConversionOptions { PresetId = "flac", Quality = 30, EncodingOptions = new ProEncodingOptions { AudioChannels = 1 } };
        a.ProEditing = new ProEditingOptions { Effects = ["Vignette"], SubtitleDelayMilliseconds = 250 };
        var b = await probe.ProbeAsync(media.Clip("second.mp4", 1, size: "160x120"), CancellationToken.None);
        (b.WatermarkPath, b.WatermarkPlacement, b.Contrast, b.FadeOutSeconds, b.IsIncluded, b.OutputNameOverride) = ("logo.png", WatermarkPlacement.TopLeft, 1.2, 0.5, false, "renamed");
        var project = new VideoProject { Items = [ProjectService.CaptureItem(a), ProjectService.CaptureItem(b)], Options = new() { PresetId = "mp3", JoinFiles = true } };

        string path = media.PathOf("work.fvcproject");
        ProjectService.Save(path, project);
        var loaded = ProjectService.Load(path);
        // The loaded project must serialize to the same JSON as the one saved, so nothing is lost
        // or defaulted on the way through the file.
        Assert.Equal(Json(project), Json(loaded));

        var reopened = await probe.ProbeAsync(first, CancellationToken.None);
        // Applying the saved item to a freshly probed copy and capturing it again must reproduce
        // the original capture, including the deselected German track.
        ProjectService.ApplyItem(reopened, loaded.Items[0]);
        Assert.Equal(Json(project.Items[0]), Json(ProjectService.CaptureItem(reopened)));
        Assert.Equal(("deu", false), (reopened.AudioTracks[1].Language, reopened.AudioTracks[1].IsSelected));
    }

    /// <summary>
    /// Covers truncated JSON, a FormatVersion of 3, a null Items list and a null entry inside
    /// Items. Load must raise InvalidDataException for each of them.
    /// </summary>
    [Theory]
    [InlineData("{ \"FormatVersion\": 2, \"Items\": [")]
    [InlineData("{ \"FormatVersion\": 3, \"Items\": [] }")]
    [InlineData("{ \"FormatVersion\": 2, \"Items\": null }")]
    [InlineData("{ \"FormatVersion\": 2, \"Items\": [null] }")]
    public void DamagedOrNewerProjectsAreRefused(string content)
    {
        using var media = new TestMedia();
        File.WriteAllText(media.PathOf("bad.fvcproject"), content);
        Assert.Throws<InvalidDataException>(() => ProjectService.Load(media.PathOf("bad.fvcproject")));
    }

    [Fact]
    public void DiscAndOnlineItemsComeBackFromTheirSavedDescriptions()
    {
        using var media = new TestMedia();
        // A minimal DVD title has one segment backed by one 4096-byte VOB extent, one chapter
        // spanning the 3 minutes, and one AC-3 English audio track.
        var title = new DiscSourceTitle("dvd:vts01:tt01:global01", 1, "Title 1", TimeSpan.FromMinutes(3),
            [new DiscSourceSegment(0, "vts01:pgc01:cell01", [new DiscSourceFileExtent("/disc/VIDEO_TS/VTS_01_1.VOB", 0, 4096)], TimeSpan.Zero, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(3))],
            [new DiscSourceChapter(1, "Chapter 1", TimeSpan.Zero, TimeSpan.FromMinutes(3))],
            [new DiscSourceTrack(DiscSourceTrackKind.Audio, 0, 0x80, "ac3", "en", true, null)]);
        var item = new MediaItem { FilePath = media.PathOf("prepared.vob") };
        // The same item is captured once with the disc title and once without, so only the first
        // saved entry may carry a DiscTitle.
        ProjectService.Save(media.PathOf("disc.fvcproject"), new VideoProject { Items = [ProjectService.CaptureItem(item, title), ProjectService.CaptureItem(item)] });

        var saved = ProjectService.Load(media.PathOf("disc.fvcproject")).Items;
        Assert.Null(saved[1].DiscTitle);
        var restored = ProjectService.RestoreDiscTitle(saved[0].DiscTitle!);
        Assert.Equal((title.Id, title.Duration), (restored.Id, restored.Duration));
        Assert.Equal(Json(title), Json(restored));
        // An empty disc-title description cannot be restored and is refused rather than returned
        // half-filled.
        Assert.Throws<InvalidDataException>(() => ProjectService.RestoreDiscTitle(new VideoProjectDiscTitle()));

        var online = OnlineSourcePreparationService.CreateMediaItem(new OnlineInputSource { Url = "http://127.0.0.1:9/clip.mp4", Title = "Clip", AudioOnly = true });
        (online.FilePath, online.TrimStart, online.OutputNameOverride) = (media.PathOf("downloaded.m4a"), TimeSpan.FromSeconds(2), "Talk");
        var again = ProjectService.RestoreOnlineItem(ProjectService.CaptureItem(online))!;
        // The restored online item keeps its source identity, trim and output name, and is marked
        // as needing a fresh download.
        Assert.Equal((online.SourceIdentity, true, TimeSpan.FromSeconds(2), "Talk"), (again.SourceIdentity, again.NeedsOnlineDownload, again.TrimStart, again.OutputNameOverride));
        // An entry saved from a plain local item is not an online source, so RestoreOnlineItem
        // returns null for it.
        Assert.Null(ProjectService.RestoreOnlineItem(saved[1]));
    }

    [Fact]
    public async Task EditorPreviewRendersAFrameWithTheItemsEdits()
    {
        using var media = new TestMedia();
        var locator = new FfmpegLocator();
        var item = await new MediaProbeService(locator).ProbeAsync(media.Clip("clip.mp4", 2), CancellationToken.None);
        (item.CropTop, item.CropBottom, item.Rotation) = (20, 20, Rotation.Clockwise90);
        var preview = new ProEditorPreviewService(locator);
        string frame = await preview.RenderAsync(item, 0.5, clip: false);
        try
        {
            string size = TestMedia.Run("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "csv=p=0", frame]).Trim();
            Assert.Equal("200,320", size);
            // Rendering again with unchanged edits must return the same frame path.
            Assert.Equal(frame, await preview.RenderAsync(item, 0.5, clip: false));
            item.Rotation = Rotation.None;
            string unrotated = await preview.RenderAsync(item, 0.5, clip: false);
            // Changing only the rotation must produce a different frame file.
            Assert.NotEqual(frame, unrotated);
            File.Delete(unrotated);
        }
        finally
        {
            File.Delete(frame);
        }
    }
}
