using FreeVideoConverter.Models;
using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Services;

public static partial class FfmpegCommandBuilder
{
    /// <summary>
    /// The command for one item to one output. Input 0 is the media, then the watermark, the
    /// editable subtitle file and the chapter metadata follow as further inputs when they are used.
    /// The video leaves either through "-vf" or, with a watermark, through a graph ending in [vout];
    /// the disc builders rely on exactly that shape.
    /// </summary>
    public static FfmpegJob Build(MediaItem item, ConversionSettings settings, HardwareCapabilities hardware, CancellationToken cancellationToken = default)
    {
        // Resolved settings are used everywhere below, the fast path included, so that an audio
        // codec set to "None" is never copied.
        settings = ResolveProSettings(item, settings);
        PrepareProEditing(item, cancellationToken);
        if (TryBuildProFastCopy(item, settings, out var fastJob)) return fastJob;
        Validate(item, settings);
        var preset = settings.Preset;
        string extension = preset.Extension.ToLowerInvariant();
        bool stillImage = IsStillImage(item.FilePath);
        bool videoOutput = preset.SupportsVideo && item.HasVideo;
        var trimStart = item.TrimStart ?? TimeSpan.Zero;
        var trimEnd = item.TrimEnd ?? item.Duration;
        // The same duration rule as a joined clip: an empty trim means the whole item, and a still
        // image lasts 5 seconds.
        var duration = trimEnd > trimStart ? trimEnd - trimStart : item.Duration;
        if (duration <= TimeSpan.Zero && stillImage) duration = TimeSpan.FromSeconds(5);

        var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "warning",
            "-progress", "pipe:1", "-stats_period", "0.25" };
        // An input seek, so that fades, burned subtitles and chapters all count from zero.
        if (trimStart > TimeSpan.Zero) arguments.AddRange(["-ss", FormatTime(trimStart)]);
        if (stillImage && videoOutput) arguments.AddRange(["-loop", "1"]);
        if (duration > TimeSpan.Zero && (item.TrimEnd.HasValue || stillImage)) arguments.AddRange(["-t", FormatTime(duration)]);
        arguments.AddRange(["-i", item.FilePath]);
        int nextInput = 1;
        // BuildSingleWatermarkComplex reads the watermark from input 1.
        if (videoOutput && item.HasWatermark)
        {
            AddWatermarkInput(arguments, item.WatermarkPath!);
            nextInput++;
        }
        int? subtitleInput = null;
        if (videoOutput && HasEmbeddedSubtitleTrack(item))
        {
            // The track is shifted by the trim start like the media, so its cues count from zero too.
            if (trimStart > TimeSpan.Zero) arguments.AddRange(["-ss", FormatTime(trimStart)]);
            arguments.AddRange(["-i", ProEditingAssetService.PrepareSubtitle(item)]);
            subtitleInput = nextInput++;
        }
        var auxiliaryPaths = new List<string>();
        int? chapterInput = null;
        int chapterCount = 0;
        if (videoOutput && settings.PreserveMetadata && SupportsChapters(extension))
        {
            var chapters = BuildAdjustedChapters(item, TimeSpan.Zero);
            if (chapters.Count > 0)
            {
                string metadataPath = CreateChapterMetadata(chapters, settings.OutputDirectory);
                auxiliaryPaths.Add(metadataPath);
                arguments.AddRange(["-f", "ffmetadata", "-i", metadataPath]);
                chapterInput = nextInput++;
                chapterCount = chapters.Count;
            }
        }

        string encoder = "none";
        if (videoOutput)
        {
            bool gif = extension == ".gif";
            var filters = BuildVideoFilters(item, settings, gif);
            if (item.HasWatermark)
                arguments.AddRange(["-filter_complex", BuildSingleWatermarkComplex(filters, item, ResolveOutputWidth(item, settings, gif)), "-map", "[vout]"]);
            else
            {
                arguments.AddRange(["-map", "0:v:0"]);
                if (filters.Count > 0) arguments.AddRange(["-vf", string.Join(',', filters)]);
            }
            bool preserveHdr = ResolveHdrHandling(item, settings) == HdrHandling.Preserve;
            encoder = ResolveVideoEncoder(preset.VideoEncoder, settings, hardware);
            // Preserved HDR stays on the software encoder, as in a join.
            if (preserveHdr && IsHardwareEncoder(encoder)) encoder = preset.VideoEncoder;
            AddVideo(arguments, encoder, settings, duration, preserveHdr);
            AddHdrOutputTags(arguments, item, preserveHdr ? HdrHandling.Preserve : HdrHandling.ToneMapToSdr);
            if (IsProImageOutput(extension)) arguments.AddRange(["-frames:v", "1"]);
        }
        else arguments.Add("-vn");

