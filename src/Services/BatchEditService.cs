/*
 * Copies chosen groups of settings from one source media item onto other items and counts the
 * groups it had to skip. Apply visits each distinct target once and sets picture, watermark,
 * effect, audio, subtitle and track properties directly on the item. It then rebuilds the target's
 * ProEditing record through MergeProEditing and may replace its JobOptions with a new copy.
 * Helpers scale crop edges to the target's frame size, fit trims and segments to the target's
 * duration, and overwrite track metadata. Every visited target is notified and counted as changed,
 * even when some of its groups were skipped.
 */
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Applies explicitly exposed editing and export settings from one source item.</summary>
public static class BatchEditService
{
    /// <summary>
    /// The skip counters count targets, not settings, so one target can add to the trim and video
    /// counters and still be counted in the changed total.
    /// </summary>
    public static BatchEditResult Apply(
        MediaItem source,
        IEnumerable<MediaItem> targets,
        BatchEditOptions options)
    {
        var changed = 0;
        var skippedVideo = 0;
        var skippedTrack = 0;
        var skippedTrim = 0;
        // The source is left out by reference only, so a different object with the source's Id is
        // still edited; DistinctBy keeps the first target for each Id.
        foreach (var target in targets.Where(item => !ReferenceEquals(item, source)).DistinctBy(item => item.Id))
        {
            // A failed trim only raises the counter; the target keeps its old trim and segments,
            // and the other groups are still applied.
            if (options.TrimAndSegments && !TryApplyTrim(source, target)) skippedTrim++;
            if (options.Picture || options.Watermark || options.Effects || options.Adjustments || options.VideoEffects)
            {
                // A target without video adds one to the video skip count, however many of these
                // five options are set.
                if (!target.HasVideo)
                {
                    skippedVideo++;
                }
                else
                {
                    if (options.Picture)
                    {
                        // Rotation is copied as is, while crop edges are rescaled so the same
                        // fraction of the frame is removed on a target of another size.
                        target.Rotation = source.Rotation;
                        (target.CropLeft, target.CropRight) = ScaleEdges(
                            source.CropLeft, source.CropRight, source.Width, target.Width);
                        (target.CropTop, target.CropBottom) = ScaleEdges(
                            source.CropTop, source.CropBottom, source.Height, target.Height);
                    }
                    if (options.Watermark)
                    {
                        target.WatermarkPath = source.WatermarkPath;
                        target.WatermarkPlacement = source.WatermarkPlacement;
                        target.WatermarkX = source.WatermarkX;
                        target.WatermarkY = source.WatermarkY;
                        target.WatermarkScalePercent = source.WatermarkScalePercent;
                        target.WatermarkOpacityPercent = source.WatermarkOpacityPercent;
                    }
                    // Effects covers both the filter group here and the colour and fade group
                    // below, so it acts as the union of VideoEffects and Adjustments.
                    if (options.Effects || options.VideoEffects)
                    {
                        target.Deinterlace = source.Deinterlace;
                        target.Detelecine = source.Detelecine;
                        target.DenoiseStrength = source.DenoiseStrength;
                        target.DebandStrength = source.DebandStrength;
                        target.SharpenStrength = source.SharpenStrength;
                        target.Grayscale = source.Grayscale;
                    }
                    if (options.Effects || options.Adjustments)
                    {
                        target.Brightness = source.Brightness;
                        target.Contrast = source.Contrast;
                        target.Saturation = source.Saturation;
                        target.Gamma = source.Gamma;
                        target.HueDegrees = source.HueDegrees;
                        target.FadeInSeconds = source.FadeInSeconds;
                        target.FadeOutSeconds = source.FadeOutSeconds;
                    }
                }
            }

            if (options.AudioAndSubtitles || options.Audio)
            {
                // A target without audio gets these flags cleared and its gain set to 0, rather
                // than keeping its earlier values.
                target.NormalizeAudio = source.NormalizeAudio && target.HasAudio;
                target.AudioGainDb = target.HasAudio ? source.AudioGainDb : 0;
                target.AudioNoiseReduction = source.AudioNoiseReduction && target.HasAudio;
                target.AudioCompressor = source.AudioCompressor && target.HasAudio;
            }
            if (options.AudioAndSubtitles || options.Subtitles)
            {
                // The subtitle file is copied to any target, but burning it in is only kept when
                // the target has video.
                target.SubtitlePath = source.SubtitlePath;
                target.BurnSubtitles = source.BurnSubtitles && target.HasVideo;
                target.SubtitleLanguage = source.SubtitleLanguage;
                target.SubtitleTitle = source.SubtitleTitle;
                target.SubtitleDefault = source.SubtitleDefault;
                target.SubtitleForced = source.SubtitleForced;
            }
            if (options.Tracks)
            {
                // A count mismatch in either list skips both lists, because ReplaceTracks matches
                // tracks by position.
                if (source.AudioTracks.Count != target.AudioTracks.Count ||
                    source.SubtitleTracks.Count != target.SubtitleTracks.Count)
                {
                    skippedTrack++;
                }
                else
                {
                    ReplaceTracks(target.AudioTracks, source.AudioTracks);
                    ReplaceTracks(target.SubtitleTracks, source.SubtitleTracks);
                }
            }

            // This runs for every target; with no relevant option set, MergeProEditing returns the
            // target's current record.
            target.ProEditing = MergeProEditing(source, target, options);
            // The copy is a new object, so setting a property on one item's job options later does
            // not change the other's.
            if (options.OutputProfile) target.JobOptions = Clone(source.JobOptions);
            target.NotifyEditSummary();
            changed++;
        }
        return new BatchEditResult(changed, skippedVideo, skippedTrack, skippedTrim);
    }

