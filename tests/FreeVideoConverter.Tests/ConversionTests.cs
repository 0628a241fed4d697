/*
 * Checks ConversionService, FfmpegCommandBuilder and their helpers, mostly by running real ffmpeg
 * jobs on short clips that TestMedia generates and probing each output with MediaProbeService to
 * compare codecs and durations within tolerances. Tests that only build a command use Described, a
 * made-up item backed by an empty file, and compare the argument list. Outputs lists a job's
 * folder, so a leftover temporary or extra file fails the name assertions. One theory changes the
 * saved preferences and restores the earlier file, or deletes it, in a finally block.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class ConversionTests
{
    /// <summary>
    /// A single locator is shared by every probe and every ConversionService in these tests.
    /// </summary>
    private static readonly FfmpegLocator Locator = new();

    private static Task<MediaItem> ProbeAsync(string path) => new MediaProbeService(Locator).ProbeAsync(path, CancellationToken.None);

    private static ConversionSettings Settings(string presetId, string folder) => new() { Preset = PresetCatalog.Find(presetId), OutputDirectory = folder };

    /// <summary>
    /// The files a job left in its output folder, so that a temporary or auxiliary file shows up.
    /// </summary>
    private static string[] Outputs(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task ConvertsATrimmedItemToThePresetCodecs()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("source.mkv", 3));
        // Trimming from 0.5 s to 2 s leaves 1.5 s, which the probe must find between 1.4 and 1.65
        // s.
        item.TrimStart = TimeSpan.FromSeconds(0.5);
        item.TrimEnd = TimeSpan.FromSeconds(2);
        string folder = Directory.CreateDirectory(media.PathOf("out")).FullName;
        var service = new ConversionService(Locator);
        var reports = new List<ConversionProgress>();
        service.ProgressChanged += (_, progress) => reports.Add(progress);

        var result = Assert.Single(await service.ConvertBatchAsync([item], Settings("mp4-h264", folder), HardwareCapabilities.None, CancellationToken.None));

        Assert.True(result.Success, result.Error);
        Assert.Same(item, result.Item);
        Assert.Equal(["source.mp4"], Outputs(folder));
        var output = await ProbeAsync(result.OutputPath!);
        Assert.Equal(("h264", "aac"), (output.VideoCodec, output.AudioCodec));
        Assert.InRange(output.Duration.TotalSeconds, 1.4, 1.65);
        // A Converting report with some progress must have been raised, and afterwards the item
        // itself holds 100, Completed and the same output path as the result.
        Assert.Contains(reports, progress => progress.Message == "Converting" && progress.Percent > 0);
        Assert.Equal((100d, "Completed", result.OutputPath), (item.Progress, item.Status, item.OutputPath));
    }

    [Fact]
    public async Task SampleDurationConvertsOnlyTheStartOfTheTrim()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("tone.wav", 3, size: null));
        item.TrimStart = TimeSpan.FromSeconds(1);
        // Starting at the 1 s trim, a 1 s sample of the 3 s tone should last about 1 s; the sample
        // length comes from the settings and leaves the item's TrimEnd null.
        var settings = Settings("mp3", media.Folder) with { SampleDuration = 1 };

        var result = Assert.Single(await new ConversionService(Locator).ConvertBatchAsync([item], settings, HardwareCapabilities.None, CancellationToken.None));

        Assert.True(result.Success, result.Error);
        var output = await ProbeAsync(result.OutputPath!);
        Assert.Equal(("mp3", false), (output.AudioCodec, output.HasVideo));
        Assert.InRange(output.Duration.TotalSeconds, 0.9, 1.15);
        Assert.Null(item.TrimEnd);
    }

    [Fact]
    public async Task JoinsTwoClipsIntoOneAndSaysWhyItEncodes()
    {
        using var media = new TestMedia();
        var first = await ProbeAsync(media.Clip("first.mp4", 2, extra: ["-c:v", "libx264", "-c:a", "aac"]));
        var second = await ProbeAsync(media.Clip("second.mp4", 2, extra: ["-c:v", "libx264", "-c:a", "aac"]));
        string folder = Directory.CreateDirectory(media.PathOf("out")).FullName;
        var settings = Settings("mp4-h264", folder);
        // Two untouched clips with the preset's own codecs pass the lossless join check; trimming
        // the second one afterwards makes the check require encoding and give the stated reason.
        Assert.True(FfmpegCommandBuilder.EvaluateLosslessJoin([first, second], settings).Compatible);
        second.TrimEnd = TimeSpan.FromSeconds(1.5);
        var decision = FfmpegCommandBuilder.EvaluateLosslessJoin([first, second], settings);
        Assert.Equal((false, "one or more edits or filters require encoding"), (decision.Compatible, decision.Reason));

        // The joined file holds 2 s plus the 1.5 s left of the trimmed clip, about 3.5 s, with one
        // chapter per clip, and the result's log repeats the reason for encoding.
        var result = await new ConversionService(Locator).ConvertJoinedAsync([first, second], settings, HardwareCapabilities.None, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.Contains(decision.Reason, result.DiagnosticLog);
        Assert.Equal(["Joined video.mp4"], Outputs(folder));
        var output = await ProbeAsync(result.OutputPath!);
        Assert.InRange(output.Duration.TotalSeconds, 3.4, 3.7);
        Assert.Equal(2, output.ChapterCount);
    }

    [Fact]
    public async Task SegmentsBecomeOutputsNamedApart()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("talk.mkv", 3));
        // The named segment gives "talk - Intro.mkv" and the unnamed one keeps the bare title;
        // results follow segment order, so results[1] is the 1.5 s second segment.
        item.Segments.Add(new MediaSegment { Name = "Intro", Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(1) });
        item.Segments.Add(new MediaSegment { Start = TimeSpan.FromSeconds(1.5), End = TimeSpan.FromSeconds(3) });
        string folder = Directory.CreateDirectory(media.PathOf("out")).FullName;

        var results = await new ConversionService(Locator).ConvertBatchAsync([item], Settings("mkv-h264", folder), HardwareCapabilities.None, CancellationToken.None);

        Assert.Equal(2, results.Count);
        Assert.All(results, result => Assert.True(result.Success && result.Item == item, result.Error));
        Assert.Equal(["talk - Intro.mkv", "talk.mkv"], Outputs(folder));
        Assert.InRange((await ProbeAsync(results[1].OutputPath!)).Duration.TotalSeconds, 1.4, 1.6);
        // Combining the two successes reports the folder, not a single file, as the output path,
        // and writes that folder to the item as well.
        var combined = ConversionService.AggregateSegmentResults(item, folder, results);
        Assert.Equal((true, folder), (combined.Success, combined.OutputPath));
        Assert.Equal(folder, item.OutputPath);
    }

    /// <summary>
    /// A video that starts after 0 once made the two passes see different frame counts.
    /// </summary>
    [Fact]
    public async Task TargetSizeLandsWithinTheTolerance()
    {
        using var media = new TestMedia();
        // Noise keeps the encoder from undershooting the bitrate it is given.
        var item = await ProbeAsync(media.Clip("noise.mkv", 4, extra: ["-vf", "setpts=PTS+0.046/TB,noise=alls=60:allf=t+u", "-c:v", "mpeg4", "-q:v", "2"]));
        // The range below treats 1 MB as 1,048,576 bytes, so a 5% tolerance means 0.95 to 1.05
        // times that.
        var settings = Settings("mp4-h264", media.Folder) with { RateMode = EncodingRateMode.TargetSize, TargetSizeMb = 1, TargetSizeTolerancePercent = 5, TwoPass = true };
        var service = new ConversionService(Locator);
        var stages = new HashSet<string>();
        service.ProgressChanged += (_, progress) => stages.Add(progress.Message);

        var result = Assert.Single(await service.ConvertBatchAsync([item], settings, HardwareCapabilities.None, CancellationToken.None));

        Assert.True(result.Success, result.Error);
        // The stages are collected in a set and then sorted, so this checks which stages a
        // two-pass run reported, not the order they came in.
        Assert.Equal(["Analyzing", "Completed", "Converting"], stages.Order());
        Assert.InRange(new FileInfo(result.OutputPath!).Length, 0.95 * 1048576, 1.05 * 1048576);
    }

    /// <summary>
    /// The input lies in the output folder under the output's name, so it must stay protected
    /// under both policies, and the second segment of a run must not replace the first. The saved
    /// preferences are put back afterwards.
    /// </summary>
    [Theory]
    [InlineData(ProOutputConflictPolicy.Overwrite, new[] { "loud (2).mp4", "loud (3).mp4", "loud.mp4" })]
    [InlineData(ProOutputConflictPolicy.Rename, new[] { "loud (2).mp4", "loud (3).mp4", "loud (4).mp4", "loud (5).mp4", "loud.mp4" })]
    public async Task TheConflictPolicyDecidesWhetherAnOutputReplacesTheLastOne(ProOutputConflictPolicy policy, string[] expected)
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("loud.mp4", 1));
        // Neither segment is named, so both outputs want loud.mp4, the input's own name, in the
        // input's own folder.
        item.Segments.Add(new MediaSegment { End = TimeSpan.FromSeconds(0.5) });
        item.Segments.Add(new MediaSegment { Start = TimeSpan.FromSeconds(0.5), End = TimeSpan.FromSeconds(1) });
        byte[] input = File.ReadAllBytes(item.FilePath);
        var preferences = ProPreferencesService.Current;
        byte[]? saved = File.Exists(preferences.SettingsPath) ? File.ReadAllBytes(preferences.SettingsPath) : null;
        try
        {
            // Each run uses the real settings file; the finally block writes the earlier bytes
            // back, or deletes the file if there was none.
            preferences.Save(preferences.Load() with { ConflictPolicy = policy });
            var service = new ConversionService(Locator);
            for (int run = 0; run < 2; run++)
            {
                // The window protects the queue at every start.
                service.ProtectInputPaths([item.FilePath]);
                Assert.All(await service.ConvertBatchAsync([item], Settings("mp4-h264", media.Folder), HardwareCapabilities.None, CancellationToken.None), result => Assert.True(result.Success, result.Error));
            }

            // Under Overwrite the second run replaces (2) and (3), leaving three names; under
            // Rename it adds (4) and (5). In both cases loud.mp4 stays the input, compared byte
            // for byte next.
            Assert.Equal(expected, Outputs(media.Folder));
            Assert.Equal(input, File.ReadAllBytes(item.FilePath));
        }
        finally
        {
            if (saved is null) File.Delete(preferences.SettingsPath);
            else File.WriteAllBytes(preferences.SettingsPath, saved);
        }
    }

    [Fact]
    public async Task ATrimmedItemsSubtitleTrackIsShiftedAndCutWithIt()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("talk.mkv", 6));
        item.SubtitlePath = media.PathOf("talk.srt");
        // The cues run 1–2 s, 2.5–3.5 s and 4.5–5.5 s; trimming to 1–4 s should move the first cue
        // so it starts at 0.
        File.WriteAllText(item.SubtitlePath, "1\n00:00:01,000 --> 00:00:02,000\nOne\n\n2\n00:00:02,500 --> 00:00:03,500\nTwo\n\n3\n00:00:04,500 --> 00:00:05,500\nThree\n");
        (item.TrimStart, item.TrimEnd) = (TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4));
        string folder = Directory.CreateDirectory(media.PathOf("out")).FullName;

        var result = Assert.Single(await new ConversionService(Locator).ConvertBatchAsync([item], Settings("mp4-h264", folder), HardwareCapabilities.None, CancellationToken.None));

        Assert.True(result.Success, result.Error);
        // ffmpeg writes the output's subtitle stream as SRT to standard output; the second line of
        // that text is the first cue's timing, which should read 0 to 1 s.
        string track = TestMedia.Run("ffmpeg", ["-v", "error", "-i", result.OutputPath!, "-map", "0:s", "-f", "srt", "-"]);
        Assert.Equal("00:00:00,000 --> 00:00:01,000", track.Split('\n')[1].Trim());
        Assert.InRange((await ProbeAsync(result.OutputPath!)).Duration.TotalSeconds, 2.95, 3.1);
    }

    [Fact]
    public async Task AnAssTrackThatCannotBeShiftedFailsEachTimeRatherThanGoUnshifted()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("talk.mkv", 2));
        item.SubtitlePath = media.PathOf("talk.ass");
        // The cue's end field is not a time, so the 500 ms delay cannot be applied; both runs on
        // the same service must fail with the same error.
        File.WriteAllText(item.SubtitlePath, "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\nDialogue: 0,0:00:00.50,later,Default,,0,0,0,,One\n");
        item.ProEditing = item.ProEditing with { SubtitleDelayMilliseconds = 500 };
        var service = new ConversionService(Locator);

        foreach (int run in new[] { 1, 2 })
        {
            var result = Assert.Single(await service.ConvertBatchAsync([item], Settings("mkv-h264", Directory.CreateDirectory(media.PathOf($"out{run}")).FullName), HardwareCapabilities.None, CancellationToken.None));
            Assert.False(result.Success, $"run {run}");
            Assert.Contains("invalid time range", result.Error);
        }
    }

    [Fact]
    public async Task EveryAudioCodecOfferedFor3gpConverts()
    {
        using var media = new TestMedia();
        var item = await ProbeAsync(media.Clip("phone.mkv", 1));
        var service = new ConversionService(Locator);

        // Each codec gets its own folder, so no run finds an earlier output in its folder.
        foreach (string codec in ProEncodingOptions.AudioCodecsFor(PresetCatalog.Find("3gp")))
        {
            var settings = Settings("3gp", Directory.CreateDirectory(media.PathOf(codec)).FullName) with { EncodingOptions = new ProEncodingOptions { AudioCodec = codec } };
            var result = Assert.Single(await service.ConvertBatchAsync([item], settings, HardwareCapabilities.None, CancellationToken.None));
            Assert.True(result.Success, $"{codec}: {result.Error}");
        }
    }

    [Fact]
    public async Task CancelActiveStopsTheJobAndRemovesItsTemporaryFile()
    {
        using var media = new TestMedia();
        string image = media.PathOf("still.png");
        // ffmpeg writes a single 320x240 test-pattern frame, which the probe then reads as the
        // input.
        TestMedia.Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=320x240", "-frames:v", "1", image]);
        var item = await ProbeAsync(image);
        // A still image held for ten minutes makes a long job from a tiny input.
        item.TrimEnd = TimeSpan.FromMinutes(10);
        string folder = Directory.CreateDirectory(media.PathOf("out")).FullName;
        var service = new ConversionService(Locator);
        // Cancelling from the first report with some progress stops the job mid-encode; the batch
        // then throws, the item reads Cancelled, the cleanup result equals (true, true, null) and
        // the folder is left empty.
        service.ProgressChanged += (_, progress) => { if (progress.Percent > 0) service.CancelActive(); };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.ConvertBatchAsync([item], Settings("mp4-h264", folder), HardwareCapabilities.None, CancellationToken.None));

        Assert.Equal("Cancelled", item.Status);
        Assert.Equal(new CleanupResult(true, true, null), service.LastCleanupResult);
        Assert.Empty(Outputs(folder));
    }

    [Fact]
    public async Task FailuresGiveAResultWithTheReasonAndTheLog()
    {
        using var media = new TestMedia();
        // The first item's file never exists; the second is plain text under a video name, so
        // ffmpeg cannot read it.
        var missing = new MediaItem { FilePath = media.PathOf("gone.mp4"), HasVideo = true, HasAudio = true, Duration = TimeSpan.FromSeconds(3), AudioTrackCount = 1 };
        string broken = media.PathOf("broken.mkv");
        File.WriteAllText(broken, "not a video at all");
        var unreadable = new MediaItem { FilePath = broken, HasVideo = true, Duration = TimeSpan.FromSeconds(3), TrimEnd = TimeSpan.FromSeconds(2) };
        var service = new ConversionService(Locator);

        var results = await service.ConvertBatchAsync([missing, unreadable], Settings("mp4-h264", media.Folder), HardwareCapabilities.None, CancellationToken.None);

        // The missing file gets a fixed message. The unreadable one fails in ffmpeg, whose error
        // and command line both reach the diagnostic log, and only the broken input is left in the
        // folder.
        Assert.Equal((false, "The input file no longer exists."), (results[0].Success, results[0].Error));
        Assert.False(results[1].Success);
        Assert.Contains("Invalid data found", results[1].DiagnosticLog);
        Assert.Contains("ffmpeg -hide_banner", results[1].DiagnosticLog);
        Assert.All([missing, unreadable], item => Assert.Equal("Failed", item.Status));
        Assert.Equal(["broken.mkv"], Outputs(media.Folder));
    }

    [Fact]
    public void BatchEditCopiesTheChosenGroupsOnly()
    {
        var source = new MediaItem { HasVideo = true, HasAudio = true, Width = 640, Height = 480, Duration = TimeSpan.FromSeconds(10),
            Rotation = Rotation.Clockwise90, CropLeft = 64, Grayscale = true, AudioGainDb = 6, TrimStart = TimeSpan.FromSeconds(2),
            JobOptions = new JobConversionOptions { PresetId = "mkv-h264", PreferredHardwareEncoder = "NVIDIA NVENC", TargetSizeTolerancePercent = 2, TargetSizeMaximumAttempts = 5 } };
        var target = new MediaItem { HasVideo = true, HasAudio = true, Width = 320, Height = 240, Duration = TimeSpan.FromSeconds(4), TrimEnd = TimeSpan.FromSeconds(3) };

        // The list holds the source itself and the same target twice; the call must return (1, 0,
        // 0).
        var result = BatchEditService.Apply(source, [source, target, target], new BatchEditOptions { Picture = true, Audio = true, OutputProfile = true });

        Assert.Equal(new BatchEditResult(1, 0, 0), result);
        // Crop scales with the frame width, so 64 px of 640 becomes 32 px of the 320 px target;
        // rotation and gain copy unchanged.
        Assert.Equal((Rotation.Clockwise90, 32, 6d), (target.Rotation, target.CropLeft, target.AudioGainDb));
        Assert.False(target.Grayscale);
        // Grayscale and both trims stay as the target had them.
        Assert.Equal((null, TimeSpan.FromSeconds(3)), (target.TrimStart, target.TrimEnd));
        // The target gets its own copy of the job options with the same values, and its preset id
        // still resolves through ToSettings.
        Assert.NotSame(source.JobOptions, target.JobOptions);
        Assert.Equal(("mkv-h264", "NVIDIA NVENC", 2d, 5), (target.JobOptions!.PresetId, target.JobOptions.PreferredHardwareEncoder, target.JobOptions.TargetSizeTolerancePercent, target.JobOptions.TargetSizeMaximumAttempts));
        Assert.Equal("mkv-h264", target.JobOptions.ToSettings().Preset.Id);
    }

    /// <summary>
    /// An item as the probe would describe a 10 s 1280x720 H.264 clip; the builder only needs its
    /// file to exist.
    /// </summary>
    private static MediaItem Described(TestMedia media)
    {
        string path = media.PathOf("described.mkv");
        File.WriteAllText(path, "");
        return new MediaItem { FilePath = path, Title = "described", HasVideo = true, HasAudio = true, Width = 1280, Height = 720, Duration = TimeSpan.FromSeconds(10),
            VideoCodec = "h264", AudioCodec = "aac", VideoTrackCount = 1, AudioTrackCount = 1, FrameRate = 25, FrameRateRatio = "25/1" };
    }

    private static string After(FfmpegJob job, string option) => job.Arguments[job.Arguments.ToList().IndexOf(option) + 1];

    [Theory]
    [InlineData("mp4-h264", EncodingRateMode.Quality, HdrHandling.PreserveWhenSupported, "-c:v libx264 -preset medium -crf 22", "zscale=t=linear")]
    [InlineData("mp4-hevc", EncodingRateMode.AverageBitrate, HdrHandling.PreserveWhenSupported, "-b:v 1500k", "-color_primaries bt2020")]
    [InlineData("mp4-hevc", EncodingRateMode.TargetSize, HdrHandling.ToneMapToSdr, "-b:v 8070k", "-color_primaries bt709")]
    [InlineData("mkv-h264", EncodingRateMode.Quality, HdrHandling.Auto, "-crf 22", "tonemap=tonemap=hable")]
    public void RateModeAndHdrHandlingShapeTheCommand(string presetId, EncodingRateMode rateMode, HdrHandling hdr, string rateArguments, string hdrArguments)
    {
        using var media = new TestMedia();
        var item = Described(media);
        // The smpte2084 (PQ) transfer makes the item HDR. Preserving it gives a zscale step to
        // linear light on the H.264 preset but keeps bt2020 tags on HEVC, ToneMapToSdr gives
        // bt709, and Auto on H.264 uses the hable tone map.
        item.HdrTransfer = "smpte2084";
        // Quality gives CRF 22, the average bitrate row uses the 1500 kbps setting, and the target
        // size row gets 8070k from 10 MB over the 10 s clip.
        var settings = Settings(presetId, media.Folder) with { RateMode = rateMode, HdrHandling = hdr, VideoBitrateKbps = 1500, TargetSizeMb = 10 };

        string command = string.Join(' ', FfmpegCommandBuilder.Build(item, settings, HardwareCapabilities.None).Arguments);

        Assert.Contains(rateArguments, command);
        Assert.Contains(hdrArguments, command);
    }

    [Fact]
    public void EditsBecomeOneFilterChainInOrder()
    {
        using var media = new TestMedia();
        var item = Described(media);
        (item.CropLeft, item.CropRight, item.CropTop, item.CropBottom) = (10, 10, 4, 4);
        item.Rotation = Rotation.Clockwise90;
        (item.TrimStart, item.TrimEnd) = (TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8));
        (item.FadeInSeconds, item.FadeOutSeconds, item.AudioGainDb) = (1, 2, 3);
        item.ProEditing = new ProEditingOptions { AutoContrast = true, Effects = ["FillEdges"],
            ColorAnalysis = new ProColorAnalysis(ProColorAnalysisService.SourceKey(item.FilePath), 0.1, 0.9, 1, 1, 1) };

        var job = FfmpegCommandBuilder.Build(item, Settings("mp4-h264", media.Folder), HardwareCapabilities.None);

        // The 2 s to 8 s trim puts -ss 2 -t 6 ahead of -i; the slice skips the eight arguments
        // that come before the trim.
        Assert.Equal(["-ss", "2", "-t", "6", "-i", item.FilePath], job.Arguments.Skip(8).Take(6));
        // The filters stay in this order: crop, rotate, levels, edge fill, fades. The crop removes
        // 10+10 px across and 4+4 px down from 10,4, the levels come from the stored analysis, and
        // the fade-out starts at 6 − 2 = 4 s because times count from the trimmed start.
        Assert.Equal("crop=iw-20:ih-8:10:4,transpose=clock,colorlevels=rimin=0.1:gimin=0.1:bimin=0.1:rimax=0.9:gimax=0.9:bimax=0.9," +
            "fillborders=left=59:right=59:top=105:bottom=105:mode=mirror,fade=t=in:st=0:d=1,fade=t=out:st=4:d=2", After(job, "-vf"));
        // The 3 dB gain comes first, then the same fade times as the picture.
        Assert.Equal("volume=3dB,afade=t=in:st=0:d=1,afade=t=out:st=4:d=2", After(job, "-af"));
        Assert.Equal(TimeSpan.FromSeconds(6), job.ExpectedDuration);
        // The command ends by overwriting a temporary path rather than the final one.
        Assert.Equal(["-y", job.TemporaryPath], job.Arguments.TakeLast(2));
    }

    [Theory]
    [InlineData("My: clip?", "My_ clip_.mp4")]
    [InlineData("con", "_con.mp4")]
    [InlineData(" .. ", "Video.mp4")]
    [InlineData("taken", "taken (3).mp4")]
    public void OutputNamesAreSafeAndNeverTaken(string title, string expected)
    {
        using var media = new TestMedia();
        // Both "taken" and "taken (2)" exist, so the taken row must get (3).
        File.WriteAllText(media.PathOf("taken.mp4"), "");
        File.WriteAllText(media.PathOf("taken (2).mp4"), "");

        string path = OutputPathService.CreateAvailableOnlinePath(media.Folder, title, ".mp4");
        string temporary = OutputPathService.CreateTemporaryPath(path);

        // ':' and '?' become '_', the reserved name con gets a leading underscore, and a title
        // made only of spaces and dots falls back to Video.
        Assert.Equal(media.PathOf(expected), path);
        // The temporary path sits beside the output with the same extension and a name that starts
        // with a dot, and each call gives a different one.
        Assert.Equal((media.Folder, ".mp4"), (Path.GetDirectoryName(temporary), Path.GetExtension(temporary)));
        Assert.StartsWith(".", Path.GetFileName(temporary));
        Assert.NotEqual(temporary, OutputPathService.CreateTemporaryPath(path));
    }

    [Theory]
    [InlineData("out_time_us=2500000|speed=2.5x|progress=continue", 50, "2.5x", 1d)]
    [InlineData("out_time=00:00:01.250000|speed=N/A|progress=continue", 25, null, null)]
    [InlineData("out_time_us=9000000|speed=1x|progress=continue", 100, "1x", 0d)]
    [InlineData("out_time_us=N/A|speed=1x|progress=end", 100, "1x", 0d)]
    public void ProgressBlocksGivePercentSpeedAndEta(string block, double percent, string? speed, double? etaSeconds)
    {
        // Turns "a=b|c=d" into the key/value map of an ffmpeg -progress block. For 5 s expected,
        // 2.5 s at 2.5x gives 50% and (5 − 2.5) / 2.5 = 1 s ETA; 1.25 s gives 25%, with no speed
        // or ETA when speed is N/A; 9 s is capped at 100% with 0 ETA; progress=end counts as 100%
        // even without a time.
        var values = block.Split('|').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);

        var progress = ConversionService.ParseProgress(values, TimeSpan.FromSeconds(5));

        Assert.Equal((percent, speed, etaSeconds), (progress.Percent, progress.Speed, progress.Eta?.TotalSeconds));
    }

    [Fact]
    public void ChaptersBecomeALinearTimeline()
    {
        MediaChapter Chapter(string title, double start, double end) => new() { Title = title, Start = TimeSpan.FromSeconds(start), End = TimeSpan.FromSeconds(end) };
        // The chapters arrive out of order: one starts before zero, one is empty, and one starts
        // past the 60 s end.
        var edited = new List<MediaChapter> { Chapter("Two", 30, 35), Chapter("One", -5, 10), Chapter("Empty", 30, 30), Chapter("Late", 90, 95) };

        var linear = ChapterTimelineService.MakeLinear(edited, TimeSpan.FromSeconds(60));

        // The result is sorted and starts at 0; each chapter ends at the next one's start and the
        // last at 60 s, while the empty and late chapters are dropped. The edited list itself is
        // left unchanged.
        Assert.Equal([("One", 0d, 30d), ("Two", 30d, 60d)], linear.Select(chapter => (chapter.Title, chapter.Start.TotalSeconds, chapter.End.TotalSeconds)));
        Assert.Equal(TimeSpan.FromSeconds(-5), edited[1].Start);
    }

    [Theory]
    [InlineData("volume=16dB", false, false)]
    [InlineData("volume=-20dB", true, false)]
    [InlineData("volume=0", false, true)]
    public async Task VolumeAnalysisTellsLowFromSilent(string level, bool low, bool silent)
    {
        using var media = new TestMedia();
        // The tone is made with the given volume filter: +16 dB is neither low nor silent, -20 dB
        // is low, and a volume of 0 is silent but not counted as low.
        var item = await ProbeAsync(media.Clip("tone.wav", 1, size: null, extra: ["-af", level]));

        var analysis = await new LowVolumeDetectionService().AnalyzeAsync(item);

        Assert.Equal((low, silent), (analysis.IsLowVolume, analysis.IsSilent));
        // The analysis carries the same key that ProColorAnalysisService.SourceKey gives for the
        // file.
        Assert.Equal(ProColorAnalysisService.SourceKey(item.FilePath), analysis.SourceKey);
    }
}
