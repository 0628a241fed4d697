/*
 * Turns media items and conversion settings into FFmpeg argument lists wrapped in FfmpegJob
 * records. It builds DVD and Blu-ray authoring titles on top of the generic Build output, joins
 * several items, editor previews and whole-file fast copies. Joins either stream-copy through one
 * concat-demuxer input or re-encode every item through one filter graph. Joined jobs pass through
 * ResolveProSettings and Validate, get inputs, filters, maps and encoder options in that order,
 * and end in CompleteJob, which adds two-pass and target-size data before the closing -y and
 * temporary path. CreateTargetSizeRetry later rewrites only the rate-control values of such a job,
 * and an AsyncLocal flag lets one call flow skip the fast-copy path.
 */
using FreeVideoConverter.Models;
using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Services;

public static partial class FfmpegCommandBuilder
{
    public static FfmpegJob BuildDvdTitle(MediaItem item, string finalPath, bool pal, bool widescreen, int videoBitrateKbps)
    {
        // The path is made absolute first, so the created folder, the temporary path and the
        // returned FinalPath all refer to the same place whatever the working directory is.
        finalPath = Path.GetFullPath(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        // A fixed MPEG-2 video and AC-3 audio preset for .mpg output, with an id that tells PAL
        // from NTSC; the generic builder encodes from it.
        var preset = new ConversionPreset(pal ? "dvd-author-pal" : "dvd-author-ntsc", "DVD-Video",
            "DVD-Video authoring title", ".mpg", "mpeg2video", "ac3", 5, 192, true, false,
            "Same as source", "Same as source", "General", EncodingRateMode.Quality,
            DefaultVideoBitrateKbps: 4000, DefaultTargetSizeMb: 700, DefaultTwoPass: false, QualitySemantics: "Balanced constant quality",
            SizeSemantics: "Variable size; quality controlled", RequiredHardwareEncoder: null, SearchTerms: "");
        // Source size and rate are kept here because the appended DVD chain below forces frame
        // geometry and frame rate itself. HDR is tone-mapped to SDR, hardware encoding is off, and
        // the requested bitrate is held to 1500–8000 kbps in average-bitrate mode.
        var settings = new ConversionSettings
        {
            Preset = preset,
            OutputDirectory = Path.GetDirectoryName(finalPath)!,
            Resolution = "Same as source",
            FrameRate = "Same as source",
            Quality = 5,
            AudioBitrate = 192,
            UseHardwareAcceleration = false,
            PreserveMetadata = false,
            PreserveAllTracks = false,
            HdrHandling = HdrHandling.ToneMapToSdr,
            RateMode = EncodingRateMode.AverageBitrate,
            VideoBitrateKbps = Math.Clamp(videoBitrateKbps, 1500, 8000)
        };
        // Builds an ordinary job with no hardware capabilities and reuses its inputs, filters and
        // maps as the base of the disc title.
        var generic = Build(item, settings, HardwareCapabilities.None);
        // Removes the trailing two arguments so the DVD options and a fresh output pair can
        // follow. CompleteJob and the fast-copy builder both end their lists with -y and the
        // temporary path.
        var args = generic.Arguments.Take(generic.Arguments.Count - 2).ToList();
        int height = pal ? 576 : 480;
        // Intermediate square-pixel width for the chosen shape: 1024 or 768 for PAL, 854 or 640
        // for NTSC. The chain then squeezes it to the 720-pixel disc width.
        int width = widescreen ? (pal ? 1024 : 854) : (pal ? 768 : 640);
        string fps = pal ? "25" : "30000/1001";
        string aspect = widescreen ? "16:9" : "4:3";
        // Fits without distortion, pads with black, squeezes to 720 wide and tags the display
        // aspect. Example, PAL 4:3 from a 1920x1080 source: it fits to 768x432, gets 72 black rows
        // at top and bottom to reach 768x576, and becomes 720x576 with DAR 4:3.
        string fit = $"scale={width}:{height}:force_original_aspect_ratio=decrease:flags=lanczos," +
                     $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,scale=720:{height}:flags=lanczos," +
                     $"setsar=1,setdar={aspect},fps={fps},format=yuv420p";
        // When the generic job already uses -filter_complex, for example for a watermark, the DVD
        // chain becomes a new graph stage. Otherwise it extends the existing -vf chain or is added
        // as a new one.
        int filterIndex = args.FindIndex(value => value == "-filter_complex");
        if (filterIndex >= 0 && filterIndex + 1 < args.Count)
        {
            // Reads the [vout] label, which BuildSingleWatermarkComplex gives the final video, and
            // every -map that pointed at [vout] is moved to the new [vdisc] output.
            args[filterIndex + 1] += ";[vout]" + fit + "[vdisc]";
            for (int index = 0; index < args.Count - 1; index++)
                if (args[index] == "-map" && args[index + 1] == "[vout]") args[index + 1] = "[vdisc]";
        }
        else
        {
            int filter = args.FindIndex(value => value == "-vf");
            if (filter >= 0 && filter + 1 < args.Count) args[filter + 1] += "," + fit;
            else args.AddRange(["-vf", fit]);
        }
        // Same clamp as in the settings: a request of 9000 becomes 8000k and 1000 becomes 1500k.
        int bitrate = Math.Clamp(videoBitrateKbps, 1500, 8000);
        // Fixed disc stream rules follow the generic options. GOPs are 15 frames for PAL and 18
        // for NTSC and closed, and the scene-change threshold is high enough that scene cuts add
        // no keyframes. Peak rate is 8000k, audio is 48 kHz stereo, and the dvd muxer gets its
        // packet size, mux rate, preload and delay.
        args.AddRange(["-g", pal ? "15" : "18", "-bf", "2", "-flags", "+cgop", "-sc_threshold", "1000000000",
            "-b:v", bitrate + "k", "-maxrate", "8000k", "-bufsize", "1835k", "-ar", "48000", "-ac", "2",
            "-aspect", aspect, "-packetsize", "2048", "-muxrate", "10080k", "-muxpreload", "0.4",
            "-muxdelay", "0.7", "-f", "dvd"]);
        // A new temporary path is needed because the generic output pair was dropped; the returned
        // record copy also overrides FinalPath and the encoder name.
        string temporary = OutputPathService.CreateTemporaryPath(finalPath);
        args.AddRange(["-y", temporary]);
        return generic with { FinalPath = finalPath, TemporaryPath = temporary, Arguments = args,
            EffectiveVideoEncoder = "mpeg2video" };
    }

    public static FfmpegJob BuildBluRayTitle(MediaItem item, string finalPath, bool fullHd, int videoBitrateKbps)
    {
        // As for the DVD title, the path is made absolute and its folder created before anything
        // is built.
        finalPath = Path.GetFullPath(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        // H.264 video and AC-3 audio into .mkv. The settings below switch to average bitrate
        // clamped to 5000–25000 kbps, with quality 20 and 448 kbps audio.
        var preset = new ConversionPreset("bluray-author", "Blu-ray", "Blu-ray authoring title", ".mkv",
            "libx264", "ac3", 20, 448, true, false, "Same as source", "Same as source", "General",
            EncodingRateMode.Quality, DefaultVideoBitrateKbps: 4000, DefaultTargetSizeMb: 700, DefaultTwoPass: false,
            QualitySemantics: "Balanced constant quality", SizeSemantics: "Variable size; quality controlled", RequiredHardwareEncoder: null, SearchTerms: "");
        var settings = new ConversionSettings
        {
            Preset = preset,
            OutputDirectory = Path.GetDirectoryName(finalPath)!,
            Resolution = "Same as source",
            FrameRate = "Same as source",
            Quality = 20,
            AudioBitrate = 448,
            UseHardwareAcceleration = false,
            PreserveMetadata = false,
            PreserveAllTracks = false,
            HdrHandling = HdrHandling.ToneMapToSdr,
            RateMode = EncodingRateMode.AverageBitrate,
            VideoBitrateKbps = Math.Clamp(videoBitrateKbps, 5000, 25000)
        };
        // Drops the generic job's trailing -y and output path so the Blu-ray options and a new
        // output pair come after its inputs and maps.
        var generic = Build(item, settings, HardwareCapabilities.None);
        var args = generic.Arguments.Take(generic.Arguments.Count - 2).ToList();
        // Full HD gives 1920x1080; otherwise 1280x720.
        int width = fullHd ? 1920 : 1280;
        int height = fullHd ? 1080 : 720;
        // Fits inside the frame, pads with black, forces square pixels, 24000/1001 fps and 8-bit
        // 4:2:0. Example: a 1440x1080 source with fullHd keeps 1440x1080 and gets 240-pixel bars
        // left and right.
        string fit = $"scale={width}:{height}:force_original_aspect_ratio=decrease:flags=lanczos," +
                     $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1,fps=24000/1001,format=yuv420p";
        // Same splice as the DVD title: a filter_complex graph gets a new stage from [vout] to
        // [vdisc] and the map follows. Otherwise the chain extends or creates -vf.
        int filterIndex = args.FindIndex(value => value == "-filter_complex");
        if (filterIndex >= 0 && filterIndex + 1 < args.Count)
        {
            args[filterIndex + 1] += ";[vout]" + fit + "[vdisc]";
            for (int index = 0; index < args.Count - 1; index++)
                if (args[index] == "-map" && args[index + 1] == "[vout]") args[index + 1] = "[vdisc]";
        }
        else
        {
            int filter = args.FindIndex(value => value == "-vf");
            if (filter >= 0 && filter + 1 < args.Count) args[filter + 1] += "," + fit;
            else args.AddRange(["-vf", fit]);
        }
        // High profile at level 4.1 with a fixed 24-frame keyframe interval (minimum and maximum
        // both 24, scene-cut keyframes off), 48 kHz stereo, written by the matroska muxer.
        args.AddRange(["-profile:v", "high", "-level:v", "4.1", "-g", "24", "-keyint_min", "24",
            "-sc_threshold", "0", "-ar", "48000", "-ac", "2", "-f", "matroska"]);
        // The temporary path replaces the generic one for the same reason as in the DVD title.
        string temporary = OutputPathService.CreateTemporaryPath(finalPath);
        args.AddRange(["-y", temporary]);
        return generic with { FinalPath = finalPath, TemporaryPath = temporary, Arguments = args,
            EffectiveVideoEncoder = "libx264" };
    }

    /// <summary>
    /// Builds one job that joins two or more items in list order. After the shared checks it either
    /// returns the stream-copy job from BuildLosslessJoined or builds one filter graph in which
    /// each item is brought to a shared canvas, frame rate and 48 kHz stereo before the concat
    /// filter. Audio-only presets take their own branch at the end, and the first item decides the
    /// resolved settings, canvas and frame rate.
    /// </summary>
    public static FfmpegJob BuildJoined(IReadOnlyList<MediaItem> items, ConversionSettings settings, HardwareCapabilities hardware,
        CancellationToken cancellationToken = default)
    {
        // Fewer than two items is rejected before any settings are resolved or assets prepared.
        if (items.Count < 2)
            throw new InvalidOperationException(LocalizationService.Current.Text("Add at least two files to join."));
        if (IsProImageOutput(settings.Preset.Extension)) throw new InvalidOperationException("Choose a video or audio output to join files. Still images are exported one frame per queue item.");
        // Settings are resolved once against the first item, so automatic audio and video bitrates
        // follow that item's probe values.
        settings = ResolveProSettings(items[0], settings);
        // Runs the editing analyses for every item up front. These calls block until their
        // analysis tasks finish and can set a rendered text watermark as the item's watermark
        // path.
        foreach (var joinItem in items) PrepareProEditing(joinItem, cancellationToken);
        // An unburned subtitle file would need its own output stream per clip, and the join graph
        // builds none.
        if (items.Any(HasEmbeddedSubtitleTrack))
            throw new InvalidOperationException(LocalizationService.Current.Text("External editable subtitle tracks are currently supported for individual conversions only. Convert the clips first, or burn the subtitles before joining."));
        if (settings.Preset.IsRemux)
            throw new InvalidOperationException(LocalizationService.Current.Text("Reliable joining of different inputs requires re-encoding. Choose an encoded preset instead of Remux."));
        if (settings.Preset.Extension == ".gif")
            throw new InvalidOperationException(LocalizationService.Current.Text("Use a video preset to join files; GIF joining is not available in this build."));
        // Each item passes the same per-file checks as a single conversion before the join mode is
        // picked.
        foreach (var item in items) Validate(item, settings);
        var losslessDecision = EvaluateLosslessJoin(items, settings);
        // LosslessOnly fails with the reason. Auto and LosslessOnly take the copy path when it is
        // compatible, and Encode always re-encodes.
        if (settings.JoinStrategy == JoinStrategy.LosslessOnly && !losslessDecision.Compatible)
            throw new InvalidOperationException(LocalizationService.Current.Text("Lossless join is unavailable: {0}", losslessDecision.Reason));
        if (settings.JoinStrategy != JoinStrategy.Encode && losslessDecision.Compatible)
            return BuildLosslessJoined(items, settings, losslessDecision);
        // Only Auto records why encoding was chosen, and the note travels with the job; with
        // Encode it stays null.
        var note = settings.JoinStrategy == JoinStrategy.Auto
            ? LocalizationService.Current.Text("Encoded join was used because lossless stream copy was not compatible: {0}", losslessDecision.Reason)
            : null;
        bool videoOutput = settings.Preset.SupportsVideo;
        if (videoOutput && items.Any(item => !item.HasVideo))
            throw new InvalidOperationException(LocalizationService.Current.Text("Every item must contain video or be an image when joining to a video preset."));
        if (!videoOutput && items.Any(item => !item.HasAudio))
            throw new InvalidOperationException(LocalizationService.Current.Text("Every item must contain audio when joining to an audio preset."));

        // Selected audio tracks per item, empty for every item when the preset has no audio
        // encoder, which makes the joined count zero. Subtitle tracks are collected only when all
        // tracks are preserved.
        var mappedAudioTracks = items.Select(item => settings.Preset.AudioEncoder == null
            ? [] : ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks)).ToArray();
        var mappedSubtitleTracks = items.Select(item => settings.PreserveAllTracks
            ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true)
            : []).ToArray();
        // When tracks are preserved, all items with audio must agree on the count. Items without
        // selected audio later get generated silence for each joined track.
        int joinedAudioTrackCount = ResolveJoinedAudioTrackCount(mappedAudioTracks, settings, videoOutput);
        // Track names, languages and dispositions come from the first item that has at least the
        // joined count of tracks; subtitle metadata comes from the first item.
        var joinedAudioTracks = mappedAudioTracks.FirstOrDefault(tracks => tracks.Count >= joinedAudioTrackCount)
            ?.Take(joinedAudioTrackCount).Select(track => track.Metadata).ToArray() ?? [];
        var joinedSubtitleTracks = mappedSubtitleTracks.FirstOrDefault()?.Select(track => track.Metadata).ToArray() ?? [];
        bool hasAudio = joinedAudioTrackCount > 0;
        // HDR is kept only when some item is HDR and the first HDR item resolves to Preserve under
        // these settings. Otherwise HDR items are tone-mapped by their own filter chains.
        bool preserveHdr = videoOutput && items.Any(IsHdr) &&
                           ResolveHdrHandling(items.First(IsHdr), settings) == HdrHandling.Preserve;
        ValidateJoinedAuxiliaryStreams(items, mappedSubtitleTracks, settings, videoOutput);

        // Progress goes to standard output every 0.25 s, and stdin is off so FFmpeg never waits
        // for keyboard input.
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "warning",
            "-progress", "pipe:1", "-stats_period", "0.25" };
        // Each item's output duration, used for chapter offsets, fades, silence length and the
        // estimated total.
        var itemDurations = new List<TimeSpan>();
        // The FFmpeg input index of each item. Watermark inputs sit right after their item, so the
        // indexes are not simply 0..n-1. Example: three items with a watermark on the second give
        // item inputs 0, 1 and 3 and watermark input 2.
        var inputIndexes = new List<int>();
        var watermarkIndexes = new List<int?>();
        int nextInput = 0;
        foreach (var item in items)
        {
            // Example: a 60 s item with TrimStart 10 s and no TrimEnd gets a 50 s duration, -ss 10
            // before its -i, and no -t.
            var trimStart = item.TrimStart ?? TimeSpan.Zero;
            var trimEnd = item.TrimEnd ?? item.Duration;
            // A trim end not after the start falls back to the full duration; Validate rejects
            // such trims before this point.
            var duration = trimEnd > trimStart ? trimEnd - trimStart : item.Duration;
            // A still image with no duration is shown for 5 seconds: -loop 1 repeats its single
            // frame and -t stops it.
            if (duration <= TimeSpan.Zero && IsStillImage(item.FilePath)) duration = TimeSpan.FromSeconds(5);
            itemDurations.Add(duration);
            if (trimStart > TimeSpan.Zero) arguments.AddRange(["-ss", FormatTime(trimStart)]);
            if (IsStillImage(item.FilePath) && videoOutput) arguments.AddRange(["-loop", "1"]);
            // -t is written only for an explicit trim end or a still image; an untrimmed clip runs
            // to its own end.
            if (duration > TimeSpan.Zero && (item.TrimEnd.HasValue || IsStillImage(item.FilePath)))
                arguments.AddRange(["-t", FormatTime(duration)]);
            arguments.AddRange(["-i", item.FilePath]);
            inputIndexes.Add(nextInput++);
            // Watermarks apply only to video output, and each one takes the next input index.
            if (videoOutput && item.HasWatermark)
            {
                AddWatermarkInput(arguments, item.WatermarkPath);
                watermarkIndexes.Add(nextInput++);
            }
            else watermarkIndexes.Add(null);
        }
        var auxiliaryPaths = new List<string>();
        int? auxiliaryInputIndex = null;
        int? chapterInputIndex = null;
        // Subtitles and attachments cannot pass through a filter graph. When they are preserved,
        // all clips are also read through a concat-demuxer input whose non-video streams are
        // mapped directly.
        if (settings.PreserveAllTracks && videoOutput && (mappedSubtitleTracks.Any(tracks => tracks.Count > 0) || items.Any(item => item.AttachmentTrackCount > 0)))
        {
            string concatPath = CreateConcatList(items, settings.OutputDirectory);
            auxiliaryPaths.Add(concatPath);
            arguments.AddRange(["-f", "concat", "-safe", "0", "-i", concatPath]);
            auxiliaryInputIndex = nextInput++;
        }
        // Chapters go into a separate ffmetadata input, picked later by its index. This happens
        // only when metadata is kept and the container holds chapters.
        if (videoOutput && settings.PreserveMetadata && SupportsChapters(settings.Preset.Extension))
        {
            var chapters = BuildJoinedChapters(items, itemDurations);
            if (chapters.Count > 0)
            {
                string metadataPath = CreateChapterMetadata(chapters, settings.OutputDirectory);
                auxiliaryPaths.Add(metadataPath);
                arguments.AddRange(["-f", "ffmetadata", "-i", metadataPath]);
                chapterInputIndex = nextInput++;
            }
        }
        var complex = new List<string>();
        if (videoOutput)
        {
            // Canvas and frame rate come from the first item, and every later item is scaled into
            // this canvas.
            var (canvasWidth, canvasHeight) = ResolveProCanvas(items[0], settings);
            var outputFrameRate = ResolveJoinFrameRate(items[0], settings.FrameRate);
            for (int index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var filters = BuildVideoFilters(item, settings, false, true);
                // The join maps Fast to bilinear, Good to bicubic and every other value to
                // lanczos.
                string resizeMethod = settings.EncodingOptions.ResizeQuality switch { "Fast" => "bilinear", "Good" => "bicubic", _ => "lanczos" };
                // Stretch ignores aspect ratio, Crop fills the canvas and trims the excess, and
                // the default fits inside with black padding. Example: a 1440x1080 clip on a
                // 1920x1080 canvas with the default gets 240-pixel bars at each side.
                if (settings.EncodingOptions.ResizeMethod == "Stretch") filters.Add($"scale={canvasWidth}:{canvasHeight}:flags={resizeMethod}");
                else if (settings.EncodingOptions.ResizeMethod == "Crop") filters.Add($"scale={canvasWidth}:{canvasHeight}:force_original_aspect_ratio=increase:flags={resizeMethod},crop={canvasWidth}:{canvasHeight}");
                else
                {
                    filters.Add($"scale={canvasWidth}:{canvasHeight}:force_original_aspect_ratio=decrease:force_divisible_by=2:flags={resizeMethod}");
                    filters.Add($"pad={canvasWidth}:{canvasHeight}:(ow-iw)/2:(oh-ih)/2:color=black");
                }
                // The concat filter needs every segment to share sample aspect, frame rate and
                // pixel format, and timestamps restart at zero so segments follow on.
                filters.Add("setsar=1");
                filters.Add("fps=" + outputFrameRate.Expression);
                filters.Add("format=yuv420p");
                filters.Add("setpts=PTS-STARTPTS");
                // With a watermark, the base chain gets an intermediate label and the overlay
                // writes the v{index} label that the concat stage reads.
                if (watermarkIndexes[index] is int watermarkInput)
                {
                    string baseLabel = $"vbase{index}";
                    complex.Add($"[{inputIndexes[index]}:v:0]{string.Join(',', filters)}[{baseLabel}]");
                    AppendWatermarkComplex(complex, baseLabel, watermarkInput, item, $"v{index}", canvasWidth);
                }
                else complex.Add($"[{inputIndexes[index]}:v:0]{string.Join(',', filters)}[v{index}]");
                // For each joined track, an item either supplies its own track or gets anullsrc
                // silence as long as its duration. The concat filter needs the same number of
                // audio streams from every segment. Silence lasts at least 0.1 s, so a zero
                // duration gives d=0.1.
                if (hasAudio)
                    for (int track = 0; track < joinedAudioTrackCount; track++)
                    {
                        // The item's track is resampled to 48 kHz float stereo with its per-item
                        // edits. Normalization is left out here because loudnorm runs once on the
                        // joined track.
                        if (mappedAudioTracks[index].Count > track)
                        {
                            var audioFilters = new List<string> { "aresample=48000:async=1:first_pts=0",
                            "aformat=sample_fmts=fltp:channel_layouts=stereo" };
                            audioFilters.AddRange(BuildAudioFilters(item, itemDurations[index], false));
                            audioFilters.Add("asetpts=PTS-STARTPTS");
                            // SourceIndex counts only the input's audio streams, so a:2 is the
                            // third audio stream, not the third stream overall.
                            complex.Add($"[{inputIndexes[index]}:a:{mappedAudioTracks[index][track].SourceIndex}]{string.Join(',', audioFilters)}[a{index}_{track}]");
                        }
                        else complex.Add($"anullsrc=r=48000:cl=stereo:d={Math.Max(0.1, itemDurations[index].TotalSeconds).ToString("0.###", CultureInfo.InvariantCulture)},asetpts=PTS-STARTPTS[a{index}_{track}]");
                    }
            }
            // Video segments are concatenated in list order: [v0][v1]…concat=n=N:v=1:a=0 gives
            // [vjoined].
            complex.Add($"{string.Concat(Enumerable.Range(0, items.Count).Select(i => $"[v{i}]"))}concat=n={items.Count}:v=1:a=0[vjoined]");
            var audioOutputs = new List<string>();
            for (int track = 0; track < joinedAudioTrackCount; track++)
            {
                string label = $"ajoined{track}";
                // Each joined audio track is its own concat over that track's labels, for example
                // [a0_1][a1_1] giving [ajoined1].
                complex.Add($"{string.Concat(Enumerable.Range(0, items.Count).Select(i => $"[a{i}_{track}]"))}concat=n={items.Count}:v=0:a=1[{label}]");
                // If any item asks for normalization, the whole joined track is
                // loudness-normalized once.
                if (items.Any(x => x.NormalizeAudio))
                {
                    var normalized = $"anormalized{track}";
                    complex.Add($"[{label}]loudnorm=I=-16:TP=-1.5:LRA=11[{normalized}]");
                    label = normalized;
                }
                audioOutputs.Add(label);
            }
            // Graph stages are joined with semicolons into one -filter_complex. Video is mapped
            // first, then audio in track order, which is the order AddMappedTrackMetadata uses for
            // its indexes.
            arguments.AddRange(["-filter_complex", string.Join(';', complex), "-map", "[vjoined]"]);
            foreach (var output in audioOutputs) arguments.AddRange(["-map", "[" + output + "]"]);
            // Subtitles and attachments come from the concat-demuxer input, and only when that
            // input was added.
            AddJoinedAuxiliaryStreams(arguments, items, settings, auxiliaryInputIndex, mappedSubtitleTracks.FirstOrDefault() ?? []);
            string encoder = ResolveVideoEncoder(settings.Preset.VideoEncoder, settings, hardware);
            // Keeping HDR swaps a chosen hardware encoder back to the preset's software encoder.
            if (preserveHdr && IsHardwareEncoder(encoder)) encoder = settings.Preset.VideoEncoder;
            // The expected length is the sum of item durations, including the 5 s given to stills;
            // AddVideo uses it for size-derived bitrates and the job stores it.
            var estimated = TimeSpan.FromSeconds(itemDurations.Sum(x => x.TotalSeconds));
            AddVideo(arguments, encoder, settings, estimated, preserveHdr);
            AddAudio(arguments, hasAudio ? settings.Preset.AudioEncoder : null, settings.AudioBitrate, settings.EncodingOptions);
            AddMappedTrackMetadata(arguments, joinedAudioTracks, "a", settings.PreserveMetadata);
            AddMappedTrackMetadata(arguments, joinedSubtitleTracks, "s", settings.PreserveMetadata);
            // Colour tags follow the first HDR item: BT.2020 with its transfer when HDR is kept,
            // BT.709 when it is tone-mapped.
            if (items.Any(IsHdr)) AddHdrOutputTags(arguments, items.First(IsHdr), preserveHdr ? HdrHandling.Preserve : HdrHandling.ToneMapToSdr);
            if (settings.Preset.Extension is ".mp4" or ".mov") arguments.AddRange(["-movflags", "+faststart"]);
            if (settings.PreserveMetadata)
            {
                // Global metadata comes from input 0. Chapters come from the ffmetadata input, or
                // -1 disables them.
                arguments.AddRange(["-map_metadata", "0"]);
                arguments.AddRange(["-map_chapters", chapterInputIndex?.ToString(CultureInfo.InvariantCulture) ?? "-1"]);
            }
            // Picks a free 'Joined video' name in the output folder unless the Overwrite
            // preference allows replacing an existing file. The encode writes to a temporary path
            // first.
            string finalPath = OutputPathService.CreateAvailableNamedPath(settings.OutputDirectory, "Joined video", settings.Preset.Extension, replace: OverwriteOutputs);
            string tempPath = OutputPathService.CreateTemporaryPath(finalPath);
            // Expected stream counts: one video stream and the joined audio count. Subtitles count
            // only when tracks are preserved and attachments only for MKV. The chapter count is
            // rebuilt from the same inputs.
            var manifest = new StreamManifest(1, joinedAudioTrackCount, settings.PreserveAllTracks ? joinedSubtitleTracks.Length : 0, settings.PreserveAllTracks && settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ? items[0].AttachmentTrackCount : 0,
                chapterInputIndex == null ? 0 : BuildJoinedChapters(items, itemDurations).Count);
            return CompleteJob($"{items.Count} joined inputs", finalPath, tempPath, arguments, estimated, encoder, settings, auxiliaryPaths, manifest, note);
        }
        // Audio-only join: each item gives its first selected track, so an item without one cannot
        // be joined.
        if (mappedAudioTracks.Any(tracks => tracks.Count == 0))
            throw new InvalidOperationException(LocalizationService.Current.Text("Select at least one audio track in every item before joining to an audio file."));
        for (int index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var filters = new List<string> { "aresample=48000:async=1:first_pts=0", "aformat=sample_fmts=fltp:channel_layouts=stereo" };
            filters.AddRange(BuildAudioFilters(item, itemDurations[index], false));
            filters.Add("asetpts=PTS-STARTPTS");
            // There is no silence fallback here, because every item was checked to have a selected
            // track.
            complex.Add($"[{inputIndexes[index]}:a:{mappedAudioTracks[index][0].SourceIndex}]{string.Join(',', filters)}[a{index}_0]");
        }
        complex.Add($"{string.Concat(Enumerable.Range(0, items.Count).Select(i => $"[a{i}_0]"))}concat=n={items.Count}:v=0:a=1[ajoined0]");
        var audioLabel = "ajoined0";
        // As in the video branch, one normalization runs over the joined track when any item asks
        // for it.
        if (items.Any(x => x.NormalizeAudio)) { complex.Add("[ajoined0]loudnorm=I=-16:TP=-1.5:LRA=11[anormalized0]"); audioLabel = "anormalized0"; }
        arguments.AddRange(["-filter_complex", string.Join(';', complex), "-map", "[" + audioLabel + "]"]);
        AddAudio(arguments, settings.Preset.AudioEncoder, settings.AudioBitrate, settings.EncodingOptions);
        // Only the first item's first track describes the single output audio stream.
        AddMappedTrackMetadata(arguments, mappedAudioTracks[0].Take(1).Select(track => track.Metadata).ToArray(), "a", settings.PreserveMetadata);
        if (settings.PreserveMetadata) arguments.AddRange(["-map_metadata", "0"]);
        // Some extensions need their muxer named explicitly.
        AddExplicitContainer(arguments, settings.Preset.Extension);
        string audioPath = OutputPathService.CreateAvailableNamedPath(settings.OutputDirectory, "Joined audio", settings.Preset.Extension, replace: OverwriteOutputs);
        string tempAudioPath = OutputPathService.CreateTemporaryPath(audioPath);
        // Reports encoder 'none' and a manifest of one audio stream and nothing else.
        return CompleteJob($"{items.Count} joined inputs", audioPath, tempAudioPath, arguments, TimeSpan.FromSeconds(itemDurations.Sum(x => x.TotalSeconds)), "none", settings, null, new StreamManifest(0, 1, 0, 0, 0), note);
    }