    /// <summary>
    /// Copies source editing settings onto a copy of the target-specific option object.
    /// </summary>
    private static ProEditingOptions MergeProEditing(MediaItem source, MediaItem target, BatchEditOptions options)
    {
        // Each step builds a new record with a with expression, so the target's old ProEditing
        // value is not changed in place and only the returned record is stored.
        var sourceEditing = source.ProEditing;
        var targetEditing = target.ProEditing;
        // Stored colour analysis is cleared rather than copied from the source.
        if ((options.Effects || options.Adjustments) && target.HasVideo)
            targetEditing = targetEditing with
            {
                AutoContrast = sourceEditing.AutoContrast,
                AutoWhiteBalance = sourceEditing.AutoWhiteBalance,
                AutoEnhance = sourceEditing.AutoEnhance,
                ColorAnalysis = null
            };
        // The spread builds a new collection, so source and target do not share one effects list.
        if ((options.Effects || options.VideoEffects) && target.HasVideo)
            targetEditing = targetEditing with { Effects = [.. sourceEditing.Effects] };
        if (options.Watermark && target.HasVideo)
            targetEditing = targetEditing with
            {
                TextWatermarkEnabled = sourceEditing.TextWatermarkEnabled,
                WatermarkText = sourceEditing.WatermarkText,
                WatermarkFontFamily = sourceEditing.WatermarkFontFamily,
                WatermarkFontSize = sourceEditing.WatermarkFontSize,
                WatermarkTextColor = sourceEditing.WatermarkTextColor,
                WatermarkOutlineColor = sourceEditing.WatermarkOutlineColor,
                WatermarkOutlineWidth = sourceEditing.WatermarkOutlineWidth,
                WatermarkOutlineEnabled = sourceEditing.WatermarkOutlineEnabled,
                ImageWatermarkPath = sourceEditing.ImageWatermarkPath
            };
        // Peak normalization gain and its analysis key are reset rather than copied, so no peak
        // result from the source is carried over.
        if (options.AudioAndSubtitles || options.Audio)
            targetEditing = targetEditing with
            {
                AudioMuted = sourceEditing.AudioMuted && target.HasAudio,
                NormalizePeak = sourceEditing.NormalizePeak && target.HasAudio,
                PeakNormalizationGainDb = 0, PeakAnalysisSourceKey = null,
                AudioNoiseLevelDb = sourceEditing.AudioNoiseLevelDb,
                AudioNoiseReductionStrengthDb = sourceEditing.AudioNoiseReductionStrengthDb
            };
        // The with expression with no changes gives the target its own shallow copy of the
        // subtitle style.
        if (options.AudioAndSubtitles || options.Subtitles)
            targetEditing = targetEditing with
            {
                OverrideSubtitleStyle = sourceEditing.OverrideSubtitleStyle,
                SubtitleStyle = sourceEditing.SubtitleStyle with { },
                SubtitleEncoding = sourceEditing.SubtitleEncoding,
                SubtitleDelayMilliseconds = sourceEditing.SubtitleDelayMilliseconds
            };
        return targetEditing;
    }

    /// <summary>
    /// Negative edges count as 0, and the two edges together never exceed the target size minus 2.
    /// Example: source width 1920 with edges 100 and 60 on a 1280 target gives 66.67 and 40,
    /// rounded to (67, 40).
    /// </summary>
    private static (int Before, int After) ScaleEdges(
        int before, int after, int sourceDimension, int targetDimension)
    {
        // With an unknown source size or a target of 2 or less, the crop is cleared instead of
        // scaled.
        if (sourceDimension <= 0 || targetDimension <= 2) return (0, 0);
        var maximum = targetDimension - 2;
        var beforeValue = Math.Clamp((int)Math.Round(
            Math.Max(0, before) / (double)sourceDimension * targetDimension), 0, maximum);
        var afterValue = Math.Clamp((int)Math.Round(
            Math.Max(0, after) / (double)sourceDimension * targetDimension), 0, maximum);
        if (beforeValue + afterValue <= maximum) return (beforeValue, afterValue);
        // Shares the room in proportion when the edges overlap: target 10 gives a maximum of 8,
        // and edges of 6 and 6 become round(6/12*8) = 4 and 8 - 4 = 4. The sum is above the
        // maximum here, so it is never 0.
        beforeValue = (int)Math.Round(
            beforeValue / (double)(beforeValue + afterValue) * maximum);
        return (beforeValue, maximum - beforeValue);
    }