        var audioTracks = preset.AudioEncoder == null || !item.HasAudio ? [] : ResolveSelectedTracks(item.AudioTracks, item.AudioTrackCount, settings.PreserveAllTracks);
        AddTrackMaps(arguments, 0, "a", audioTracks);
        var audioFilters = BuildAudioFilters(item, duration);
        if (audioTracks.Count > 0 && preset.AudioEncoder != "copy" && audioFilters.Count > 0) arguments.AddRange(["-af", string.Join(',', audioFilters)]);
        AddAudio(arguments, audioTracks.Count > 0 ? preset.AudioEncoder : null, settings.AudioBitrate, settings.EncodingOptions);
        AddMappedTrackMetadata(arguments, audioTracks.Select(track => track.Metadata).ToArray(), "a", settings.PreserveMetadata);

        // Source subtitles and attachments are kept only where the container can hold them.
        bool keepAuxiliary = videoOutput && SupportsEmbeddedSubtitleTrack(preset);
        var subtitleTracks = keepAuxiliary && settings.PreserveAllTracks ? ResolveSelectedTracks(item.SubtitleTracks, item.SubtitleTrackCount, true) : [];
        if (keepAuxiliary) AddPreservedAuxiliaryStreams(arguments, settings, extension, subtitleTracks);
        AddMappedTrackMetadata(arguments, subtitleTracks.Select(track => track.Metadata).ToArray(), "s", settings.PreserveMetadata);
        AddEmbeddedSubtitleTrack(arguments, item, extension, subtitleInput, subtitleTracks.Count);
        // The track's later cues would run on past the trimmed media, so the output is cut there.
        if (subtitleInput is not null && duration > TimeSpan.Zero) arguments.AddRange(["-t", FormatTime(duration)]);
        int attachments = keepAuxiliary && settings.PreserveAllTracks && extension == ".mkv" ? item.AttachmentTrackCount : 0;

        arguments.AddRange(["-map_metadata", settings.PreserveMetadata ? "0" : "-1",
            "-map_chapters", chapterInput?.ToString(CultureInfo.InvariantCulture) ?? "-1"]);
        if (extension is ".mp4" or ".m4v" or ".mov") arguments.AddRange(["-movflags", "+faststart"]);
        AddExplicitContainer(arguments, extension);
        string finalPath = CreateOutputPath(item, settings);
        var manifest = new StreamManifest(videoOutput ? 1 : 0, audioTracks.Count, subtitleTracks.Count + (subtitleInput is null ? 0 : 1), attachments, chapterCount);
        return CompleteJob(item.FilePath, finalPath, OutputPathService.CreateTemporaryPath(finalPath), arguments, duration, encoder, settings,
            auxiliaryPaths, manifest);
    }

    /// <summary>
    /// A custom name first, then the online title, then the input file's own name.
    /// </summary>
    private static string CreateOutputPath(MediaItem item, ConversionSettings settings) =>
        !string.IsNullOrWhiteSpace(item.OutputNameOverride) ? OutputPathService.CreateAvailableOnlinePath(settings.OutputDirectory, item.OutputNameOverride, settings.Preset.Extension, OverwriteOutputs)
        : item.IsOnlineSource ? OutputPathService.CreateAvailableOnlinePath(settings.OutputDirectory, item.Title, settings.Preset.Extension, OverwriteOutputs)
        : OutputPathService.CreateAvailablePath(settings.OutputDirectory, item.FilePath, settings.Preset.Extension, OverwriteOutputs);

    /// <summary>
    /// The automatic colour corrections from the stored analysis, then the chosen effects. Effects
    /// that work on the frame edges get the cropped, rotated picture size.
    /// </summary>
    private static void AppendProVideoEditingFilters(List<string> filters, MediaItem item)
    {
        var options = item.ProEditing;
        if (options.ColorAnalysis is { } color)
        {
            if (options.AutoContrast || options.AutoEnhance)
                filters.Add($"colorlevels=rimin={N(color.BlackPoint)}:gimin={N(color.BlackPoint)}:bimin={N(color.BlackPoint)}" +
                            $":rimax={N(color.WhitePoint)}:gimax={N(color.WhitePoint)}:bimax={N(color.WhitePoint)}");
            if (options.AutoWhiteBalance || options.AutoEnhance)
                filters.Add($"colorchannelmixer=rr={N(color.RedGain)}:gg={N(color.GreenGain)}:bb={N(color.BlueGain)}");
            if (options.AutoEnhance) filters.Add("eq=saturation=1.1,unsharp=5:5:0.3:5:5:0");
        }
        if (options.Effects.Length == 0) return;
        var (width, height) = ResolveJoinCanvas(item, "Same as source");
        foreach (string effect in options.Effects) filters.Add(ProEffectFilter(effect, width, height));
    }
}