    /// <summary>
    /// Forces a muxer for two extensions: .m4r is written with ipod and .f4a with f4v. All others
    /// leave the choice to FFmpeg's output name.
    /// </summary>
    private static void AddExplicitContainer(List<string> arguments, string extension)
    {
        if (extension.Equals(".m4r", StringComparison.OrdinalIgnoreCase)) arguments.AddRange(["-f", "ipod"]);
        else if (extension.Equals(".f4a", StringComparison.OrdinalIgnoreCase)) arguments.AddRange(["-f", "f4v"]);
    }

    /// <summary>
    /// Decides whether the items can be joined by stream copy and returns the first reason they
    /// cannot. Setting checks come first, then per-item edits, stream layout and per-track codecs,
    /// and the method returns at the first failure.
    /// </summary>
    public static LosslessJoinDecision EvaluateLosslessJoin(
        IReadOnlyList<MediaItem> items, ConversionSettings settings)
    {
        if (items.Count < 2) return new LosslessJoinDecision(false, LocalizationService.Current.Text("at least two inputs are required"));
        if (!settings.Preset.SupportsVideo || settings.Preset.Extension == ".gif")
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("the selected output is not a video container"));
        string extension = settings.Preset.Extension;
        if (extension is not (".mkv" or ".mp4" or ".mov"))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("the selected container does not support this lossless join workflow"));
        // Any change to frame size, rate, encoder tuning, GOP structure, audio format or a
        // constant-bitrate request needs re-encoding, so each one rules out copying.
        if (settings.Resolution != "Same as source" || settings.FrameRate != "Same as source" ||
            settings.EncodingOptions.ChangesFrame || settings.EncodingOptions.HasExplicitVideoTuning ||
            HasCustomFrameStructure(settings) ||
            settings.EncodingOptions.AudioSampleRate > 0 || settings.EncodingOptions.AudioChannels > 0 ||
            settings.EncodingOptions.AudioBitrateType != "Auto" || settings.EncodingOptions.BitrateType == "Constant")
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("resolution or frame-rate conversion was requested"));
        // Any trim, segment or item edit rules out copying. The thresholds treat tiny
        // floating-point offsets, such as a gamma of 1.0005, as unchanged.
        if (items.Any(item => item.TrimStart.HasValue || item.TrimEnd.HasValue || item.Segments.Count > 0 || item.Rotation != Rotation.None ||
            item.CropLeft + item.CropTop + item.CropRight + item.CropBottom > 0 || item.ProEditing.HasChanges ||
            item.BurnSubtitles || item.HasWatermark || item.NormalizeAudio || item.AudioNoiseReduction || item.AudioCompressor ||
            Math.Abs(item.AudioGainDb) > 0.01 || item.Deinterlace || item.Detelecine ||
            item.DenoiseStrength > 0 || item.DebandStrength > 0 || item.SharpenStrength > 0 || item.Grayscale ||
            item.FadeInSeconds > 0.001 || item.FadeOutSeconds > 0.001 ||
            Math.Abs(item.Gamma - 1) > 0.001 || Math.Abs(item.HueDegrees) > 0.001 || Math.Abs(item.Brightness) > 0.001 ||
            Math.Abs(item.Contrast - 1) > 0.001 || Math.Abs(item.Saturation - 1) > 0.001))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("one or more edits or filters require encoding"));
        if (items.Any(item => !item.HasVideo || item.VideoTrackCount != 1))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("every input must contain exactly one video track"));
        // Inputs that carry chapters force encoding; the copy path drops chapters.
        if (items.Any(item => item.ChapterCount > 0))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("chapter timelines require encoded joining"));
        var first = items[0];
        // Every input must match the first in codec, size, frame rate (within 0.01 fps, and
        // exactly when both ratios parse), pixel format and HDR transfer.
        if (items.Any(item => !string.Equals(item.VideoCodec, first.VideoCodec, StringComparison.OrdinalIgnoreCase) ||
            item.Width != first.Width || item.Height != first.Height || Math.Abs(item.FrameRate - first.FrameRate) > 0.01 ||
            (FrameRateValue.TryParse(item.FrameRateRatio, out var itemRate, false) && FrameRateValue.TryParse(first.FrameRateRatio, out var firstRate, false) && itemRate != firstRate) ||
            !string.Equals(item.PixelFormat, first.PixelFormat, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(item.HdrTransfer, first.HdrTransfer, StringComparison.OrdinalIgnoreCase)))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("video codec, dimensions, frame rate or color format differs between inputs"));
        // A concrete preset encoder must produce the source codec; 'copy' maps to null and accepts
        // any codec.
        string? expectedVideoCodec = ExpectedCodec(settings.Preset.VideoEncoder);
        if (expectedVideoCodec != null && !string.Equals(first.VideoCodec, expectedVideoCodec, StringComparison.OrdinalIgnoreCase))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("the source video codec does not match the selected output preset"));

        // Track selection matches the encode path's, so the copy carries the same streams.
        var audioTracks = items.Select(item => ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks)).ToArray();
        var subtitleTracks = items.Select(item => settings.PreserveAllTracks
            ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true) : []).ToArray();
        // All inputs must select the same number of audio and subtitle tracks and carry the same
        // attachment count. This also keeps the per-track lookups below in range.
        if (audioTracks.Select(tracks => tracks.Count).Distinct().Count() != 1 ||
            subtitleTracks.Select(tracks => tracks.Count).Distinct().Count() != 1 ||
            items.Select(item => item.AttachmentTrackCount).Distinct().Count() != 1)
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("the selected audio, subtitle or attachment layout differs between inputs"));
        // For each track position, the codec must be known, identical across inputs, and equal to
        // the preset's audio codec when the preset names one.
        for (int track = 0; track < audioTracks[0].Count; track++)
        {
            string? codec = audioTracks[0][track].Metadata.Codec;
            if (string.IsNullOrWhiteSpace(codec) || audioTracks.Any(tracks => !string.Equals(tracks[track].Metadata.Codec, codec, StringComparison.OrdinalIgnoreCase)))
                return new LosslessJoinDecision(false, LocalizationService.Current.Text("audio codecs differ between inputs"));
            string? expectedAudioCodec = ExpectedCodec(settings.Preset.AudioEncoder);
            if (expectedAudioCodec != null && !string.Equals(codec, expectedAudioCodec, StringComparison.OrdinalIgnoreCase))
                return new LosslessJoinDecision(false, LocalizationService.Current.Text("the source audio codec does not match the selected output preset"));
        }
        for (int track = 0; track < subtitleTracks[0].Count; track++)
        {
            string? codec = subtitleTracks[0][track].Metadata.Codec;
            if (string.IsNullOrWhiteSpace(codec) || subtitleTracks.Any(tracks => !string.Equals(tracks[track].Metadata.Codec, codec, StringComparison.OrdinalIgnoreCase)))
                return new LosslessJoinDecision(false, LocalizationService.Current.Text("subtitle codecs differ between inputs"));
            // MP4 and MOV accept copied subtitles only as mov_text or tx3g.
            if ((extension is ".mp4" or ".mov") && codec is not ("mov_text" or "tx3g"))
                return new LosslessJoinDecision(false, LocalizationService.Current.Text("the subtitle codec cannot be copied into the selected container"));
        }
        // Unknown durations are rejected because the copy job's expected length is their sum.
        if (items.Any(item => item.Duration <= TimeSpan.Zero))
            return new LosslessJoinDecision(false, LocalizationService.Current.Text("one or more input durations are unknown"));
        return new LosslessJoinDecision(true, LocalizationService.Current.Text("all selected streams are compatible with lossless copy"));
    }

    /// <summary>
    /// Stream-copies all items through one concat-demuxer input. It maps the first item's selected
    /// tracks, which EvaluateLosslessJoin has shown to match every input, and drops chapters.
    /// </summary>
    private static FfmpegJob BuildLosslessJoined(IReadOnlyList<MediaItem> items, ConversionSettings settings, LosslessJoinDecision decision)
    {
        string concatPath = CreateConcatList(items, settings.OutputDirectory);
        var audioTracks = ResolveSelectedTracks(items[0].AudioTracks, items[0].AudioTrackCount, settings.PreserveAllTracks);
        var subtitleTracks = settings.PreserveAllTracks
            ? ResolveSelectedTracks(items[0].SubtitleTracks, items[0].SubtitleTrackCount, true) : [];
        // +genpts regenerates missing presentation timestamps, and -safe 0 allows the absolute
        // paths the list holds.
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin", "-loglevel", "warning", "-progress", "pipe:1",
            "-stats_period", "0.25", "-fflags", "+genpts", "-f", "concat", "-safe", "0",
            "-i", concatPath, "-map", "0:v:0"
        };
        AddTrackMaps(arguments, 0, "a", audioTracks);
        AddTrackMaps(arguments, 0, "s", subtitleTracks);
        // Attachments are mapped only for MKV, and the ? keeps FFmpeg from failing when none
        // exist.
        if (settings.PreserveAllTracks && items[0].AttachmentTrackCount > 0 && settings.Preset.Extension == ".mkv")
            arguments.AddRange(["-map", "0:t?"]);
        if (settings.PreserveMetadata) arguments.AddRange(["-map_metadata", "0"]);
        // -avoid_negative_ts make_zero shifts the output so it starts at zero.
        arguments.AddRange(["-map_chapters", "-1", "-c", "copy", "-avoid_negative_ts", "make_zero"]);
        AddMappedTrackMetadata(arguments, audioTracks.Select(track => track.Metadata).ToArray(), "a", settings.PreserveMetadata);
        AddMappedTrackMetadata(arguments, subtitleTracks.Select(track => track.Metadata).ToArray(), "s", settings.PreserveMetadata);
        if (settings.Preset.Extension is ".mp4" or ".mov")
            arguments.AddRange(["-movflags", "+faststart"]);
        string finalPath = OutputPathService.CreateAvailableNamedPath(settings.OutputDirectory, "Joined video lossless", settings.Preset.Extension, replace: OverwriteOutputs);
        string tempPath = OutputPathService.CreateTemporaryPath(finalPath);
        // Trims rule out the copy path, so the full durations add up to the expected length.
        var expected = TimeSpan.FromSeconds(items.Sum(item => item.Duration.TotalSeconds));
        var manifest = new StreamManifest(1, audioTracks.Count, subtitleTracks.Count, settings.PreserveAllTracks && settings.Preset.Extension == ".mkv" ? items[0].AttachmentTrackCount : 0, 0);
        // The encoder is reported as 'copy', the concat list is the only auxiliary path, and the
        // note carries the compatibility reason.
        return CompleteJob($"{items.Count} lossless joined inputs", finalPath, tempPath, arguments, expected,
            "copy", settings, [concatPath], manifest, LocalizationService.Current.Text("Lossless stream-copy join was used: {0}", decision.Reason));
    }

    /// <summary>
    /// Maps an encoder name to the codec name a probe reports for its output, so source codecs can
    /// be compared with a preset. 'copy' returns null, meaning no requirement. Any other unlisted
    /// encoder returns its own name, so 'ac3' expects 'ac3'.
    /// </summary>
    private static string? ExpectedCodec(string encoder) => encoder switch
        {
            "libx264" or "h264_nvenc" or "h264_qsv" or "h264_amf" => "h264",
            "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => "hevc",
            "av1_qsv" or "av1_amf" or "libaom-av1" or "av1_nvenc" => "av1",
            "libvpx-vp9" => "vp9",
            "libvpx" => "vp8",
            "libtheora" => "theora",
            "aac" => "aac",
            "libopus" => "opus",
            "libmp3lame" => "mp3",
            "libvorbis" => "vorbis",
            "flac" => "flac",
            "pcm_s16le" => "pcm_s16le",
            "copy" => null,
            _ => encoder
        };

    /// <summary>
    /// Throws at the first rule an item or setting breaks, and writes nothing. It runs for each
    /// joined item and before a fast copy.
    /// </summary>
    private static void Validate(MediaItem item, ConversionSettings settings)
    {
        // The frame-rate setting is checked before anything about the file.
        FrameRateValue.ValidateSetting(settings.FrameRate);
        if (!File.Exists(item.FilePath)) throw new FileNotFoundException(LocalizationService.Current.Text("The input file no longer exists."), item.FilePath);
        if (string.IsNullOrWhiteSpace(settings.OutputDirectory)) throw new InvalidOperationException(LocalizationService.Current.Text("Choose an output folder."));
        if (item.TrimStart is { } start && start < TimeSpan.Zero) throw new InvalidOperationException(LocalizationService.Current.Text("Trim start cannot be negative."));
        // A trim start at or past a known duration is rejected; an unknown (zero) duration skips
        // the check.
        if (item.TrimStart is { } current && item.Duration > TimeSpan.Zero && current >= item.Duration) throw new InvalidOperationException(LocalizationService.Current.Text("Trim end must be later than trim start."));
        if (item.TrimEnd is { } end && end <= TimeSpan.Zero) throw new InvalidOperationException(LocalizationService.Current.Text("Trim end must be after zero."));
        if (item.TrimStart is { } firstTrim && item.TrimEnd is { } lastTrim && lastTrim <= firstTrim) throw new InvalidOperationException(LocalizationService.Current.Text("Trim end must be later than trim start."));
        // A trim end may pass the probed duration by up to 250 ms. Example: with a 10 s duration,
        // 10.2 s is accepted and 10.3 s is rejected.
        if (item.TrimEnd is { } finalTrim && item.Duration > TimeSpan.Zero && finalTrim > item.Duration + TimeSpan.FromMilliseconds(250)) throw new InvalidOperationException(LocalizationService.Current.Text("Trim end is beyond the media duration."));
        // Crops that together remove the full width or height fail, and a zero probe size skips
        // the test. Example: width 1920 with left 960 and right 960 fails.
        if (item.CropLeft + item.CropRight >= item.Width && item.Width > 0) throw new InvalidOperationException(LocalizationService.Current.Text("Horizontal crop removes the complete image."));
        if (item.CropTop + item.CropBottom >= item.Height && item.Height > 0) throw new InvalidOperationException(LocalizationService.Current.Text("Vertical crop removes the complete image."));
        // Burning subtitles with no subtitle path set is reported as a missing file.
        if (item.BurnSubtitles && string.IsNullOrWhiteSpace(item.SubtitlePath)) throw new FileNotFoundException(LocalizationService.Current.Text("The selected subtitle file was not found."), item.SubtitlePath);
        if (!string.IsNullOrWhiteSpace(item.SubtitlePath) && !File.Exists(item.SubtitlePath))
            throw new FileNotFoundException(LocalizationService.Current.Text("The selected subtitle file was not found."), item.SubtitlePath);
        // Rules for an unburned subtitle file that becomes its own output stream.
        if (HasEmbeddedSubtitleTrack(item))
        {
            if (!item.HasVideo) throw new InvalidOperationException(LocalizationService.Current.Text("An editable subtitle track requires a video input."));
            if (!SupportsEmbeddedSubtitleTrack(settings.Preset))
                throw new InvalidOperationException(LocalizationService.Current.Text("The {0} output cannot contain an editable subtitle track. Choose MKV, MP4, M4V or MOV, or burn the subtitles into the picture.", settings.Preset.Name));
            if (!IsTextSubtitleExtension(item.SubtitlePath!))
                throw new InvalidDataException(LocalizationService.Current.Text("Editable subtitle tracks support SRT, ASS, SSA and VTT files."));
            // Language and title become stream metadata, so their length is limited and control
            // characters are refused.
            if (item.SubtitleLanguage.Length > 32 || item.SubtitleLanguage.Any(char.IsControl))
                throw new InvalidDataException(LocalizationService.Current.Text("The subtitle language is too long or contains unsupported characters."));
            if (item.SubtitleTitle.Length > 256 || item.SubtitleTitle.Any(char.IsControl))
                throw new InvalidDataException(LocalizationService.Current.Text("The subtitle title is too long or contains unsupported characters."));
        }
        if (item.HasWatermark && (string.IsNullOrWhiteSpace(item.WatermarkPath) || !File.Exists(item.WatermarkPath)))
            throw new FileNotFoundException(LocalizationService.Current.Text("The selected watermark file was not found."), item.WatermarkPath);
        if (item.HasWatermark && !string.Equals(Path.GetExtension(item.WatermarkPath), ".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(LocalizationService.Current.Text("The watermark must be a PNG image."));
        // Preserve needs a preset encoder that can carry HDR. Auto and PreserveWhenSupported fall
        // back in ResolveHdrHandling instead of failing.
        if (IsHdr(item) && settings.HdrHandling == HdrHandling.Preserve && !PresetCanPreserveHdr(settings.Preset))
            throw new InvalidOperationException(LocalizationService.Current.Text("Preserving HDR requires a 10-bit HEVC, AV1 or VP9 output preset. Choose one of those presets or convert HDR to SDR."));
        if (settings.RateMode == EncodingRateMode.TargetSize && (!settings.Preset.SupportsVideo || settings.Preset.IsRemux))
            throw new InvalidOperationException(LocalizationService.Current.Text("Target file size requires an encoded video preset."));
        // Tolerance and attempt limits are checked even when the rate mode is not target size.
        if (settings.TargetSizeTolerancePercent is < 1 or > 20)
            throw new InvalidOperationException(LocalizationService.Current.Text("Target-size tolerance must be between 1 and 20 percent."));
        if (settings.TargetSizeMaximumAttempts is < 1 or > 5)
            throw new InvalidOperationException(LocalizationService.Current.Text("Target-size attempts must be between 1 and 5."));
        // Remux copies streams, so any edit that needs a filter is refused.
        if (settings.Preset.IsRemux && HasFilters(item, settings))
            throw new InvalidOperationException(LocalizationService.Current.Text("Remux copies streams without re-encoding, so edits are not available. Choose an encoded preset to apply edits."));
    }

    /// <summary>
    /// Containers that can hold a separate text subtitle stream; the preset must also be a video
    /// preset.
    /// </summary>
    public static bool SupportsEmbeddedSubtitleTrack(ConversionPreset preset) =>
        preset.SupportsVideo && preset.Extension is ".mkv" or ".mp4" or ".m4v" or ".mov";

    /// <summary>
    /// A subtitle file that is set but not burned in becomes an editable track.
    /// </summary>
    private static bool HasEmbeddedSubtitleTrack(MediaItem item) =>
        !item.BurnSubtitles && !string.IsNullOrWhiteSpace(item.SubtitlePath);

    private static bool IsTextSubtitleExtension(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".srt" or ".ass" or ".ssa" or ".vtt";
    }

    /// <summary>
    /// True when any item edit or output setting needs a filter. Trims are not counted here, so
    /// callers check them separately.
    /// </summary>
    private static bool HasFilters(MediaItem item, ConversionSettings settings) =>
        item.Rotation != Rotation.None || item.CropLeft + item.CropTop + item.CropRight + item.CropBottom > 0 ||
        item.ProEditing.HasChanges || item.BurnSubtitles ||
        item.HasWatermark || item.NormalizeAudio || item.AudioNoiseReduction || item.AudioCompressor ||
        Math.Abs(item.AudioGainDb) > 0.01 || item.Deinterlace || item.Detelecine ||
        item.DenoiseStrength > 0 || item.DebandStrength > 0 || item.SharpenStrength > 0 ||
        item.Grayscale || item.FadeInSeconds > 0.001 || item.FadeOutSeconds > 0.001 ||
        Math.Abs(item.Gamma - 1) > 0.001 || Math.Abs(item.HueDegrees) > 0.001 ||
        Math.Abs(item.Brightness) > 0.001 || Math.Abs(item.Contrast - 1) > 0.001 ||
        Math.Abs(item.Saturation - 1) > 0.001 ||
        settings.Resolution != "Same as source" || settings.FrameRate != "Same as source" ||
        settings.EncodingOptions.ChangesFrame;

    /// <summary>
    /// Returns the ordered video chain for one item: tone mapping, crop, deinterlace, cleanup,
    /// colour, rotation, editing effects, optional resize and frame rate, burned subtitles, then
    /// fades. itemEditsOnly leaves out resize and frame rate so the join can add its canvas steps.
    /// forceGifDefaults adds 15 fps and a 960-pixel width limit when none is set.
    /// </summary>
    private static List<string> BuildVideoFilters(MediaItem item, ConversionSettings settings, bool forceGifDefaults, bool itemEditsOnly = false)
    {
        var filters = new List<string>();
        // Tone mapping runs first, on the untouched source. It linearizes with a 100-nit peak,
        // maps with hable into BT.709 TV range, and returns to 8-bit 4:2:0.
        if (IsHdr(item) && ResolveHdrHandling(item, settings) == HdrHandling.ToneMapToSdr)
            filters.Add("zscale=t=linear:npl=100,format=gbrpf32le,tonemap=tonemap=hable:desat=0,zscale=p=bt709:t=bt709:m=bt709:r=tv,format=yuv420p");
        // Crop size is the input size minus both sides. Example: left 10, right 20, top 0 and
        // bottom 40 give crop=iw-30:ih-40:10:0.
        if (item.CropLeft + item.CropTop + item.CropRight + item.CropBottom > 0)
            filters.Add($"crop=iw-{item.CropLeft + item.CropRight}:ih-{item.CropTop + item.CropBottom}:{item.CropLeft}:{item.CropTop}");
        // Detelecine takes priority, so deinterlacing is skipped when both are set.
        if (item.Detelecine) filters.Add("fieldmatch,decimate");
        else if (item.Deinterlace) filters.Add("bwdif=mode=send_frame:parity=auto:deint=all");
        if (item.DenoiseStrength > 0)
        {
            // Strength values above 3 use the strongest denoise setting.
            int strength = Math.Clamp(item.DenoiseStrength, 1, 3);
            filters.Add(strength switch { 1 => "hqdn3d=1.5:1.5:3:3", 2 => "hqdn3d=3:3:6:6", _ => "hqdn3d=5:5:9:9" });
        }
        if (item.DebandStrength > 0)
        {
            // Strengths 1 and 2 have their own thresholds, and any higher value uses 0.05.
            string threshold = item.DebandStrength switch { 1 => "0.015", 2 => "0.03", _ => "0.05" };
            filters.Add($"deband=1thr={threshold}:2thr={threshold}:3thr={threshold}:4thr={threshold}:range=16:blur=1:coupling=1");
        }
        // eq is added when brightness, contrast, saturation or gamma moved. Values are clamped to
        // brightness −1..1, contrast 0.1..3, saturation 0..3 and gamma 0.1..3.
        if (Math.Abs(item.Brightness) > .001 || Math.Abs(item.Contrast - 1) > .001 ||
            Math.Abs(item.Saturation - 1) > .001 || Math.Abs(item.Gamma - 1) > .001)
            filters.Add($"eq=brightness={Math.Clamp(item.Brightness, -1, 1).ToString("0.###", CultureInfo.InvariantCulture)}:" +
                        $"contrast={Math.Clamp(item.Contrast, .1, 3).ToString("0.###", CultureInfo.InvariantCulture)}:" +
                        $"saturation={Math.Clamp(item.Saturation, 0, 3).ToString("0.###", CultureInfo.InvariantCulture)}:" +
                        $"gamma={Math.Clamp(item.Gamma, .1, 3).ToString("0.###", CultureInfo.InvariantCulture)}");
        if (Math.Abs(item.HueDegrees) > .001)
            filters.Add("hue=h=" + Math.Clamp(item.HueDegrees, -180, 180).ToString("0.###", CultureInfo.InvariantCulture));
        if (item.Grayscale) filters.Add("hue=s=0");
        if (item.SharpenStrength > 0)
        {
            // The amount is 0.35 per strength level, clamped to levels 1..3, which gives 0.35, 0.7
            // or 1.05.
            string amount = (Math.Clamp(item.SharpenStrength, 1, 3) * .35).ToString("0.##", CultureInfo.InvariantCulture);
            filters.Add($"unsharp=5:5:{amount}:5:5:0");
        }
        // Quarter turns and transposes swap width and height, which the canvas and width
        // calculations below mirror.
        switch (item.Rotation)
        {
            case Rotation.Clockwise90: filters.Add("transpose=clock"); break;
            case Rotation.Clockwise180: filters.Add("hflip,vflip"); break;
            case Rotation.Clockwise270: filters.Add("transpose=cclock"); break;
            case Rotation.Transpose: filters.Add("transpose=cclock_flip"); break;
            case Rotation.Transverse: filters.Add("transpose=clock_flip"); break;
            case Rotation.FlipHorizontal: filters.Add("hflip"); break;
            case Rotation.FlipVertical: filters.Add("vflip"); break;
        }
        // Editing-panel filters come after rotation, so they see the turned picture.
        AppendProVideoEditingFilters(filters, item);
        if (!itemEditsOnly) AppendProResizeFilters(filters, item, settings);
        // Without itemEditsOnly, a requested frame rate that parses adds an fps filter.
        if (!itemEditsOnly && settings.FrameRate != "Same as source" && FrameRateValue.TryParse(FrameRateValue.NormalizeSetting(settings.FrameRate), out var outputFrameRate, false))
            filters.Add("fps=" + outputFrameRate.Expression);
        if (item.BurnSubtitles && !string.IsNullOrWhiteSpace(item.SubtitlePath))
        {
            // Trimmed input starts at zero, so timestamps are shifted forward by the trim start
            // while subtitles render and reset afterwards. Example: TrimStart 30 s puts the first
            // frame at 30 s, where the subtitle timing expects it.
            double subtitleStart = Math.Max(0, item.TrimStart?.TotalSeconds ?? 0);
            if (subtitleStart > .0001) filters.Add("setpts=PTS+" + N(subtitleStart) + "/TB");
            filters.Add("subtitles=filename='" + EscapeSubtitlePath(ProEditingAssetService.PrepareSubtitle(item)) + "'");
            if (subtitleStart > .0001) filters.Add("setpts=PTS-STARTPTS");
        }
        // Output length is the trim end, or the full duration, minus the trim start.
        var end = item.TrimEnd ?? item.Duration;
        var output = end - (item.TrimStart ?? TimeSpan.Zero);
        // Fade-in is limited to the output length.
        if (item.FadeInSeconds > .001) filters.Add("fade=t=in:st=0:d=" + Math.Min(item.FadeInSeconds, Math.Max(0, output.TotalSeconds)).ToString("0.###", CultureInfo.InvariantCulture));
        // Fade-out ends at the output end. Example: a 3 s fade on 20 s of output starts at 17 s,
        // and a 30 s fade on 20 s becomes st=0, d=20.
        if (item.FadeOutSeconds > .001 && output > TimeSpan.Zero)
        {
            var duration = Math.Min(item.FadeOutSeconds, output.TotalSeconds);
            filters.Add("fade=t=out:st=" + Math.Max(0, output.TotalSeconds - duration).ToString("0.###", CultureInfo.InvariantCulture) + ":d=" + duration.ToString("0.###", CultureInfo.InvariantCulture));
        }
        // GIF defaults only fill in fps and scale when the chain has neither, so explicit choices
        // win.
        if (forceGifDefaults)
        {
            if (!filters.Any(x => x.StartsWith("fps=", StringComparison.Ordinal))) filters.Add("fps=15");
            if (!filters.Any(x => x.StartsWith("scale=", StringComparison.Ordinal))) filters.Add("scale='min(960,iw)':-2:flags=lanczos");
        }
        return filters;
    }

    /// <summary>
    /// Builds the per-item audio chain: gain, noise reduction, compressor, loudness or peak
    /// normalization, fades over the given duration, and muting last so it silences everything
    /// before it. includeNormalize false leaves loudnorm out for callers that normalize after
    /// joining.
    /// </summary>
    private static List<string> BuildAudioFilters(MediaItem item, TimeSpan duration, bool includeNormalize = true)
    {
        var filters = new List<string>();
        // Gain is clamped to −60..+20 dB and skipped within 0.01 dB of zero.
        if (Math.Abs(item.AudioGainDb) > .01) filters.Add("volume=" + Math.Clamp(item.AudioGainDb, -60, 20).ToString("0.###", CultureInfo.InvariantCulture) + "dB");
        if (item.AudioNoiseReduction) AppendProAudioNoiseFilters(filters, item);
        if (item.AudioCompressor) filters.Add("acompressor=threshold=0.125:ratio=3:attack=20:release=250:makeup=2");
        // Peak normalization replaces loudnorm when both are set.
        if (includeNormalize && item.NormalizeAudio && !item.ProEditing.NormalizePeak) filters.Add("loudnorm=I=-16:TP=-1.5:LRA=11");
        // Applies the gain from the peak analysis, followed by a limiter.
        if (item.ProEditing.NormalizePeak) filters.Add("volume=" + item.ProEditing.PeakNormalizationGainDb.ToString("0.###", CultureInfo.InvariantCulture) + "dB,alimiter=limit=0.891251:level=false");
        if (item.FadeInSeconds > .001) filters.Add("afade=t=in:st=0:d=" + Math.Min(item.FadeInSeconds, Math.Max(0, duration.TotalSeconds)).ToString("0.###", CultureInfo.InvariantCulture));
        // Fade-out ends at the given duration, as the video fade does: 2 s on 10 s starts at 8 s.
        if (item.FadeOutSeconds > .001 && duration > TimeSpan.Zero)
        {
            var time = Math.Min(item.FadeOutSeconds, duration.TotalSeconds);
            filters.Add("afade=t=out:st=" + Math.Max(0, duration.TotalSeconds - time).ToString("0.###", CultureInfo.InvariantCulture) + ":d=" + time.ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (item.ProEditing.AudioMuted) filters.Add("volume=0");
        return filters;
    }

    /// <summary>
    /// Adds the watermark image as the next input; callers record its index.
    /// </summary>
    private static void AddWatermarkInput(List<string> arguments, string path)
    {
        arguments.AddRange(["-i", path]);
    }

    /// <summary>
    /// Builds a two-input graph for one file: input 0 runs through the base chain to [vbase], and
    /// the overlay from input 1 gives [vout]. An empty chain uses the null filter, because a stage
    /// between two labels needs a filter.
    /// </summary>
    private static string BuildSingleWatermarkComplex(IReadOnlyList<string> baseFilters, MediaItem item, int canvasWidth)
    {
        var filters = new List<string>();
        string baseChain = baseFilters.Count == 0 ? "null" : string.Join(',', baseFilters);
        filters.Add("[0:v:0]" + baseChain + "[vbase]");
        AppendWatermarkComplex(filters, "vbase", 1, item, "vout", canvasWidth);
        return string.Join(';', filters);
    }

    /// <summary>
    /// Adds two graph stages. The watermark is scaled to an even width with its opacity applied to
    /// alpha, then overlaid at a fractional position. Example: x 0.5 on a 1920-wide frame with a
    /// 240-wide mark gives (1920−240)×0.5 = 840 pixels from the left.
    /// </summary>
    private static void AppendWatermarkComplex(List<string> complex, string baseLabel,
        int watermarkInputIndex, MediaItem item, string outputLabel, int canvasWidth)
    {
        int width = ProEditingAssetService.WatermarkWidth(item, canvasWidth);
        // Makes the width even: 241 becomes 240.
        width -= width % 2;
        // Opacity of 10–100 percent becomes alpha 0.1–1, and lower settings count as 10.
        string alpha = (Math.Clamp(item.WatermarkOpacityPercent, 10, 100) / 100d).ToString("0.####", CultureInfo.InvariantCulture);
        string x = Math.Clamp(item.WatermarkX, 0, 1).ToString("0.####", CultureInfo.InvariantCulture);
        string y = Math.Clamp(item.WatermarkY, 0, 1).ToString("0.####", CultureInfo.InvariantCulture);
        string wmLabel = outputLabel + "wmopacity";
        complex.Add($"[{watermarkInputIndex}:v:0]scale={width}:-1:flags=lanczos,format=rgba,colorchannelmixer=aa={alpha}[{wmLabel}]");
        // eof_action=repeat and repeatlast=1 keep the single watermark frame on screen for the
        // whole video.
        complex.Add($"[{baseLabel}][{wmLabel}]overlay=x='(main_w-overlay_w)*{x}'" +
                    $":y='(main_h-overlay_h)*{y}':eof_action=repeat:repeatlast=1[{outputLabel}]");
    }

    /// <summary>
    /// Estimates the output width after crop, rotation and size limits; the preview uses it to size
    /// watermarks. A pro frame mode or WxH size defers to the pro canvas. Example: a 1921-wide
    /// source at HD (720p) gives 1280, and at Same as source it gives 1920 after rounding down to
    /// even.
    /// </summary>
    private static int ResolveOutputWidth(MediaItem item, ConversionSettings settings, bool forceGifDefaults)
    {
        var orientedWidth = Math.Max(2, item.Width - item.CropLeft - item.CropRight);
        var orientedHeight = Math.Max(2, item.Height - item.CropTop - item.CropBottom);
        if (item.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270 or Rotation.Transpose or Rotation.Transverse)
            (orientedWidth, orientedHeight) = (orientedHeight, orientedWidth);
        // This runs after the swap, so an unknown width becomes 1280 even for rotated items.
        if (item.Width <= 0) orientedWidth = 1280;
        if (settings.EncodingOptions.ChangesFrame || TryParseProResolution(settings.Resolution, out _, out _)) return ResolveProCanvas(item, settings).Width;
        int maximumWidth = settings.Resolution switch
        {
            "4K (2160p)" => 3840,
            "Full HD (1080p)" => 1920,
            "HD (720p)" => 1280,
            "SD (480p)" => 854,
            "Mobile (360p)" => 640,
            _ => orientedWidth
        };
        orientedWidth = Math.Min(orientedWidth, maximumWidth);
        if (forceGifDefaults) orientedWidth = Math.Min(orientedWidth, 960);
        return Math.Max(2, orientedWidth / 2 * 2);
    }

    /// <summary>
    /// Picks a hardware encoder of the same codec family when allowed, and otherwise returns the
    /// software encoder. Explicit tuning, constant bitrate, two-pass bitrate modes and disabled
    /// acceleration keep software. Example: libx265 with preference Auto and hardware that supports
    /// only hevc_qsv gives hevc_qsv.
    /// </summary>
    private static string ResolveVideoEncoder(string softwareEncoder, ConversionSettings settings, HardwareCapabilities hardware)
    {
        if (settings.EncodingOptions.HasExplicitVideoTuning || settings.EncodingOptions.BitrateType == "Constant") return softwareEncoder;
        if (settings.RateMode != EncodingRateMode.Quality && settings.TwoPass) return softwareEncoder;
        if (!settings.UseHardwareAcceleration) return softwareEncoder;
        string? family = softwareEncoder switch
        {
            "libx264" => "h264",
            "libx265" => "hevc",
            "libaom-av1" => "av1",
            _ => null
        };
        if (family is null) return softwareEncoder;

        // Auto tries NVENC, then Quick Sync, then AMF. A named vendor tries only its own encoder
        // before falling back to software.
        string preference = settings.PreferredHardwareEncoder;
        if ((preference == "Auto" || preference == "NVIDIA NVENC") && hardware.Supports(family + "_nvenc"))
            return family + "_nvenc";
        if ((preference == "Auto" || preference == "Intel Quick Sync") && hardware.Supports(family + "_qsv"))
            return family + "_qsv";
        if ((preference == "Auto" || preference == "AMD AMF") && hardware.Supports(family + "_amf"))
            return family + "_amf";

        return softwareEncoder;
    }

    /// <summary>
    /// Adds encoder options in one of two modes. Bitrate modes set speed preset and pixel format
    /// per encoder, then -b:v with buffer limits. Quality mode sets each encoder's quality scale.
    /// 10-bit output is chosen for HDR preservation or the main10 profile.
    /// </summary>
    private static void AddVideo(List<string> arguments, string encoder, ConversionSettings settings, TimeSpan duration, bool preserveHdr = false)
    {
        arguments.AddRange(["-c:v", encoder]);
        AppendProVideoTuning(arguments, encoder, settings);
        if (settings.RateMode != EncodingRateMode.Quality)
        {
        // The rate is either the clamped average bitrate or one derived from the target size.
        int bitrate = ResolveVideoBitrateKbps(settings, duration);
        switch (encoder)
        {
            case "libx264":
                arguments.AddRange(["-preset", settings.EncodingOptions.Speed == "Auto" ? "medium" : settings.EncodingOptions.Speed, "-pix_fmt", "yuv420p"]);
                break;
            case "libx265":
                arguments.AddRange(["-preset", settings.EncodingOptions.Speed == "Auto" ? "medium" : settings.EncodingOptions.Speed, "-pix_fmt", preserveHdr || settings.EncodingOptions.Profile == "main10" ? "yuv420p10le" : "yuv420p"]);
                if (preserveHdr) arguments.AddRange(["-x265-params", "hdr-opt=1:repeat-headers=1:" +
                    "colorprim=bt2020:transfer=smpte2084:colormatrix=bt2020nc"]);
                break;
            case "libaom-av1":
                arguments.AddRange(["-cpu-used", "6", "-pix_fmt", preserveHdr || settings.EncodingOptions.Profile == "main10" ? "yuv420p10le" : "yuv420p"]);
                break;
            case "libvpx-vp9":
                arguments.AddRange(["-deadline", "good", "-cpu-used", "2", "-pix_fmt", preserveHdr || settings.EncodingOptions.Profile == "main10" ? "yuv420p10le" : "yuv420p"]);
                break;
            case "mpeg2video":
            case "wmv2":
            case "flv1":
            case "mpeg4":
                arguments.AddRange(["-pix_fmt", "yuv420p"]);
                break;
        }
        // Single-pass variable bitrate caps peaks at 1.5× with a 2× buffer: 4000 gives -maxrate
        // 6000k -bufsize 8000k. The +1 keeps the cap above the average for tiny rates, and
        // two-pass runs get no cap.
        arguments.AddRange(["-b:v", bitrate + "k"]);
        // Constant bitrate pins min and max to the target with a buffer of twice the rate, so 4000
        // gives min and max 4000k and bufsize 8000k. NVENC and AMF also get their CBR switch.
        if (settings.EncodingOptions.BitrateType == "Constant")
        {
            arguments.AddRange(["-minrate", $"{bitrate}k", "-maxrate", $"{bitrate}k", "-bufsize", $"{bitrate * 2}k"]);
            if (encoder.EndsWith("_nvenc", StringComparison.Ordinal) || encoder.EndsWith("_amf", StringComparison.Ordinal)) arguments.AddRange(["-rc", "cbr"]);
            else if (encoder.EndsWith("_qsv", StringComparison.Ordinal)) arguments.AddRange(["-look_ahead", "0"]);
        }
        else if (!settings.TwoPass)
            arguments.AddRange(["-maxrate", $"{Math.Max(bitrate + 1, (int)Math.Round(bitrate * 1.5))}k", "-bufsize", $"{bitrate * 2}k"]);
        return;
        }
        // Quality mode passes settings.Quality as CRF, CQ, QP or q:v depending on the encoder,
        // clamped where the scale is narrower.
        int quality = settings.Quality;
        switch (encoder)
        {
            case "libx264":
                arguments.AddRange(["-preset", settings.EncodingOptions.Speed == "Auto" ? "medium" : settings.EncodingOptions.Speed, "-crf", quality.ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p"]);
                break;
            case "libx265":
                arguments.AddRange(["-preset", settings.EncodingOptions.Speed == "Auto" ? "medium" : settings.EncodingOptions.Speed, "-crf", quality.ToString(CultureInfo.InvariantCulture), "-pix_fmt", preserveHdr || settings.EncodingOptions.Profile == "main10" ? "yuv420p10le" : "yuv420p"]);
                if (preserveHdr) arguments.AddRange(["-x265-params", "hdr-opt=1:repeat-headers=1:" +
                    "colorprim=bt2020:transfer=smpte2084:colormatrix=bt2020nc"]);
                break;
            case "libaom-av1":
                // -b:v 0 leaves rate control to CRF alone for libaom and VP9.
                arguments.AddRange(["-crf", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0", "-cpu-used", "6", "-pix_fmt", preserveHdr || settings.EncodingOptions.Profile == "main10" ? "yuv420p10le" : "yuv420p"]);
                break;
            case "libvpx-vp9":
                arguments.AddRange(["-crf", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0", "-deadline", "good", "-cpu-used", "2", "-pix_fmt", preserveHdr || settings.EncodingOptions.Profile == "main10" ? "yuv420p10le" : "yuv420p"]);
                break;
            case "libvpx":
                // libvpx gets CRF within 1–51 and a 1M bitrate ceiling.
                arguments.AddRange(["-crf", Math.Clamp(quality, 1, 51).ToString(CultureInfo.InvariantCulture), "-b:v", "1M"]);
                break;
            case "mpeg1video":
            case "mpeg2video":
            case "h263":
            case "flv1":
                // MPEG-1/2, H.263 and FLV use the 2–31 quantizer scale, where smaller values mean
                // higher quality.
                arguments.AddRange(["-q:v", Math.Clamp(quality, 2, 31).ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p"]);
                break;
            case "wmv2":
                // wmv2 ignores Quality and uses a fixed 4M bitrate.
                arguments.AddRange(["-b:v", "4M", "-pix_fmt", "yuv420p"]);
                break;
            case "libtheora":
                arguments.AddRange(["-q:v", Math.Clamp(quality, 1, 10).ToString(CultureInfo.InvariantCulture)]);
                break;
            case "prores_ks":
                arguments.AddRange(["-profile:v", "3", "-pix_fmt", "yuv422p10le"]);
                break;
            case "mjpeg":
                arguments.AddRange(["-q:v", Math.Clamp(quality, 2, 31).ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuvj420p"]);
                break;
            case "mpeg4":
                arguments.AddRange(["-q:v", Math.Clamp(quality, 2, 31).ToString(CultureInfo.InvariantCulture)]);
                break;
            default:
                if (encoder.EndsWith("_nvenc", StringComparison.Ordinal))
                    arguments.AddRange(["-preset", "p5", "-rc", "vbr", "-cq", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0"]);
                else if (encoder.EndsWith("_qsv", StringComparison.Ordinal))
                    arguments.AddRange(["-global_quality", quality.ToString(CultureInfo.InvariantCulture)]);
                else if (encoder.EndsWith("_amf", StringComparison.Ordinal))
                    arguments.AddRange(["-quality", "balanced", "-qp_i", quality.ToString(CultureInfo.InvariantCulture), "-qp_p", quality.ToString(CultureInfo.InvariantCulture)]);
                break;
        }
    }

    /// <summary>
    /// Average bitrate is clamped to 100–200000 kbps, and any other mode derives the rate from
    /// TargetSizeMb. Target kilobits are MB×1048576×8/1000 spread over the seconds, minus audio (at
    /// least 64) and an overhead. Example: 700 MB over 3600 s with 192 kbps audio gives 1631.12 −
    /// 192 − 24.47, floored to 1414 kbps.
    /// </summary>
    private static int ResolveVideoBitrateKbps(ConversionSettings settings, TimeSpan duration)
    {
        if (settings.RateMode == EncodingRateMode.AverageBitrate)
            return Math.Clamp(settings.VideoBitrateKbps, 100, 200000);
        if (duration <= TimeSpan.Zero)
            throw new InvalidOperationException(LocalizationService.Current.Text("Target file size requires media with a known duration."));

        // checked makes a very large size raise an overflow exception instead of wrapping.
        double targetKilobits = checked(settings.TargetSizeMb * 1024L * 1024L) * 8d / 1000d;
        double seconds = duration.TotalSeconds;
        double audio = Math.Max(64, settings.AudioBitrate);
        // Reserve container and muxing overhead below the final file limit.
        double overhead = Math.Max(786.432 / seconds, targetKilobits / seconds * .015);
        int video = (int)Math.Floor(targetKilobits / seconds - (audio + overhead));
        // Below 100 kbps the target cannot be met, so this throws rather than clamping up.
        if (video < 100) throw new InvalidOperationException(LocalizationService.Current.Text("The target size is too small for this duration and audio bitrate."));
        return Math.Clamp(video, 100, 200000);
    }

    /// <summary>
    /// Finishes a job: fixed-profile overrides, then two-pass and target-size data, then the output
    /// pair. The first-pass list is copied before the output pair is added, so both passes share
    /// every earlier option.
    /// </summary>
    private static FfmpegJob CompleteJob(string inputPath, string finalPath, string temporaryPath,
        List<string> arguments, TimeSpan expectedDuration, string effectiveEncoder, ConversionSettings settings,
        IReadOnlyList<string>? AuxiliaryPaths = null, StreamManifest? ExpectedManifest = null, string? DecisionNote = null)
    {
        // Runs first so VCD, SVCD and MXF presets replace their rate and format options before any
        // pass split.
        AppendProFixedProfileArguments(arguments, settings);
        TargetSizePlan? sizePlan = null;
        IReadOnlyList<string>? firstPassArguments = null;
        string? passLogPrefix = null;
        if (settings.RateMode != EncodingRateMode.Quality && settings.TwoPass)
        {
            if (!SupportsTwoPass(effectiveEncoder))
                throw new InvalidOperationException(LocalizationService.Current.Text("Two-pass encoding is not supported by the selected encoder."));
            // Pass logs go in a folder under the temp directory, with a unique prefix per job so
            // parallel jobs never share stats.
            string logDirectory = Path.Combine(Path.GetTempPath(), "FreeVideoConverter", "PassLogs");
            Directory.CreateDirectory(logDirectory);
            passLogPrefix = CreatePassLogPrefix(logDirectory);
            // Both passes get constant frame timing: the null output would otherwise pass the
            // timestamps through, and a video that starts after 0 then gives pass 2 a frame more
            // than the stats hold.
            arguments.AddRange(["-fps_mode", "cfr"]);
            var first = new List<string>(arguments);
            // Pass 1 drops audio, subtitles and data and writes to the null muxer, which discards
            // the picture; only the stats file it leaves is used.
            first.AddRange(["-an", "-sn", "-dn", "-pass", "1", "-passlogfile", passLogPrefix, "-f", "null", "-y", "NUL"]);
            firstPassArguments = first;
            arguments.AddRange(["-pass", "2", "-passlogfile", passLogPrefix]);
        }
        if (settings.RateMode == EncodingRateMode.TargetSize)
        {
            // The target-size plan holds the size in bytes, the tolerance as a fraction (5 becomes
            // 0.05), the starting video bitrate and 1–5 attempts.
            sizePlan = new TargetSizePlan(checked(settings.TargetSizeMb * 1024L * 1024L), Math.Clamp(settings.TargetSizeTolerancePercent, 1, 20) / 100d,
                ResolveVideoBitrateKbps(settings, expectedDuration), Math.Clamp(settings.TargetSizeMaximumAttempts, 1, 5));
        }

        // Output goes to the temporary path, and -y lets FFmpeg replace a leftover file there.
        arguments.AddRange(["-y", temporaryPath]);
        return new FfmpegJob(inputPath, finalPath, temporaryPath, arguments, expectedDuration, effectiveEncoder,
            firstPassArguments, passLogPrefix, AuxiliaryPaths, ExpectedManifest, DecisionNote, sizePlan);
    }

    /// <summary>
    /// Builds the next attempt after an output missed its target size, spreading the byte error
    /// over the duration as a bitrate correction. Example: target 734003200 bytes, actual
    /// 760000000, 3600 s: −25996800×8/1000/3600 = −57.77 kbps, so 1414 becomes 1356.
    /// </summary>
    internal static FfmpegJob CreateTargetSizeRetry(FfmpegJob source, long actualBytes)
    {
        var plan = source.SizePlan ?? throw new InvalidOperationException("This FFmpeg job has no target-size plan.");
        if (source.ExpectedDuration <= TimeSpan.Zero)
            throw new InvalidOperationException("A target-size retry requires a known duration.");
        double correction = (plan.TargetBytes - actualBytes) * 8d / 1000d / source.ExpectedDuration.TotalSeconds;
        int bitrate = (int)Math.Round(plan.VideoBitrateKbps + correction, MidpointRounding.AwayFromZero);
        bitrate = Math.Clamp(bitrate, 100, 200000);
        // If rounding leaves the rate unchanged, it moves 1 kbps toward the target so each retry
        // differs from the last.
        if (bitrate == plan.VideoBitrateKbps)
            bitrate = Math.Clamp(bitrate + (actualBytes < plan.TargetBytes ? 1 : -1), 100, 200000);
        // Two-pass retries get a new log prefix in the same folder, so the new first pass writes
        // fresh stats.
        string? retryPrefix = source.PassLogPrefix == null ? null : CreatePassLogPrefix(Path.GetDirectoryName(source.PassLogPrefix)!);
        var replacement = ReplaceRateControl(source.Arguments, bitrate, retryPrefix);
        // Both pass lists are rewritten with the same new rate.
        var firstPass = source.FirstPassArguments == null ? null : ReplaceRateControl(source.FirstPassArguments, bitrate, retryPrefix);
        return source with
        {
            Arguments = replacement,
            FirstPassArguments = firstPass,
            PassLogPrefix = retryPrefix,
            SizePlan = plan with { VideoBitrateKbps = bitrate }
        };
    }

    /// <summary>
    /// Copies the list and rewrites the value after each rate option. A list with -minrate counts
    /// as constant bitrate and keeps max equal to the rate; otherwise max becomes 1.5×. Example:
    /// 1356 gives -maxrate 2034k and -bufsize 2712k.
    /// </summary>
    private static IReadOnlyList<string> ReplaceRateControl(
        IReadOnlyList<string> source, int bitrateKbps, string? passLogPrefix)
    {
        var replacement = source.ToList();
        bool constantRate = source.Contains("-minrate");
        // The loop stops one short of the end, so index + 1 is always a value position.
        for (int index = 0; index + 1 < replacement.Count; index++)
        {
            switch (replacement[index])
            {
                case "-b:v": replacement[index + 1] = $"{bitrateKbps}k"; break;
                case "-maxrate":
                    replacement[index + 1] = constantRate
                        ? $"{bitrateKbps}k" : $"{Math.Max(bitrateKbps + 1, (int)Math.Round(bitrateKbps * 1.5))}k";
                    break;
                case "-minrate": replacement[index + 1] = $"{bitrateKbps}k"; break;
                case "-bufsize": replacement[index + 1] = $"{bitrateKbps * 2}k"; break;
                case "-passlogfile":
                    if (passLogPrefix != null) replacement[index + 1] = passLogPrefix; break;
            }
        }
        return replacement;
    }

    private static string CreatePassLogPrefix(string directory)
    {
        Directory.CreateDirectory(directory);
        // The 32 hex digits of a new GUID keep each prefix unique in the folder.
        return Path.Combine(directory, "fvc-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Encoders accepted for two-pass; CompleteJob throws for any other when two-pass is requested.
    /// </summary>
    private static bool SupportsTwoPass(string encoder) =>
        encoder is "libx264" or "libx265" or "mpeg4" or "mpeg2video" or "libvpx-vp9";

    /// <summary>
    /// Lets callers offer two-pass only for encoded video presets whose encoder supports it.
    /// </summary>
    public static bool SupportsTwoPassPreset(ConversionPreset preset) =>
        preset.SupportsVideo && !preset.IsRemux && SupportsTwoPass(preset.VideoEncoder);

    /// <summary>
    /// Maps the first subtitle stream of the given input to output subtitle outputSubtitleIndex,
    /// converted to a codec the container holds, with language, title and disposition. Without an
    /// input index nothing is added.
    /// </summary>
    private static void AddEmbeddedSubtitleTrack(List<string> arguments, MediaItem item, string containerExtension,
        int? inputIndex, int outputSubtitleIndex)
    {
        if (inputIndex is not int sourceIndex) return;
        arguments.AddRange(["-map", $"{sourceIndex}:s:0"]);
        string subtitleExtension = Path.GetExtension(ProEditingAssetService.PrepareSubtitle(item)).ToLowerInvariant();
        // MKV keeps ASS/SSA styling and turns other text formats into SRT, while MP4, M4V and MOV
        // need mov_text. The prepared file's extension decides, not the original one's.
        string codec = containerExtension.ToLowerInvariant() switch
        {
            ".mkv" => subtitleExtension is ".ass" or ".ssa" ? "ass" : "srt",
            ".mp4" or ".m4v" or ".mov" => "mov_text",
            _ => throw new InvalidOperationException(LocalizationService.Current.Text("The selected output cannot contain an editable subtitle track."))
        };
        arguments.AddRange([$"-c:s:{outputSubtitleIndex}", codec]);

        // Language falls back to und when it is blank after sanitizing.
        string language = SanitizeMetadataValue(item.SubtitleLanguage, 32) ?? "und";
        string? title = SanitizeMetadataValue(item.SubtitleTitle, 256);
        // MP4-family containers store the title as handler_name; MKV uses title.
        string titleKey = containerExtension is ".mp4" or ".m4v" or ".mov" ? "handler_name" : "title";
        arguments.AddRange([$"-metadata:s:s:{outputSubtitleIndex}", "language=" + language]);
        if (!string.IsNullOrWhiteSpace(title))
            arguments.AddRange([$"-metadata:s:s:{outputSubtitleIndex}", titleKey + "=" + title]);

        // Both flags give default+forced, one flag gives just that flag, and neither gives 0,
        // which clears the disposition.
        string disposition = item.SubtitleDefault && item.SubtitleForced ? "default+forced"
            : item.SubtitleDefault ? "default" : item.SubtitleForced ? "forced" : "0";
        arguments.AddRange([$"-disposition:s:{outputSubtitleIndex}", disposition]);
    }

    /// <summary>
    /// Writes the audio encoder and its rate; no encoder means -an. Variable mode uses -q:a from
    /// the options. Otherwise lossless, PCM and copy get no -b:a, and a bitrate of 0 or less is
    /// skipped.
    /// </summary>
    private static void AddAudio(List<string> arguments, string? encoder, int bitrate, ProEncodingOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(encoder))
        {
            arguments.Add("-an");
            return;
        }
        arguments.AddRange(["-c:a", encoder]);
        if (options?.AudioBitrateType == "Variable") arguments.AddRange(["-q:a", ProEncodingOptions.VariableAudioQuality(encoder, options.AudioQuality).ToString("0.###", CultureInfo.InvariantCulture)]);
        else if (encoder is not ("flac" or "alac" or "copy") && !encoder.StartsWith("pcm_", StringComparison.Ordinal) && bitrate > 0)
            arguments.AddRange(["-b:a", $"{ProEncodingOptions.NormalizeAudioBitrate(encoder, bitrate, options?.AudioSampleRate ?? 0)}k"]);
        // Constant Opus turns its variable bitrate off.
        if (encoder == "libopus" && options?.AudioBitrateType == "Constant") arguments.AddRange(["-vbr", "off"]);
        // Sample rate and channel count are written only when set to a non-zero value and not
        // copying.
        if (encoder != "copy" && options != null)
        {
            if (options.AudioSampleRate > 0) arguments.AddRange(["-ar", options.AudioSampleRate.ToString(CultureInfo.InvariantCulture)]);
            if (options.AudioChannels > 0) arguments.AddRange(["-ac", options.AudioChannels.ToString(CultureInfo.InvariantCulture)]);
        }
    }

    /// <summary>
    /// SourceIndex is the track's position among that input's streams of this type. Example: input
    /// 0 with selected audio 0 and 2 gives -map 0:a:0 -map 0:a:2.
    /// </summary>
    private static void AddTrackMaps(List<string> arguments, int inputIndex, string streamType, IReadOnlyList<MappedTrack> tracks)
    {
        foreach (var track in tracks)
            arguments.AddRange(["-map", $"{inputIndex}:{streamType}:{track.SourceIndex}"]);
    }

    /// <summary>
    /// Returns selected tracks with their source index. Tracks beyond the metadata list get a
    /// placeholder record, and its IsSelected decides whether they count. Without preserveAll only
    /// the first selected track stays, so selections 1 and 3 give just 1. No selection gives an
    /// empty list.
    /// </summary>
    private static List<MappedTrack> ResolveSelectedTracks(IReadOnlyList<MediaTrackMetadata> metadata, int trackCount, bool preserveAll)
    {
        var selected = new List<MappedTrack>();
        for (int index = 0; index < trackCount; index++)
        {
            var track = index < metadata.Count ? metadata[index] : new MediaTrackMetadata(null, null, true, false, false, false, false, false, false);
            if (track.IsSelected) selected.Add(new MappedTrack(index, track));
        }
        if (!preserveAll && selected.Count > 1) selected.RemoveRange(1, selected.Count - 1);
        return selected;
    }

    /// <summary>
    /// Metadata indexes are output positions, so the list must follow the order the tracks were
    /// mapped. Language and title are sanitized, and a disposition is written for every track.
    /// </summary>
    private static void AddMappedTrackMetadata(List<string> arguments, IReadOnlyList<MediaTrackMetadata> tracks, string streamType, bool preserveMetadata)
    {
        if (!preserveMetadata || tracks.Count == 0) return;
        for (int index = 0; index < tracks.Count; index++)
        {
            var track = tracks[index];
            string? language = SanitizeMetadataValue(track.Language, 32);
            string? title = SanitizeMetadataValue(track.Title, 256);
            if (!string.IsNullOrWhiteSpace(language)) arguments.AddRange([$"-metadata:s:{streamType}:{index}", "language=" + language]);
            if (!string.IsNullOrWhiteSpace(title)) arguments.AddRange([$"-metadata:s:{streamType}:{index}", "title=" + title]);
            arguments.AddRange([$"-disposition:{streamType}:{index}", track.FfmpegDisposition]);
        }
    }

    /// <summary>
    /// Removes control characters, trims, and cuts to the limit; blank results become null.
    /// Example: ' Eng' + tab + 'lish ' becomes 'English'.
    /// </summary>
    private static string? SanitizeMetadataValue(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var sanitized = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        return sanitized.Length == 0 ? null : sanitized[..Math.Min(maximumLength, sanitized.Length)];
    }

    /// <summary>
    /// Maps input 0's selected subtitle streams when all tracks are kept. MKV copies subtitles and
    /// optionally maps attachments, while MP4, MOV and M4V convert subtitles to mov_text.
    /// </summary>
    private static void AddPreservedAuxiliaryStreams(List<string> arguments, ConversionSettings settings, string extension,
        IReadOnlyList<MappedTrack> selectedSubtitles)
    {
        if (!settings.PreserveAllTracks) return;
        AddTrackMaps(arguments, 0, "s", selectedSubtitles);
        if (extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase))
            arguments.AddRange(["-c:s", "copy", "-map", "0:t?", "-c:t", "copy"]);
        else if (extension is ".mp4" or ".mov" or ".m4v")
            arguments.AddRange(["-c:s", "mov_text"]);
    }

    /// <summary>
    /// Counts joined audio tracks from items that have any. It is zero when none do, one when
    /// tracks are not preserved, and otherwise every audible item must select the same count.
    /// Example: counts 2, 0 and 2 give 2, and the silent item gets silence; 2 and 1 throw.
    /// </summary>
    private static int ResolveJoinedAudioTrackCount(IReadOnlyList<List<MappedTrack>> selectedTracks, ConversionSettings settings, bool videoOutput)
    {
        var counts = selectedTracks.Select(tracks => tracks.Count).Where(count => count > 0).Distinct().ToArray();
        if (counts.Length == 0) return 0;
        if (!settings.PreserveAllTracks) return 1;
        if (counts.Length != 1) throw new InvalidOperationException(LocalizationService.Current.Text("Preserving every audio track requires each audible clip to have the same number of audio tracks."));
        // Audio presets hold only one joined track.
        if (!videoOutput && counts[0] > 1) throw new InvalidOperationException(LocalizationService.Current.Text("The selected audio format cannot contain multiple joined audio tracks. Turn off track preservation or choose an MKV video profile."));
        return counts[0];
    }

    /// <summary>
    /// Applies only when tracks are preserved in a video output. Subtitle and attachment counts
    /// must match across clips, subtitles need MKV, MP4, MOV or M4V, and attachments need MKV.
    /// </summary>
    private static void ValidateJoinedAuxiliaryStreams(IReadOnlyList<MediaItem> items,
        IReadOnlyList<List<MappedTrack>> selectedSubtitles, ConversionSettings settings, bool videoOutput)
    {
        if (!settings.PreserveAllTracks || !videoOutput) return;
        if (selectedSubtitles.Select(tracks => tracks.Count).Distinct().Count() > 1)
            throw new InvalidOperationException(LocalizationService.Current.Text("Preserving subtitles requires every clip to have the same subtitle-track layout."));
        if (items.Select(item => item.AttachmentTrackCount).Distinct().Count() > 1)
            throw new InvalidOperationException(LocalizationService.Current.Text("Preserving attachments requires every clip to have the same attachment-track layout."));
        bool subtitleOutput = settings.Preset.Extension is ".mkv" or ".mp4" or ".mov" or ".m4v";
        if (selectedSubtitles.Any(tracks => tracks.Count > 0) && !subtitleOutput)
            throw new InvalidOperationException(LocalizationService.Current.Text("The selected output format cannot preserve joined subtitle tracks. Choose MKV or turn off strict track preservation."));
        if (items.Any(item => item.AttachmentTrackCount > 0) && !settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(LocalizationService.Current.Text("Only MKV can preserve joined attachment tracks in this build."));
    }

    /// <summary>
    /// Maps subtitles and attachments from the concat-demuxer input, so they span all clips in
    /// order. Subtitles are copied into MKV and converted to mov_text for other containers.
    /// </summary>
    private static void AddJoinedAuxiliaryStreams(List<string> arguments, IReadOnlyList<MediaItem> items,
        ConversionSettings settings, int? concatenatedInput, IReadOnlyList<MappedTrack> selectedSubtitles)
    {
        if (!settings.PreserveAllTracks || concatenatedInput is null) return;
        if (selectedSubtitles.Count > 0)
        {
            AddTrackMaps(arguments, concatenatedInput.Value, "s", selectedSubtitles);
            arguments.AddRange(!settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
                ? ["-c:s", "mov_text"] : ["-c:s", "copy"]);
        }
        if (items[0].AttachmentTrackCount > 0 && settings.Preset.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase))
            arguments.AddRange(["-map", $"{concatenatedInput.Value}:t?", "-c:t", "copy"]);
    }

    /// <summary>
    /// Writes an ffconcat list to a uniquely named, dot-prefixed file in the output folder and
    /// returns its path, which callers hand to the job as an auxiliary path. Each entry is an
    /// absolute path in single quotes, and each quote inside it becomes '\'' (close, escaped quote,
    /// reopen).
    /// </summary>
    private static string CreateConcatList(IReadOnlyList<MediaItem> items, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        string path = Path.Combine(outputDirectory, $".free-video-converter-{Guid.NewGuid():N}.ffconcat");
        var lines = new List<string> { "ffconcat version 1.0" };
        foreach (var item in items)
            lines.Add("file '" + Path.GetFullPath(item.FilePath).Replace("'", "'\\''") + "'");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Clips included chapters to the item's trim window and shifts them so the trim start lands at
    /// outputOffset; chapters outside the window are dropped. Example: chapter 5–20 s, trim 10–60 s
    /// and offset 100 s give 100–110 s.
    /// </summary>
    internal static IReadOnlyList<MediaChapter> BuildAdjustedChapters(MediaItem item, TimeSpan outputOffset)
    {
        var trimStart = item.TrimStart ?? TimeSpan.Zero;
        // With no trim end and an unknown duration, the window has no end.
        var trimEnd = item.TrimEnd ?? (item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.MaxValue);
        var chapters = new List<MediaChapter>();
        foreach (var chapter in ChapterTimelineService.MakeLinear(item.Chapters.Where(chapter => chapter.IsIncluded), item.Duration))
        {
            var start = chapter.Start > trimStart ? chapter.Start : trimStart;
            var end = chapter.End < trimEnd ? chapter.End : trimEnd;
            if (end <= start) continue;
            chapters.Add(new MediaChapter { Title = chapter.Title, Start = outputOffset + (start - trimStart),
                End = outputOffset + (end - trimStart), IsIncluded = true });
        }
        return chapters;
    }

    /// <summary>
    /// Walks the items with a running offset equal to the summed durations before each one. An item
    /// with a positive duration and no chapter left in its window gets one chapter, named after its
    /// title, covering its whole length.
    /// </summary>
    private static List<MediaChapter> BuildJoinedChapters(IReadOnlyList<MediaItem> items, IReadOnlyList<TimeSpan> durations)
    {
        var result = new List<MediaChapter>();
        var offset = TimeSpan.Zero;
        for (int index = 0; index < items.Count; index++)
        {
            var adjusted = BuildAdjustedChapters(items[index], offset);
            if (adjusted.Count == 0 && durations[index] > TimeSpan.Zero)
                result.Add(new MediaChapter { Title = items[index].Title, Start = offset, End = offset + durations[index] });
            else result.AddRange(adjusted);
            offset += durations[index];
        }
        return result;
    }

    /// <summary>
    /// Writes chapters in FFmpeg's ffmetadata format with a millisecond timebase to a dot-prefixed
    /// file in the output folder. Negative starts become 0, and each end is at least start plus 1
    /// ms, so no chapter has zero length.
    /// </summary>
    private static string CreateChapterMetadata(IReadOnlyList<MediaChapter> chapters, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        string path = Path.Combine(outputDirectory, $".free-video-converter-{Guid.NewGuid():N}.ffmetadata");
        var lines = new List<string> { ";FFMETADATA1" };
        foreach (var chapter in chapters)
        {
            long start = Math.Max(0, (long)Math.Round(chapter.Start.TotalMilliseconds));
            long end = Math.Max(start + 1, (long)Math.Round(chapter.End.TotalMilliseconds));
            lines.Add("[CHAPTER]");
            lines.Add("TIMEBASE=1/1000");
            lines.Add($"START={start}");
            lines.Add($"END={end}");
            lines.Add("title=" + EscapeFfmetadata(chapter.Title));
        }
        // UTF-8 without a byte-order mark, so the file begins with the ;FFMETADATA1 header.
        File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Drops control characters, newlines included, keeps 256 characters and escapes backslash, =,
    /// ; and #. Backslashes go first so the later escapes are not doubled. Example: 'A=B' becomes
    /// 'A\=B'.
    /// </summary>
    private static string EscapeFfmetadata(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var sanitized = new string(value.Where(character => !char.IsControl(character)).Take(256).ToArray());
        return sanitized.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("=", "\\=", StringComparison.Ordinal)
            .Replace(";", "\\;", StringComparison.Ordinal)
            .Replace("#", "\\#", StringComparison.Ordinal);
    }

    private static bool SupportsChapters(string extension) =>
        extension is ".mkv" or ".mp4" or ".m4v" or ".mov";

    /// <summary>
    /// SDR items get no tags. Preserve writes BT.2020 with the source transfer, or smpte2084 when
    /// it is unknown, and tone mapping writes BT.709 throughout.
    /// </summary>
    private static void AddHdrOutputTags(List<string> arguments, MediaItem item, HdrHandling handling)
    {
        if (!IsHdr(item)) return;
        arguments.AddRange(handling == HdrHandling.Preserve
            ? ["-color_primaries", "bt2020", "-color_trc", item.HdrTransfer ?? "smpte2084", "-colorspace", "bt2020nc"]
            : ["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709"]);
    }

    /// <summary>
    /// Non-HDR items resolve to Auto. Explicit Preserve or ToneMapToSdr pass through, while Auto
    /// and PreserveWhenSupported keep HDR only when the preset's encoder can.
    /// </summary>
    private static HdrHandling ResolveHdrHandling(MediaItem item, ConversionSettings settings)
    {
        if (!IsHdr(item)) return HdrHandling.Auto;
        if (settings.HdrHandling is not (HdrHandling.Auto or HdrHandling.PreserveWhenSupported)) return settings.HdrHandling;
        return PresetCanPreserveHdr(settings.Preset) ? HdrHandling.Preserve : HdrHandling.ToneMapToSdr;
    }

    private static bool PresetCanPreserveHdr(ConversionPreset preset) =>
        preset.VideoEncoder is "libx265" or "libaom-av1" or "libvpx-vp9";

    /// <summary>
    /// The PQ and HLG transfer names count as HDR.
    /// </summary>
    private static bool IsHdr(MediaItem item) =>
        item.HdrTransfer is "smpte2084" or "arib-std-b67";

    private static bool IsHardwareEncoder(string encoder) =>
        encoder.EndsWith("_nvenc", StringComparison.Ordinal) || encoder.EndsWith("_qsv", StringComparison.Ordinal)
        || encoder.EndsWith("_amf", StringComparison.Ordinal);

    /// <summary>
    /// Prepares a path for the subtitles filter's filename inside the filter string: backslashes
    /// become slashes, and colon, quote and brackets are escaped. Example: C:\Subs\a.srt becomes
    /// C\:/Subs/a.srt.
    /// </summary>
    private static string EscapeSubtitlePath(string path)
    {
        return Path.GetFullPath(path).Replace("\\", "/").Replace(":", "\\:").Replace("'", "\\'").Replace("[", "\\[").Replace("]", "\\]");
    }

    private static string FormatTime(TimeSpan time)
    {
        // Seconds with up to three decimals and a dot separator: 90.5 s gives 90.5.
        return time.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static bool IsStillImage(string path)
    {
        // Decided by extension only, ignoring case.
        return new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit WxH wins. Named sizes map to fixed frames, unknown names to 1280x720, and Same
    /// as source uses the item's cropped, rotated size rounded down to even. Example: 1921x1081
    /// gives 1920x1080.
    /// </summary>
    private static (int Width, int Height) ResolveJoinCanvas(MediaItem first, string resolution)
    {
        if (TryParseProResolution(resolution, out int customWidth, out int customHeight)) return (customWidth, customHeight);
        if (resolution != "Same as source") return resolution switch
        {
            "4K (2160p)" => (3840, 2160),
            "Full HD (1080p)" => (1920, 1080),
            "HD (720p)" => (1280, 720),
            "SD (480p)" => (854, 480),
            "Mobile (360p)" => (640, 360),
            _ => (1280, 720)
        };
        int width = Math.Max(2, first.Width - first.CropLeft - first.CropRight), height = Math.Max(2, first.Height - first.CropTop - first.CropBottom);
        if (first.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270 or Rotation.Transpose or Rotation.Transverse) (width, height) = (height, width);
        return (width / 2 * 2, height / 2 * 2);
    }

    /// <summary>
    /// A requested rate that parses wins. Otherwise the source rate is used, clamped to 1–120 fps,
    /// so 240 fps becomes 120/1 and 0.5 fps becomes 1/1.
    /// </summary>
    private static FrameRateValue ResolveJoinFrameRate(MediaItem first, string frameRate)
    {
        if (FrameRateValue.TryParse(FrameRateValue.NormalizeSetting(frameRate), out var requested, false)) return requested;
        var source = FrameRateValue.ForSource(first);
        double fps = source.FramesPerSecond;
        return fps >= 1 && fps <= 120 ? source : new FrameRateValue(fps < 1 ? 1 : 120, 1);
    }

    /// <summary>
    /// Predicts the output size. A frame mode or WxH size uses the pro canvas. Otherwise the
    /// cropped, rotated size shrinks to the named width limit, with GIF at most 960, and the height
    /// is scaled to an even value. Example: 3840x2160 at Full HD gives 1920x1080.
    /// </summary>
    public static (int Width, int Height) GetProOutputDimensions(MediaItem item, ConversionSettings settings)
    {
        if (settings.EncodingOptions.ChangesFrame || TryParseProResolution(settings.Resolution, out _, out _))
            return ResolveProCanvas(item, settings);
        int width = Math.Max(2, item.Width - item.CropLeft - item.CropRight);
        int height = Math.Max(2, item.Height - item.CropTop - item.CropBottom);
        if (item.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270 or Rotation.Transpose or Rotation.Transverse)
            (width, height) = (height, width);

        int maximumWidth = settings.Resolution switch
        {
            "4K (2160p)" => 3840,
            "Full HD (1080p)" => 1920,
            "HD (720p)" => 1280,
            "SD (480p)" => 854,
            "Mobile (360p)" => 640,
            _ => 0
        };
        if (settings.Preset.Extension == ".gif") maximumWidth = maximumWidth > 0 ? Math.Min(maximumWidth, 960) : 960;
        if (maximumWidth > 0 && width > maximumWidth)
            return (maximumWidth / 2 * 2, Math.Max(2, ((int)Math.Round(height * maximumWidth / (double)width / 2) * 2)));
        return (width, height);
    }

    private static bool IsProImageOutput(string extension) => extension.ToLowerInvariant() is ".jpg" or ".png" or ".bmp" or ".tif" or ".jpeg" or ".tiff" or ".webp";

    /// <summary>
    /// Checks the encoding options against the preset and returns new settings with resolved
    /// encoders, bitrates and rate mode. Fixed VCD, SVCD and MXF presets replace the options and
    /// keep their own size, rate and audio values. Unsupported combinations throw
    /// InvalidDataException.
    /// </summary>
    private static ConversionSettings ResolveProSettings(MediaItem item,
        ConversionSettings source)
    {
        var options = source.EncodingOptions ?? new ProEncodingOptions();
        bool fixedStandardPreset = source.Preset.Id is "pro-vcd-pal" or "pro-vcd-ntsc" or
            "pro-svcd-pal" or "pro-svcd-ntsc" or "pro-mxf-50";
        // Fixed presets discard user options and use constant bitrate and stereo, at 48 kHz for
        // MXF and 44.1 kHz for the others.
        if (fixedStandardPreset) options = new ProEncodingOptions { BitrateType = "Constant", AudioSampleRate = source.Preset.Id == "pro-mxf-50" ? 48000 : 44100, AudioChannels = 2 };
        options.Validate();
        var basePreset = source.Preset;
        // Remux allows none of the option changes that need encoding.
        if (basePreset.IsRemux && (options.ChangesFrame || options.HasExplicitVideoTuning ||
            options.HasFrameStructureConstraints || options.AudioSampleRate > 0 || options.AudioChannels > 0 ||
            options.AudioBitrateType != "Auto" || options.VideoCodec != "Auto" || options.AudioCodec != "Auto"))
            throw new InvalidDataException("Remux copies the source streams. Choose an encoded output to change codecs, picture size or audio sampling.");
        if (!ProEncodingOptions.VideoCodecsFor(basePreset).Contains(options.VideoCodec) ||
            !ProEncodingOptions.AudioCodecsFor(basePreset).Contains(options.AudioCodec))
            throw new InvalidDataException("The selected codec is not compatible with this output container.");
        // Auto keeps the preset's encoder, and None removes audio.
        string videoEncoder = options.VideoCodec == "Auto" ? basePreset.VideoEncoder : options.VideoCodec;
        string? audioEncoder = options.AudioCodec == "Auto" ? basePreset.AudioEncoder : options.AudioCodec == "None" ? null : options.AudioCodec;
        if (options.AudioBitrateType == "Variable" && !ProEncodingOptions.SupportsVariableAudio(audioEncoder))
            throw new InvalidDataException("Variable audio bitrate is not supported by the selected encoder.");
        // HEVC main becomes main10 for HDR sources unless tone mapping was requested.
        if (videoEncoder == "libx265" && options.Profile == "main" && IsHdr(item) && source.HdrHandling != HdrHandling.ToneMapToSdr)
            options = options with { Profile = "main10" };
        if ((options.Speed != "Auto" || options.Tune != "Auto") && videoEncoder is not ("libx264" or "libx265"))
            throw new InvalidDataException("Profile, speed and tune settings require an H.264 or HEVC software encoder.");
        if (options.Profile != "Auto" && !(videoEncoder == "libx264" && options.Profile is "baseline" or "main" or "high")
            && !(videoEncoder == "libx265" && options.Profile is "main" or "main10")
            && !(videoEncoder == "mpeg4" && options.Profile is "simple" or "advanced_simple"))
            throw new InvalidDataException("The selected codec profile is not supported by this encoder.");
        if ((options.GopSize is not null && !ProEncodingOptions.SupportsFrameStructure(videoEncoder)) ||
            (options.MaximumBFrames is > 0 && !ProEncodingOptions.SupportsBFrames(videoEncoder)))
            throw new InvalidDataException("One or more advanced encoding options are outside the supported range.");
        // MPEG-4 Simple profile allows no B-frames.
        if (videoEncoder == "mpeg4" && options.Profile == "simple") options = options with { MaximumBFrames = 0 };
        if (videoEncoder == "libx265" && options.Tune is not ("Auto" or "grain" or "fastdecode" or "zerolatency"))
            throw new InvalidDataException("This tune is not supported by the HEVC encoder.");
        bool proImageOutput = IsProImageOutput(basePreset.Extension);
        bool dvdPreset = basePreset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal);
        // DVD profiles are fixed to MPEG-2 video and MP2 audio.
        if (dvdPreset && (videoEncoder != "mpeg2video" || audioEncoder != "mp2")) throw new InvalidDataException("DVD-compatible profiles require MPEG-2 video and MP2 audio. Choose another output profile to change codecs.");
        if (proImageOutput) audioEncoder = null;
        // Fallback order: the settings' bitrate, then the preset default, then 192 kbps.
        int fallbackAudioBitrate = source.AudioBitrate > 0 ? source.AudioBitrate
            : basePreset.DefaultAudioBitrate > 0 ? basePreset.DefaultAudioBitrate : 192;
        // Auto audio bitrate starts from the source track, then passes through
        // NormalizeAudioBitrate with the chosen or source sample rate.
        int audioBitrate = options.AutoAudioBitrate
            ? (item.AudioBitrateKbps > 0 ? item.AudioBitrateKbps : fallbackAudioBitrate) : source.AudioBitrate;
        if (options.AutoAudioBitrate)
            audioBitrate = ProEncodingOptions.NormalizeAudioBitrate(audioEncoder, audioBitrate,
                options.AudioSampleRate > 0 ? options.AudioSampleRate : item.AudioSampleRate);
        if (audioEncoder == null) audioBitrate = 0;
        int videoBitrate = source.VideoBitrateKbps;
        // Auto video bitrate estimates the source video rate from file size minus audio. Example:
        // 1000000000 bytes over 3600 s with 192 kbps audio gives 2222.2 − 192, rounded to 2030
        // kbps.
        if (options.AutoVideoBitrate && item.Duration.TotalSeconds > 0 && item.FileSize > 0)
            videoBitrate = (int)Math.Round(Math.Clamp(item.FileSize * 8d / 1000d / item.Duration.TotalSeconds -
                (item.HasAudio ? Math.Max(0, item.AudioBitrateKbps > 0 ? item.AudioBitrateKbps : 192) : 0), 100, 200000));
        var rateMode = source.RateMode;
        // Constant bitrate, or auto bitrate that is not Variable, turns Quality mode into average
        // bitrate.
        if ((options.BitrateType == "Constant" && rateMode == EncodingRateMode.Quality) || (options.AutoVideoBitrate && options.BitrateType != "Variable" && rateMode == EncodingRateMode.Quality))
            rateMode = EncodingRateMode.AverageBitrate;
        // Image and ProRes outputs always use quality mode. Fixed and image presets turn off
        // two-pass and track preservation, hardware is off when tuning is explicit or bitrate
        // constant, and DVD options default to 44.1 kHz stereo.
        return new ConversionSettings
        {
            Preset = basePreset with { VideoEncoder = videoEncoder, AudioEncoder = audioEncoder },
            OutputDirectory = source.OutputDirectory,
            Resolution = fixedStandardPreset ? basePreset.DefaultResolution : source.Resolution,
            FrameRate = fixedStandardPreset ? basePreset.DefaultFrameRate : source.FrameRate,
            Quality = source.Quality,
            AudioBitrate = fixedStandardPreset ? 224 : audioBitrate,
            VideoBitrateKbps = fixedStandardPreset ? basePreset.DefaultVideoBitrateKbps : videoBitrate,
            RateMode = proImageOutput || videoEncoder == "prores_ks" ? EncodingRateMode.Quality : rateMode,
            TargetSizeMb = source.TargetSizeMb,
            TargetSizeTolerancePercent = source.TargetSizeTolerancePercent,
            TargetSizeMaximumAttempts = source.TargetSizeMaximumAttempts,
            TwoPass = !fixedStandardPreset && !proImageOutput && source.TwoPass,
            JoinFiles = source.JoinFiles,
            JoinStrategy = source.JoinStrategy,
            UseHardwareAcceleration = source.UseHardwareAcceleration && !options.HasExplicitVideoTuning && options.BitrateType != "Constant",
            PreferredHardwareEncoder = source.PreferredHardwareEncoder,
            PreserveMetadata = !proImageOutput && source.PreserveMetadata,
            PreserveAllTracks = !proImageOutput && !fixedStandardPreset && basePreset.SupportsVideo && source.PreserveAllTracks,
            EncodingOptions = dvdPreset
                ? options with { AudioSampleRate = options.AudioSampleRate == 0 ? 44100 : options.AudioSampleRate, AudioChannels = options.AudioChannels == 0 ? 2 : options.AudioChannels }
                : options,
            HdrHandling = source.HdrHandling
        };
    }

    /// <summary>
    /// Adds the GOP, B-frame, profile and tune options the preset and options ask for, each only
    /// where the encoder supports it. DVD presets always get a 15-frame GOP, two B-frames and 16:9.
    /// </summary>
    private static void AppendProVideoTuning(List<string> args, string encoder, ConversionSettings settings)
    {
        var options = settings.EncodingOptions;
        if (settings.Preset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal))
            args.AddRange(["-g", "15", "-bf", "2", "-aspect", "16:9"]);
        if (options.GopSize is { } gop && ProEncodingOptions.SupportsFrameStructure(encoder))
            args.AddRange(["-g", gop.ToString(CultureInfo.InvariantCulture)]);
        if (options.MaximumBFrames is { } bFrames && ProEncodingOptions.SupportsBFrames(encoder))
            args.AddRange(["-bf", bFrames.ToString(CultureInfo.InvariantCulture)]);
        if (encoder == "mpeg4" && options.Profile != "Auto")
        {
            // Simple maps to profile 0 and turns B-frames off; any other MPEG-4 profile uses 15.
            args.AddRange(["-profile:v", options.Profile == "simple" ? "0" : "15"]);
            if (options.Profile == "simple") args.AddRange(["-bf", "0"]);
        }
        // Profile and tune below apply only to x264 and x265.
        if (encoder is not ("libx264" or "libx265")) return;
        if (options.Profile != "Auto") args.AddRange(["-profile:v", options.Profile]);
        if (options.Tune != "Auto") args.AddRange(["-tune", options.Tune]);
        if (encoder == "libx265" && options.Profile == "main10") args.AddRange(["-pix_fmt", "yuv420p10le"]);
    }

    /// <summary>
    /// Accepts 'WxH' with x or ×, optional spaces and 2–5 digits per side; named sizes return
    /// false. Parsed sizes outside 2–16384 throw rather than return false. Both sides round down to
    /// even: 1921x1081 gives 1920x1080.
    /// </summary>
    private static bool TryParseProResolution(string? text, out int width, out int height)
    {
        var match = System.Text.RegularExpressions.Regex.Match(text ?? "", @"^(\d{2,5})\s*[x×]\s*(\d{2,5})$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        width = height = 0;
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out width) || !int.TryParse(match.Groups[2].Value, out height)) return false;
        if (width is < 2 or > 16384 || height is < 2 or > 16384) throw new InvalidDataException("The requested frame size is outside the supported range.");
        width = width / 2 * 2; height = height / 2 * 2; return true;
    }

    /// <summary>
    /// Starts from the cropped, rotated size. Half and Quarter divide and keep even values (1920
    /// gives 960 or 480), and Custom uses the option size. SmartFit and UpToSize shrink but never
    /// enlarge: 3840x2160 into 1920x1200 scales by 0.5 to 1920x1080. Other modes use
    /// ResolveJoinCanvas.
    /// </summary>
    private static (int Width, int Height) ResolveProCanvas(MediaItem item, ConversionSettings settings)
    {
        int width = Math.Max(2, item.Width - item.CropLeft - item.CropRight), height = Math.Max(2, item.Height - item.CropTop - item.CropBottom);
        if (item.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270 or Rotation.Transpose or Rotation.Transverse) (width, height) = (height, width);
        var options = settings.EncodingOptions;
        if (options.FrameSizeMode == "Half") return (Math.Max(2, width / 4 * 2), Math.Max(2, height / 4 * 2));
        if (options.FrameSizeMode == "Quarter") return (Math.Max(2, width / 8 * 2), Math.Max(2, height / 8 * 2));
        if (options.FrameSizeMode == "Custom") return (options.Width, options.Height);
        if (options.FrameSizeMode is "SmartFit" or "UpToSize")
        {
            double scale = Math.Min(1, Math.Min(options.Width / (double)width, options.Height / (double)height));
            return (Math.Max(2, ((int)(width * scale) / 2) * 2), Math.Max(2, ((int)(height * scale) / 2) * 2));
        }
        return ResolveJoinCanvas(item, settings.Resolution);
    }

    /// <summary>
    /// Adds the resize step for single conversions. A frame mode or WxH size scales to the pro
    /// canvas by the chosen resize method. Named sizes only shrink to their width limit with an
    /// even height, and Same as source adds nothing.
    /// </summary>
    private static void AppendProResizeFilters(List<string> filters, MediaItem item, ConversionSettings settings)
    {
        var options = settings.EncodingOptions;
        // Low gives nearest neighbour, Fast bilinear, Good and High bicubic, and anything else
        // lanczos.
        string method = options.ResizeQuality switch { "Low" => "neighbor", "Fast" => "bilinear", "Good" or "High" => "bicubic", _ => "lanczos" };
        bool explicitSize = TryParseProResolution(settings.Resolution, out int explicitWidth, out int explicitHeight);
        if (options.ChangesFrame || explicitSize)
        {
            var (width, height) = ResolveProCanvas(item, settings);
            // DVD television frames are fitted at square pixels first, then resized to 720 wide with the matching sample aspect.
            bool dvdTelevisionTemplate = settings.Preset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal) &&
                width == 720 && height is 480 or 576;
            if (dvdTelevisionTemplate)
            {
                // 1024 equals 720×64/45 for 576 lines, and 854 is about 720×32/27 for 480. The
                // setsar after the squeeze therefore shows the square-pixel shape again.
                int squarePixelWidth = height == 576 ? 1024 : 854;
                if (options.ResizeMethod == "Stretch") filters.Add($"scale={squarePixelWidth}:{height}:flags={method}");
                else if (options.ResizeMethod == "Crop") filters.Add($"scale={squarePixelWidth}:{height}:force_original_aspect_ratio=increase:flags={method},crop={squarePixelWidth}:{height}");
                else filters.Add($"scale={squarePixelWidth}:{height}:force_original_aspect_ratio=decrease:force_divisible_by=2:flags={method},pad={squarePixelWidth}:{height}:(ow-iw)/2:(oh-ih)/2:color=black");
                filters.Add($"scale=720:{height}:flags={method},setsar={(height == 576 ? "64/45" : "32/27")}");
                return;
            }
            else if (options.FrameSizeMode is "Half" or "Quarter" or "SmartFit" or "UpToSize" || options.ResizeMethod == "Stretch")
                filters.Add($"scale={width}:{height}:flags={method},setsar=1");
            else if (options.ResizeMethod == "Crop") filters.Add($"scale={width}:{height}:force_original_aspect_ratio=increase:flags={method},crop={width}:{height},setsar=1");
            else { filters.Add($"scale={width}:{height}:force_original_aspect_ratio=decrease:force_divisible_by=2:flags={method},pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1"); }
            // DVD presets at other canvas sizes still get the television sample aspect, placed
            // after the setsar=1 above.
            if (settings.Preset.Id.StartsWith("pro-dvd-pal", StringComparison.Ordinal)) filters.Add("setsar=64/45");
            else if (settings.Preset.Id.StartsWith("pro-dvd-ntsc", StringComparison.Ordinal)) filters.Add("setsar=32/27");
            return;
        }
        if (settings.Resolution == "Same as source") return;
        int maximumWidth = settings.Resolution switch
        {
            "4K (2160p)" => 3840,
            "Full HD (1080p)" => 1920,
            "HD (720p)" => 1280,
            "SD (480p)" => 854,
            "Mobile (360p)" => 640,
            _ => 0
        };
        // Shrinks only: scale='min(1280,iw)':-2 leaves narrower sources alone and keeps an even
        // height.
        if (maximumWidth > 0) filters.Add($"scale='min({maximumWidth},iw)':-2:flags={method}");
    }

    /// <summary>
    /// Builds arguments for one preview frame, or a short clip, starting at position. Input seeking
    /// starts timestamps at zero, so timestamps are shifted forward by the position while
    /// time-based filters run, and fades are rebuilt at source times. Output is capped at 960
    /// pixels wide unless fullResolution is set.
    /// </summary>
    public static IReadOnlyList<string> BuildEditorPreview(MediaItem item, double position, string output, bool videoClip, bool fullResolution = false, CancellationToken cancellationToken = default)
    {
        PrepareProEditing(item, cancellationToken);
        var preset = PresetCatalog.Find("mp4-h264");
        var settings = new ConversionSettings
        {
            Preset = preset,
            OutputDirectory = Path.GetDirectoryName(output)!,
            Resolution = "Same as source",
            FrameRate = "Same as source",
            Quality = 25,
            AudioBitrate = 192
        };
        // Trim times are read from the original item before it is replaced by a segment variant
        // running from zero to the trim end.
        double trimStart = item.TrimStart?.TotalSeconds ?? 0;
        double trimEnd = item.TrimEnd?.TotalSeconds ?? item.Duration.TotalSeconds;
        item = item.CreateSegmentVariant(new MediaSegment { Start = TimeSpan.Zero, End = item.TrimEnd ?? item.Duration });
        // -y comes first because the output path is appended at the very end, and filter threads
        // are limited to one.
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-filter_threads", "1",
            "-filter_complex_threads", "1", "-y" };
        if (IsStillImage(item.FilePath)) arguments.AddRange(["-loop", "1"]);
        // -ss before -i seeks the input, so decoding starts near position with timestamps from
        // zero.
        arguments.AddRange(["-ss", N(position), "-i", item.FilePath]);
        if (item.HasWatermark) arguments.AddRange(["-i", item.WatermarkPath!]);
        if (item.HasVideo)
        {
            var filters = BuildVideoFilters(item, settings, false, false);
            // Fades from BuildVideoFilters are relative to the trimmed output, so they are removed
            // and rebuilt at source times.
            filters.RemoveAll(filter => filter.StartsWith("fade=", StringComparison.Ordinal));
            if (position > .0001) filters.Insert(0, "setpts=PTS+" + N(position) + "/TB");
            var remainingSeconds = Math.Max(.001, trimEnd - trimStart);
            // Example: trim 10–40 s with a 5 s fade-out gives a fade-out at st=35, d=5, and a
            // fade-in starting at 10.
            if (item.FadeInSeconds > .001) filters.Add("fade=t=in:st=" + N(trimStart) + ":d=" +
                N(Math.Min(item.FadeInSeconds, remainingSeconds)));
            if (item.FadeOutSeconds > .001) filters.Add("fade=t=out:st=" +
                N(Math.Max(trimStart, trimEnd - item.FadeOutSeconds)) + ":d=" +
                N(Math.Min(item.FadeOutSeconds, remainingSeconds)));
            if (position > .0001) filters.Add("setpts=PTS-STARTPTS");
            if (!fullResolution) filters.Add("scale='min(960,iw)':-2:flags=lanczos");
            if (item.HasWatermark)
            {
                // The compact preview applies its downscale after the overlay.
                if (!fullResolution) filters.RemoveAt(filters.Count - 1);
                // The watermark is sized against the estimated output width, not the preview
                // width.
                string watermarked = BuildSingleWatermarkComplex(filters, item,
                    ResolveOutputWidth(item, settings, false));
                if (!fullResolution) watermarked += ";[vout]scale='min(960,iw)':-2:flags=lanczos[vpreview]";
                arguments.AddRange(["-filter_complex", watermarked, "-map", fullResolution ? "[vout]" : "[vpreview]"]);
            }
            else
            {
                arguments.AddRange(["-map", "0:v:0"]);
                if (filters.Count > 0) arguments.AddRange(["-vf", string.Join(',', filters)]);
            }
        }
        if (videoClip)
        {
            // A clip lasts at most 8 s and at least 0.05 s, and is shorter near the end of the
            // media.
            arguments.AddRange(["-t", N(Math.Max(.05, Math.Min(8, item.Duration.TotalSeconds - position)))]);
            if (item.HasVideo) arguments.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-crf", "25", "-pix_fmt", "yuv420p"]);
            else arguments.Add("-vn");
            // Only the first selected audio track is previewed.
            var previewAudioTracks = item.HasAudio ? ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, false) : [];
            if (previewAudioTracks.Count > 0)
            {
                arguments.AddRange(["-map", $"0:a:{previewAudioTracks[0].SourceIndex}", "-c:a", "aac", "-b:a", "192k"]);
                // Built over the full duration with normalization included; its fades are replaced
                // by source-time fades as for video.
                var filters = BuildAudioFilters(item, item.Duration);
                filters.RemoveAll(filter => filter.StartsWith("afade=", StringComparison.Ordinal));
                if (position > .0001) filters.Insert(0, "asetpts=PTS+" + N(position) + "/TB");
                if (item.FadeInSeconds > .001) filters.Add("afade=t=in:st=" + N(trimStart) + ":d=" + N(Math.Min(item.FadeInSeconds, Math.Max(.001, trimEnd - trimStart))));
                if (item.FadeOutSeconds > .001) filters.Add("afade=t=out:st=" + N(Math.Max(trimStart, trimEnd - item.FadeOutSeconds)) + ":d=" + N(Math.Min(item.FadeOutSeconds, Math.Max(.001, trimEnd - trimStart))));
                if (position > .0001) filters.Add("asetpts=PTS-STARTPTS");
                if (filters.Count > 0) arguments.AddRange(["-af", string.Join(',', filters)]);
            }
            else arguments.Add("-an");
            arguments.AddRange(["-movflags", "+faststart"]);
        }
        else arguments.AddRange(["-frames:v", "1", "-an"]);
        // Subtitle streams are never copied into previews, and the output path comes last.
        arguments.AddRange(["-sn", "-threads", "2", output]);
        return arguments;
    }

    /// <summary>
    /// Validates an item's editing options, fills in the analysis results they need, and writes the
    /// updated options back to the item. Colour and peak analyses run only when their stored source
    /// key differs from the file's current key, and they block the caller until done. A text
    /// watermark is rendered to an image whose path becomes the item's watermark.
    /// </summary>
    private static void PrepareProEditing(MediaItem item, CancellationToken cancellationToken = default)
    {
        item.ProEditing.Validate();
        var options = item.ProEditing;
        if (item.HasVideo && (options.AutoContrast || options.AutoWhiteBalance || options.AutoEnhance) &&
            options.ColorAnalysis?.SourceKey != ProColorAnalysisService.SourceKey(item.FilePath))
            options = options with { ColorAnalysis = Task.Run(() => new ProColorAnalysisService().AnalyzeAsync(item, cancellationToken), cancellationToken).GetAwaiter().GetResult() };
        if (item.HasAudio && options.NormalizePeak && options.PeakAnalysisSourceKey != ProColorAnalysisService.SourceKey(item.FilePath))
        {
            var analysis = Task.Run(() => new LowVolumeDetectionService().AnalyzeAsync(item, cancellationToken), cancellationToken).GetAwaiter().GetResult();
            options = options with { PeakNormalizationGainDb = analysis.SuggestedPeakGainDb, PeakAnalysisSourceKey = analysis.SourceKey };
        }
        item.ProEditing = options;
        if (options.TextWatermarkEnabled) item.WatermarkPath = ProEditingAssetService.RenderTextWatermark(options);
    }

    /// <summary>
    /// afftdn gets a noise floor clamped to −80..−20 dB, and any excess is shifted out with volume
    /// before and restored after. Example: level −90 dB gives +10 dB, afftdn nf=−80, then −10 dB;
    /// level −10 dB gives −10 dB, nf=−20, then +10 dB.
    /// </summary>
    private static void AppendProAudioNoiseFilters(List<string> filters, MediaItem item)
    {
        double levelDb = item.ProEditing.AudioNoiseLevelDb;
        double filterLevel = Math.Clamp(levelDb, -80, -20);
        double residualGain = levelDb - filterLevel;
        if (Math.Abs(residualGain) > .0001) filters.Add("volume=" + N(-residualGain) + "dB");
        filters.Add($"afftdn=nr={N(item.ProEditing.AudioNoiseReductionStrengthDb)}:nf={N(filterLevel)}:tn=1");
        if (Math.Abs(residualGain) > .0001) filters.Add("volume=" + N(residualGain) + "dB");
    }

    /// <summary>
    /// Maps a named effect to its filter string. Frame size matters only for FillEdges, which
    /// mirrors a twelfth of each dimension, at least 1 pixel: 1920x1080 gives 160 left and right
    /// and 90 top and bottom. Unknown ids throw ArgumentException.
    /// </summary>
    public static string ProEffectFilter(string id, int width, int height) => id switch
    {
        "BlackWhite" => "hue=s=0",
        "ElGreco" => "colorbalance=rs=-0.08:gs=-0.04:bs=0.16:rh=0.12:gh=-0.04:bh=0.1,eq=contrast=1.15:saturation=1.35,unsharp=5:5:0.35",
        "Fisheye" => "lenscorrection=k1=-0.32:k2=0.03:i=bilinear",
        "FillEdges" => $"fillborders=left={Math.Max(1, width / 12)}:right={Math.Max(1, width / 12)}:top={Math.Max(1, height / 12)}:bottom={Math.Max(1, height / 12)}:mode=mirror",
        "Sharpen" => "unsharp=5:5:1.0:5:5:0",
        "Vignette" => "vignette=PI/4",
        "Wood" => "colorchannelmixer=.393:.769:.189:0:.349:.686:.168:0:.272:.534:.131,eq=contrast=1.08:saturation=0.8",
        _ => throw new ArgumentException("Unknown video effect.", nameof(id))
    };

    /// <summary>
    /// Invariant decimals with up to six places, so filter values never use a comma: 2.5 stays 2.5
    /// and 1/3 gives 0.333333.
    /// </summary>
    private static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// True only when GOP or B-frame values differ from the catalog defaults for the preset, or
    /// from the preset itself when the catalog lacks it.
    /// </summary>
    private static bool HasCustomFrameStructure(ConversionSettings settings) { var options = settings.EncodingOptions; if (!options.HasFrameStructureConstraints) return false; var defaults = ProPresetCatalog.CreateEncodingDefaults(PresetCatalog.All.FirstOrDefault(p => p.Id == settings.Preset.Id) ?? settings.Preset); return options.GopSize != defaults.GopSize || options.MaximumBFrames != defaults.MaximumBFrames; }
    /// <summary>
    /// The flag follows the current async flow, so suppressing fast copy in one conversion leaves
    /// others unaffected.
    /// </summary>
    private static readonly AsyncLocal<bool> SuppressProFast = new();
    /// <summary>
    /// Sets the flag around Build and restores the earlier value in finally, so nested calls and
    /// exceptions leave it as it was.
    /// </summary>
    public static FfmpegJob BuildWithoutProFastCopy(MediaItem item, ConversionSettings settings, HardwareCapabilities hardware, CancellationToken cancellationToken = default)
    { bool old = SuppressProFast.Value; SuppressProFast.Value = true; try { return Build(item, settings, hardware, cancellationToken); } finally { SuppressProFast.Value = old; } }

    /// <summary>
    /// The Overwrite preference: an output then keeps its own name, and the checked file replaces
    /// one of that name.
    /// </summary>
    internal static bool OverwriteOutputs => ProPreferencesService.Current.Load().ConflictPolicy == ProOutputConflictPolicy.Overwrite;

    /// <summary>Explains whether a conversion is eligible for the whole-file fast-copy path.</summary>
    public static LosslessJoinDecision EvaluateProFastCopy(MediaItem item, ConversionSettings settings)
    {
        // Preferences are loaded again on every call.
        if (SuppressProFast.Value || !ProPreferencesService.Current.Load().FastConversionEnabled)
            return new LosslessJoinDecision(false, "Fast conversion is disabled in Preferences.");
        var preset = settings.Preset;
        var options = settings.EncodingOptions;
        // Only encoded video presets writing MP4, M4V, MOV or MKV qualify, and joins do not.
        if (preset.IsRemux || settings.JoinFiles || !preset.SupportsVideo || preset.Extension is not (".mp4" or ".m4v" or ".mov" or ".mkv")) return new LosslessJoinDecision(false, "This output uses the regular conversion pipeline.");
        if (!item.HasVideo || item.NeedsOnlineDownload || IsStillImage(item.FilePath)) return new LosslessJoinDecision(false, "The input must be an available video.");
        // A trim end within 1 ms of the duration counts as untrimmed, and a null TrimStart
        // compares false and passes.
        if (item.Segments.Count > 0 || item.TrimStart > TimeSpan.Zero || item.TrimEnd is { } trimmed && trimmed < item.Duration - TimeSpan.FromMilliseconds(1))
            return new LosslessJoinDecision(false, "Precise trimming requires encoding.");
        if (HasFilters(item, settings) || !string.IsNullOrWhiteSpace(item.SubtitlePath))
            return new LosslessJoinDecision(false, "Picture, audio or subtitle edits require encoding.");
        // Any explicit rate, two-pass or audio format request needs encoding.
        if (settings.RateMode == EncodingRateMode.TargetSize || settings.TwoPass || !options.AutoVideoBitrate ||
            !options.AutoAudioBitrate || options.AudioBitrateType != "Auto" ||
            options.AudioChannels > 0 || options.AudioSampleRate > 0)
            return new LosslessJoinDecision(false, "Explicit encoding parameters require encoding.");
        // Tuning must equal the preset's catalog defaults.
        var defaults = ProPresetCatalog.CreateEncodingDefaults(PresetCatalog.All.FirstOrDefault(p => p.Id == preset.Id) ?? preset);
        if (options.Profile != defaults.Profile || options.Speed != defaults.Speed || options.Tune != defaults.Tune ||
            options.GopSize != defaults.GopSize || options.MaximumBFrames != defaults.MaximumBFrames)
            return new LosslessJoinDecision(false, "Custom encoder tuning requires encoding.");
        if (IsHdr(item) && ResolveHdrHandling(item, settings) == HdrHandling.ToneMapToSdr)
            return new LosslessJoinDecision(false, "HDR to SDR conversion requires encoding.");
        string targetVideo = options.VideoCodec == "Auto" ? preset.VideoEncoder : options.VideoCodec;
        string sourceVideo = item.VideoCodec.ToLowerInvariant();
        // The preset encoder must match the source codec family; HEVC may be reported as hevc or
        // h265.
        bool videoMatches = targetVideo switch { "libx264" => sourceVideo == "h264", "libx265" => sourceVideo is "hevc" or "h265", "mpeg4" => sourceVideo == "mpeg4", "libaom-av1" => sourceVideo == "av1", "libvpx-vp9" => sourceVideo == "vp9", _ => false };
        if (!videoMatches) return new LosslessJoinDecision(false, "The video codec differs from the selected preset.");
        // VP9 and AV1 are copied only into MKV.
        if (preset.Extension != ".mkv" && sourceVideo is "vp9" or "av1") return new LosslessJoinDecision(false, "Use encoded output for this codec/container combination.");
        string? targetAudio = options.AudioCodec == "Auto" ? preset.AudioEncoder : options.AudioCodec == "None" ? null : options.AudioCodec;
        // Each selected audio track must already be in the target codec, and the item's codec
        // fills in when track metadata has none. Non-MKV containers take only AAC, MP3, AC-3 or
        // ALAC.
        foreach (var audioTrack in targetAudio == null ? [] : ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks))
        {
            string sourceAudio = (audioTrack.Metadata.Codec ?? item.AudioCodec).ToLowerInvariant();
            string normalizedTarget = targetAudio switch { "libmp3lame" => "mp3", "libopus" => "opus", "libvorbis" => "vorbis", _ => targetAudio };
            if (sourceAudio != normalizedTarget) return new LosslessJoinDecision(false, "The audio codec differs from the selected preset.");
            if (preset.Extension != ".mkv" && sourceAudio is not ("aac" or "mp3" or "ac3" or "alac"))
                return new LosslessJoinDecision(false, "The container cannot safely copy this audio codec.");
        }
        // Keeping every subtitle and attachment by copy requires MKV.
        if (settings.PreserveAllTracks && (item.SubtitleTrackCount > 0 || item.AttachmentTrackCount > 0) && preset.Extension != ".mkv")
            return new LosslessJoinDecision(false, "Use MKV to retain all subtitle and attachment streams without encoding.");
        return new LosslessJoinDecision(true, "Fast conversion: compatible streams are copied without re-encoding.");
    }

    /// <summary>
    /// Returns false when EvaluateProFastCopy rejects the item. Otherwise it runs Validate, which
    /// can still throw, and builds a stream-copy job writing to a temporary path.
    /// </summary>
    private static bool TryBuildProFastCopy(MediaItem item, ConversionSettings settings, out FfmpegJob job)
    {
        job = null!;
        var decision = EvaluateProFastCopy(item, settings);
        if (!decision.Compatible) return false;

        Validate(item, settings);
        var preset = settings.Preset;
        string outputPath = CreateOutputPath(item, settings);
        string temporaryPath = OutputPathService.CreateTemporaryPath(outputPath);
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-loglevel", "warning", "-progress", "pipe:1", "-stats_period", "0.25",
            "-i", item.FilePath, "-map", "0:v:0"
        };
        // Audio maps depend on the preset having an audio encoder; subtitles and attachments are
        // mapped only for MKV with all tracks kept.
        var audio = preset.AudioEncoder == null ? [] : ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks);
        var subtitles = settings.PreserveAllTracks && preset.Extension == ".mkv" ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true) : [];
        AddTrackMaps(args, 0, "a", audio);
        AddTrackMaps(args, 0, "s", subtitles);
        int attachments = settings.PreserveAllTracks && preset.Extension == ".mkv" ? item.AttachmentTrackCount : 0;
        if (attachments > 0) args.AddRange(["-map", "0:t?"]);
        // Metadata and chapters are either both copied from the source or both dropped.
        args.AddRange(["-c", "copy", "-map_metadata", settings.PreserveMetadata ? "0" : "-1", "-map_chapters", settings.PreserveMetadata ? "0" : "-1"]);
        if (preset.Extension is ".mp4" or ".m4v" or ".mov") args.AddRange(["-movflags", "+faststart"]);
        args.AddRange(["-y", temporaryPath]);
        // Manifest counts follow the maps, and the chapter count is the source's when metadata is
        // kept.
        job = new FfmpegJob(item.FilePath, outputPath, temporaryPath, args, item.Duration, "copy", null, null, null,
            new StreamManifest(1, audio.Count, subtitles.Count, attachments, settings.PreserveMetadata ? item.ChapterCount : 0), decision.Reason);
        return true;
    }

    /// <summary>
    /// For VCD, SVCD and MXF presets, removes the listed option and value pairs, scanning backward
    /// from the end, then appends the standard's fixed options.
    /// </summary>
    private static void AppendProFixedProfileArguments(List<string> args, ConversionSettings settings)
    {
        if (settings.Preset.Id is not ("pro-vcd-pal" or "pro-vcd-ntsc" or "pro-svcd-pal" or "pro-svcd-ntsc" or "pro-mxf-50")) return;
        for (int index = args.Count - 2; index >= 0; index--)
        {
            var value = args[index];
            if (value is "-c:v" or "-c:a" or "-b:v" or "-b:a" or "-q:v" or "-pix_fmt" or "-minrate" or "-maxrate" or "-bufsize" or "-g" or "-r" or "-s" or "-f" or "-bf" or "-ar" or "-ac" or "-aspect" || value.StartsWith("-b:a:", StringComparison.Ordinal))
            { args.RemoveRange(index, 2); index--; }
        }
        if (settings.Preset.Id == "pro-mxf-50")
        {
            // MXF uses intra-only MPEG-2 4:2:2 at a constant 50000k, 1920x1080 at 25 fps, 16:9,
            // and PCM 48 kHz stereo.
            args.AddRange(["-c:v", "mpeg2video", "-pix_fmt", "yuv422p", "-profile:v", "0",
                "-b:v", "50000k", "-minrate", "50000k", "-maxrate", "50000k", "-bufsize", "36408333",
                "-g", "1", "-bf", "0", "-r", "25", "-s", "1920x1080", "-aspect", "16:9",
                "-c:a", "pcm_s16le", "-ar", "48000", "-ac", "2", "-f", "mxf"]);
            return;
        }
        // Example: pro-svcd-pal gives pal-svcd, and pro-vcd-ntsc gives ntsc-vcd.
        string standard = (settings.Preset.Id.EndsWith("-pal", StringComparison.Ordinal) ? "pal-" : "ntsc-") +
            (settings.Preset.Id.StartsWith("pro-svcd-", StringComparison.Ordinal) ? "svcd" : "vcd");
        // VCD and SVCD are fixed standards; FFmpeg's -target option applies their predefined parameters.
        args.AddRange(["-target", standard, "-aspect", "4:3", "-c:a", "mp2", "-b:a", "224k", "-ar", "44100", "-ac", "2"]);
    }

    /// <summary>
    /// Pairs a track's index among its input's streams of that type with its metadata.
    /// </summary>
    private sealed record MappedTrack(int SourceIndex, MediaTrackMetadata Metadata);
}