    private static bool TryApplyTrim(MediaItem source, MediaItem target)
    {
        // Source segments take priority over the source's trim. Each segment is clamped to the
        // target's length. Segments shorter than 50 ms after clamping are dropped, including ones
        // that start past the target's end.
        if (source.Segments.Count > 0)
        {
            if (target.Duration <= TimeSpan.Zero) return false;
            var segments = source.Segments.Select(segment => new MediaSegment
            {
                Name = segment.Name,
                Start = ClampTime(segment.Start, target.Duration) ?? TimeSpan.Zero,
                End = ClampTime(segment.End, target.Duration) ?? target.Duration
            }).Where(segment => segment.Duration >= TimeSpan.FromMilliseconds(50)).ToArray();
            if (segments.Length == 0) return false;
            // Segments replace any trim, so both trim ends are cleared.
            target.TrimStart = target.TrimEnd = null;
            target.Segments.Clear();
            foreach (var segment in segments) target.Segments.Add(segment);
            return true;
        }

        // A source with no trim and no segments clears the target's cut even when the target's
        // duration is unknown.
        if (source.TrimStart is null && source.TrimEnd is null)
        {
            target.TrimStart = target.TrimEnd = null;
            target.Segments.Clear();
            return true;
        }
        // Example: a 10 s to 60 s trim on a 40 s target becomes 10 s to 40 s. A 50 s start on that
        // target clamps to 40 s, equal to the end, so the trim fails.
        if (target.Duration <= TimeSpan.Zero) return false;
        var start = ClampTime(source.TrimStart, target.Duration) ?? TimeSpan.Zero;
        var end = ClampTime(source.TrimEnd, target.Duration) ?? target.Duration;
        if (end <= start) return false;
        // A bound that lands on the start or end of the media is stored as null, meaning that side
        // is not cut.
        target.TrimStart = start > TimeSpan.Zero ? start : null;
        target.TrimEnd = end < target.Duration ? end : null;
        target.Segments.Clear();
        return true;
    }

    /// <summary>
    /// Null stays null. With a duration of zero or less, only negatives are raised to zero and
    /// there is no upper bound. Otherwise the ticks are clamped into the range from 0 to the
    /// duration.
    /// </summary>
    private static TimeSpan? ClampTime(TimeSpan? value, TimeSpan duration) => value is null ? null
        : duration <= TimeSpan.Zero ? value < TimeSpan.Zero ? TimeSpan.Zero : value
        : TimeSpan.FromTicks(Math.Clamp(value.Value.Ticks, 0, duration.Ticks));

    private static void ReplaceTracks(
        List<MediaTrackMetadata> target, List<MediaTrackMetadata> source)
    {
        // The caller has checked that the counts match. Each entry becomes a copy of the source
        // entry at the same index, but keeps the target's own codec.
        for (var index = 0; index < target.Count; index++)
            target[index] = source[index] with { Codec = target[index].Codec };
    }

    /// <summary>
    /// Null gives null; otherwise each listed property is copied into a new options object.
    /// </summary>
    private static JobConversionOptions? Clone(JobConversionOptions? source) => source is null ? null : new()
    {
        PresetId = source.PresetId, OutputDirectory = source.OutputDirectory,
        Resolution = source.Resolution, FrameRate = source.FrameRate,
        Quality = source.Quality, AudioBitrate = source.AudioBitrate,
        UseHardwareAcceleration = source.UseHardwareAcceleration,
        PreferredHardwareEncoder = source.PreferredHardwareEncoder,
        TargetSizeTolerancePercent = source.TargetSizeTolerancePercent,
        TargetSizeMaximumAttempts = source.TargetSizeMaximumAttempts,
        PreserveMetadata = source.PreserveMetadata,
        PreserveAllTracks = source.PreserveAllTracks,
        HdrHandling = source.HdrHandling, RateMode = source.RateMode,
        VideoBitrateKbps = source.VideoBitrateKbps, TargetSizeMb = source.TargetSizeMb,
        TwoPass = source.TwoPass,
        EncodingOptions = source.EncodingOptions
    };
}

/// <summary>Number changed and intentionally skipped by dependency-safe batch editing.</summary>
public sealed record BatchEditResult(
    int ChangedItems, int SkippedVideoSettings, int SkippedTrackSelections,
    int SkippedTrimSettings = 0);
