/*
 * Chooses which video and audio entries of an OnlineMediaInfo to use and what container results,
 * given optional height, frame rate, codec and container choices. SelectVideo filters Formats by
 * those choices and by codec support for the container. SelectAudio takes that video result and
 * reuses its audio when it is muxed, or else looks for a separate audio-only entry.
 * EffectiveContainer names the container once both are known. All container and codec strings pass
 * through NormalizeContainer and NormalizeCodec, so "avc1.640028" and "h264" compare equal and
 * "auto" means no constraint; among several matches, the last in Formats order wins.
 */
using System;
using System.Linq;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Picks stream identities for the selected container and codecs.</summary>
internal static class OnlineSourceSelection
{
    internal static OnlineFormatInfo? SelectVideo(OnlineMediaInfo info, int? height, double? fps, string? codec, string? container)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Anything but mp4, webm, mkv or a no-preference word throws ArgumentException before any
        // format is examined.
        var output = NormalizeContainer(container);
        var requestedCodec = NormalizeCodec(codec);
        // An absent filter matches everything. Frame rates compare within 0.000001, so 29.97
        // matches a 29.97 stream but not 30. A muxed entry must also carry audio the container
        // accepts.
        return info.Formats.LastOrDefault(format => format.HasVideo
            && (!height.HasValue || format.Height == height)
            && (!fps.HasValue || (format.Fps is { } streamFps && Math.Abs(streamFps - fps.Value) < 0.000001))
            && (requestedCodec is null || NormalizeCodec(format.VideoCodec) == requestedCodec)
            && VideoFitsContainer(format, output)
            && (!format.HasAudio || AudioFitsContainer(format, output)));
    }

    internal static OnlineFormatInfo? SelectAudio(OnlineMediaInfo info, OnlineFormatInfo? video, bool audioOnly, string? requestedAudioId, string? container)
    {
        ArgumentNullException.ThrowIfNull(info);
        var output = audioOnly ? null : NormalizeContainer(container);
        // The muxed branch returns the video entry or null and never looks for a separate track,
        // so a requested ID other than the video's FormatId yields null.
        if (!audioOnly && video?.HasAudio == true)
        {
            // A muxed source has exactly one audio identity.
            return (string.IsNullOrWhiteSpace(requestedAudioId) || requestedAudioId.Trim() == video.FormatId) && AudioFitsContainer(video, output)
                ? video
                : null;
        }

        if (!string.IsNullOrWhiteSpace(requestedAudioId))
        {
            return info.Formats.LastOrDefault(format => format.FormatId == requestedAudioId.Trim()
                && format.HasAudio
                && (audioOnly || !format.HasVideo)
                && AudioFitsContainer(format, output));
        }

        var selected = info.Formats.LastOrDefault(format => format.HasAudio && !format.HasVideo && AudioFitsContainer(format, output));
        // Audio-only output falls back to any entry with audio, muxed or not; video output gets
        // null instead.
        return selected ?? (audioOnly ? info.Formats.LastOrDefault(format => format.HasAudio) : null);
    }

    internal static string? EffectiveContainer(OnlineFormatInfo? video, OnlineFormatInfo? audio, string? requested)
    {
        if (video is null) return null;
        var explicitContainer = NormalizeContainer(requested);
        if (explicitContainer is not null) return explicitContainer;
        var effectiveAudio = video.HasAudio ? video : audio;
        var extension = video.Extension.Trim().ToLowerInvariant();
        // An mp4 source with avc1 video and mp4a audio stays mp4; one carrying vp9 video becomes
        // mkv, as does any other extension that fails both checks.
        if ((extension is "mp4" or "m4v") && VideoFitsContainer(video, "mp4") && (effectiveAudio is null || AudioFitsContainer(effectiveAudio, "mp4"))) return "mp4";
        if (extension == "webm" && VideoFitsContainer(video, "webm") && (effectiveAudio is null || AudioFitsContainer(effectiveAudio, "webm"))) return "webm";
        return "mkv"; // Never remux incompatible source codecs into a too-narrow user container.
    }

    private static bool VideoFitsContainer(OnlineFormatInfo format, string? container) => container switch
    {
        "mp4" => NormalizeCodec(format.VideoCodec) is "h264" or "hevc" or "av1",
        "webm" => NormalizeCodec(format.VideoCodec) is "vp8" or "vp9" or "av1",
        _ => true,
    };

    private static bool AudioFitsContainer(OnlineFormatInfo format, string? container) => container switch
    {
        "mp4" => NormalizeCodec(format.AudioCodec) == "aac",
        "webm" => NormalizeCodec(format.AudioCodec) is "opus" or "vorbis",
        _ => true,
    };

    private static string? NormalizeContainer(string? value)
    {
        value = value?.Trim().ToLowerInvariant();
        if (value is null or "" or "auto" or "automatic" or "source" or "original") return null;
        if (value is "mp4" or "webm" or "mkv") return value;
        throw new ArgumentException("Choose an MP4, WebM, MKV or original container.", nameof(value));
    }

    private static string? NormalizeCodec(string? value)
    {
        value = value?.Trim().ToLowerInvariant();
        if (value is null or "" or "auto" or "automatic" or "source" or "original") return null;
        if (value.StartsWith("avc1", StringComparison.Ordinal) || value is "avc" or "h264" or "h.264") return "h264";
        if (value.StartsWith("hev1", StringComparison.Ordinal) || value.StartsWith("hvc1", StringComparison.Ordinal) || value is "hevc" or "h265" or "h.265") return "hevc";
        if (value.StartsWith("av01", StringComparison.Ordinal) || value == "av1") return "av1";
        if (value.StartsWith("vp09", StringComparison.Ordinal) || value == "vp9") return "vp9";
        if (value.StartsWith("vp08", StringComparison.Ordinal) || value == "vp8") return "vp8";
        // These tags are tested before the generic mp4a prefix below, which would otherwise report
        // them as aac.
        if (value is "mp4a.69" or "mp4a.6b") return "mp3";
        if (value.StartsWith("mp4a", StringComparison.Ordinal) || value == "aac") return "aac";
        // Unrecognised codecs come back trimmed and lowercased, so "Opus" still matches the webm
        // audio check.
        return value;
    }
}
