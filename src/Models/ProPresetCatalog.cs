/*
 * Builds the fixed catalog of conversion presets, groups their ids into named format families, and
 * derives encoder option defaults for a single preset. All is filled once, on first use of the
 * class: CreateProfiles adds the presets listed here plus ProDevicePresetCatalog.All, then passes
 * each one through ApplyReferencePresetFacts, which overlays names, bitrates and frame rates from
 * the ¦-separated table in ReferencePresetFacts. CreateEncodingDefaults handles one preset at a
 * time. For ids starting with "pro-" it takes the device catalog's options when there are any, and
 * otherwise computes options from the preset's id, extension, encoders and rate mode. Either way
 * it finishes in ApplyReferenceEncodingDefaults, which overlays profile, audio and GOP values from
 * the same table. For every id the table lists, the table therefore has the final say over both
 * the preset record and its encoding options.
 */
namespace FreeVideoConverter.Models;

public static class ProPresetCatalog
{
    /// <summary>
    /// Seventeen preset ids, in display order. They are plain strings that nothing in this class
    /// checks against All, so renaming an id in CreateProfiles means updating it here as well.
    /// </summary>
    public static IReadOnlyList<string> PopularPresetIds { get; } =
    [
        "pro-mp4-default", "pro-mp3-default", "pro-avi-default", "pro-mp4-h264-720", "pro-hevc-1080",
        "pro-mov-default", "pro-iphone-x", "pro-android-720", "pro-wmv-default", "pro-mpeg2-default",
        "pro-dvd-ntsc-high", "pro-dvd-pal-high", "pro-m4a-default", "pro-mkv-default", "pro-flv-default",
        "pro-mp4-h264-2160", "pro-image-jpg"
    ];

    /// <summary>
    /// Static initializers run in textual order, so this one runs before Families. CreateProfiles
    /// reads ReferencePresetFacts.ById and ProDevicePresetCatalog.All. A malformed table row, or a
    /// throw from either of them, therefore surfaces as a TypeInitializationException on the first
    /// use of this class.
    /// </summary>
    public static IReadOnlyList<ConversionPreset> All { get; } = CreateProfiles();

    /// <summary>
    /// Each family pairs four strings with an ordered list of preset ids. In the families written
    /// here the fourth string is "Video", "Audio" or "Images". Families refer to presets by id
    /// only, and one id can sit in several families: "pro-mp4-h264-2160" appears in both MP4 and 4K
    /// Ultra HD, and "pro-html5-ogv" in both HTML5 Video and OGV. The families from
    /// ProDevicePresetCatalog are spread in after AV1, so they come between the video families and
    /// the audio ones.
    /// </summary>
    public static IReadOnlyList<ProFormatFamily> Families { get; } =
    [
        new("MP4", "MP4", "film", "Video",
        [
            "pro-mp4-mpeg4","pro-upscale-mp4-1080","pro-upscale-mp4-720","pro-mp4-h264-2160",
            "pro-mp4-h264-1440","pro-mp4-h264-1080","pro-mp4-h264-720","pro-mp4-h264-480","pro-mp4-vbr","pro-mp4-original"
        ]),
        new("AVI", "AVI", "file-video-camera", "Video",
        [
            "pro-upscale-avi-1080","pro-upscale-avi-720","pro-avi-1080","pro-avi-720",
            "pro-avi-480","pro-avi-360","pro-avi-mpeg4","pro-avi-vbr","pro-avi-original"
        ]),
        new("WMV", "WMV", "monitor-play", "Video",
            ["pro-wmv-1080","pro-wmv-720","pro-asf-original","pro-wmv-original","pro-powerpoint"]),
        new("MOV", "MOV", "clapperboard", "Video",
            ["pro-upscale-mov-1080","pro-mov-1080","pro-mov-vbr","pro-mov-original"]),
        new("DVD-Compatible Video", "DVD", "disc-3", "Video",
            ["pro-dvd-ntsc-high","pro-dvd-ntsc-medium","pro-dvd-ntsc-low","pro-dvd-pal-high","pro-dvd-pal-medium","pro-dvd-pal-low"]),
        new("HEVC (H.265)", "HEVC", "cpu", "Video",
        [
            "pro-hevc-2160","pro-hevc-1440","pro-hevc-1080","pro-hevc-720","pro-hevc-original","pro-mkv-hevc-original"
        ]),
        new("4K Ultra HD", "4K", "monitor-play", "Video",
        [
            "pro-mp4-h264-2160","pro-mp4-h264-1440","pro-hevc-2160","pro-mkv-hevc-2160","pro-webm-2160"
        ]),
        new("HD/Full HD", "HD", "film", "Video",
        [
            "pro-mp4-h264-1080","pro-mp4-h264-720","pro-hevc-1080","pro-hevc-720","pro-mpeg2-1080","pro-mpeg2-720","pro-wmv-1080","pro-wmv-720","pro-mkv-1080","pro-mkv-720"
        ]),
        new("MPG", "MPEG", "film", "Video",
            ["pro-mpeg1-original","pro-mpeg2-original","pro-mpeg2-1080","pro-mpeg2-720","pro-vcd-ntsc","pro-vcd-pal","pro-svcd-ntsc","pro-svcd-pal"]),
        new("FLV (Flash Video)", "FLV", "file-video-camera", "Video",
            ["pro-flv-original","pro-flv-480","pro-flv-288","pro-flv-240"]),
        new("MKV", "MKV", "layers", "Video",
            ["pro-upscale-mkv-1080","pro-upscale-mkv-720","pro-mkv-1080","pro-mkv-720","pro-mkv-vbr","pro-mkv-original","remux-mkv"]),
        new("Online Video", "WEB", "globe", "Video",
        [
            "pro-vkontakte-480","pro-vimeo-1080","pro-vimeo-720","pro-vimeo-480","pro-youtube-1440",
            "pro-youtube-2160","pro-youtube-1080","pro-youtube-720","pro-youtube-480","pro-youtube-360","web-vimeo-4k"
        ]),
        new("Upscale to HD", "HD", "monitor-play", "Video",
            ["pro-upscale-avi-720","pro-upscale-avi-1080","pro-upscale-mp4-720","pro-upscale-mp4-1080","pro-upscale-mov-1080","pro-upscale-mpeg2-720","pro-upscale-mpeg2-1080","pro-upscale-mkv-720","pro-upscale-mkv-1080"]),
        new("3GP, 3G2", "3GP", "smartphone", "Video",
            ["pro-3gp-352","pro-3gp-176","pro-3g2-352","pro-3g2-176"]),
        new("HTML5 Video", "HTML5", "globe", "Video",
            ["pro-html5-mp4","pro-html5-webm","pro-html5-ogv","web-html5-1080p"]),
        new("M2TS (MPEG2-TS)", "M2TS", "film", "Video",
            ["pro-m2ts-1080","pro-m2ts-720","pro-m2ts-original","pro-m2ts-mpeg2-1080","pro-m2ts-mpeg2-720"]),
        new("M4V", "M4V", "film", "Video", ["pro-m4v-original"]),
        new("MXF", "MXF", "film", "Video", ["pro-mxf-h264-original","pro-mxf-50"]),
        new("WebM", "WEBM", "globe", "Video",
            ["pro-webm-2160","pro-webm-1080","pro-webm-720","pro-webm-480","pro-webm-original","webm-vp9"]),
        new("SWF", "SWF", "file-video-camera", "Video", ["pro-swf-1080","pro-swf-720","pro-swf-360","pro-swf-original","swf"]),
        new("OGV", "OGV", "globe", "Video", ["pro-ogv-1080","pro-ogv-720","pro-html5-ogv","pro-ogv-original"]),
        new("Web-Compatible Video", "WEB", "globe", "Video",
            ["pro-web-mp4-360","pro-html5-mp4","pro-web-flv-360","pro-web-flv-480","pro-web-swf-360","pro-web-webm-360","pro-html5-webm"]),
        new("General Video", "VIDEO", "film", "Video",
            ["pro-avi-default","pro-flv-default","pro-m2ts-default","pro-mkv-default","pro-mov-default","pro-mp4-default","pro-mpeg2-default","pro-wmv-default","pro-webm-default","pro-m4v-original","pro-mxf-h264-original","pro-asf-original"]),
        new("AV1", "AV1", "cpu", "Video", ["mp4-av1","general-av1-8k-source","hardware-av1-nvenc"]),
        .. ProDevicePresetCatalog.Families,
        new("MP3", "MP3", "music", "Audio", ["pro-mp3-original","pro-mp3-320","pro-mp3-256","pro-mp3-192","pro-mp3-128"]),
        new("Audio for Apple", "APPLE", "apple", "Audio", ["pro-m4a-default","pro-m4r-default","pro-m4b-default","pro-m4r-ringtone-default","pro-m4a-lossless-default","audio-alac"]),
        new("WAV", "WAV", "audio-waveform", "Audio", ["pro-wav-default","wav","audio-wav24"]),
        new("WMA", "WMA", "music-2", "Audio", ["pro-wma-original","pro-wma-320","pro-wma-256","pro-wma-192","pro-wma-128"]),
        new("FLAC", "FLAC", "audio-lines", "Audio", ["pro-flac-default","flac"]),
        new("AAC", "AAC", "music-2", "Audio", ["pro-aac-original","pro-aac-320","pro-aac-256","pro-aac-192","pro-aac-128"]),
        new("AC3", "AC3", "audio-lines", "Audio", ["pro-ac3-default","audio-ac3"]),
        new("MKA", "MKA", "audio-lines", "Audio", ["pro-mka-default"]),
        new("OGG", "OGG", "audio-lines", "Audio", ["pro-ogg-default","ogg"]),
        new("AIFF", "AIFF", "audio-waveform", "Audio", ["pro-aiff-default"]),
        new("AU", "AU", "audio-waveform", "Audio", ["pro-au-default"]),
        new("F4A", "F4A", "music-2", "Audio", ["pro-f4a-default"]),
        new("General Audio", "AUDIO", "music", "Audio", ["pro-wma-default","pro-wav-default","pro-ogg-default","pro-m4a-default","pro-mp3-default","pro-flac-default","pro-aac-default"]),
        new("Opus", "OPUS", "audio-lines", "Audio", ["audio-opus"]),
        new("JPG", "JPG", "image", "Images", ["pro-image-jpg"]),
        new("GIF", "GIF", "image-play", "Images",
            ["pro-gif-large","pro-gif-medium","pro-gif-small","pro-gif-avatar-large","pro-gif-avatar-medium","pro-gif-avatar-small","gif"]),
        new("PNG", "PNG", "image", "Images", ["pro-image-png"]),
        new("BMP", "BMP", "image", "Images", ["pro-image-bmp"]),
        new("TIFF", "TIFF", "image", "Images", ["pro-image-tiff"]),
        new("Social Networking", "PHOTO", "image", "Images", ["pro-image-tumblr-jpg","pro-image-social-jpg"])
    ];

    /// <summary>
    /// Ids without the "pro-" prefix get a default-constructed ProEncodingOptions and never touch
    /// the reference table. For other ids there are two routes. If the device catalog supplies
    /// options, those are used; otherwise the rules below derive each option from the preset. Both
    /// routes end in ApplyReferenceEncodingDefaults, which can still replace profile, sample rate,
    /// channels, automatic video bitrate and the GOP fields.
    /// </summary>
    public static ProEncodingOptions CreateEncodingDefaults(ConversionPreset preset)
    {
        // The comparison is ordinal, so the prefix must be exactly lowercase "pro-". An id such as
        // "Pro-mp4-default" would get the empty defaults.
        if (!preset.Id.StartsWith("pro-", StringComparison.Ordinal))
        {
            return new();
        }

        // The device catalog is consulted before any of the rules below. A preset it answers for
        // therefore gets none of the legacy, MXF, GIF, image or profile handling computed here;
        // only the table overlay still applies.
        var deviceDefaults = ProDevicePresetCatalog.EncodingDefaultsFor(preset.Id);
        if (deviceDefaults is not null)
        {
            return ApplyReferenceEncodingDefaults(preset, deviceDefaults);
        }

        // Disc-style output is matched by id prefix, not by category. The SWF and 3GP presets are
        // created with category "Legacy" but do not count as legacy here. A legacy preset gets no
        // automatic video or audio bitrate, a 44100 Hz sample rate and two audio channels.
        var legacy = preset.Id.StartsWith("pro-dvd-", StringComparison.Ordinal)
            || preset.Id.StartsWith("pro-vcd-", StringComparison.Ordinal)
            || preset.Id.StartsWith("pro-svcd-", StringComparison.Ordinal);
        // This extension test is case-sensitive, unlike the GIF test below. Both MXF presets are
        // created with a lowercase ".mxf". The only effect of mxf is the 48000 Hz sample rate
        // chosen below.
        var mxf = preset.Extension == ".mxf";
        // Still images are kept out of both variable bitrate and automatic video bitrate, even
        // though the image presets use EncodingRateMode.Quality.
        var still = IsStillImageOutput(preset);
        var gif = preset.Extension.Equals(".gif", StringComparison.OrdinalIgnoreCase);
        // compatibleHigh is used only for AudioChannels below, where it forces two channels.
        var compatibleHigh = preset.Id == "pro-iphone-x" || preset.Id.StartsWith("pro-android-", StringComparison.Ordinal);
        // Audio profiles with a fixed bitrate, such as "pro-mp3-192", are marked here. Because
        // of this, AutoAudioBitrate below is false for them, and only "-default" and "-original"
        // audio ids can get automatic audio bitrate.
        var fixedBitrateAudio = !preset.SupportsVideo && !preset.Id.EndsWith("-default", StringComparison.Ordinal) &&
                                !preset.Id.EndsWith("-original", StringComparison.Ordinal);
        // Among the presets CreateProfiles writes out itself, the video ones created with
        // EncodingRateMode.Quality are the four "-vbr" ids for MP4, AVI, MOV and MKV. Images and
        // GIFs use Quality too, but the still and gif tests exclude them. A match sets BitrateType
        // to "Variable" and also turns automatic video bitrate off.
        var variableOutput = preset.SupportsVideo && preset.DefaultRateMode == EncodingRateMode.Quality && !still && !gif;
        // Automatic video bitrate starts as true only for video that passes every test: not legacy
        // disc output, not an image or GIF, not remux, not variable-rate, and not one of the two
        // ids excluded by name. Example: "pro-mp4-h264-720" passes all of them and gets true,
        // while "pro-dvd-pal-low" fails the legacy test and gets false. The table can still
        // override the result, as it sets "pro-ogv-1080" to false.
        var autoVideo = preset.SupportsVideo && !legacy && preset.Id != "pro-mxf-50" && !still && !gif
            && !preset.IsRemux && !variableOutput && preset.Id != "pro-powerpoint";
        // The "&&" binds to the whole "is ... or ..." pattern. The encoder must be in the list and
        // the preset must be neither legacy nor fixed-bitrate audio.
        var autoAudioBitrate = preset.AudioEncoder is "aac" or "ac3" or "mp2" or "libmp3lame"
            or "wmav2" or "libopus" or "libvorbis" && !legacy && !fixedBitrateAudio;
        // DefaultResolution is either "WxH" or "Same as source". "Same as source" splits into a
        // single part, so high is false. Example: "1920x1080" gives height 1080 and high is true;
        // "1280x720" gives false. A non-numeric height also gives false instead of throwing.
        var resolutionParts = preset.DefaultResolution.Split('x');
        var high = resolutionParts.Length == 2 && int.TryParse(resolutionParts[1], out var height) && height >= 1080;
        // For H.264, the phone ids matched here and two ids named explicitly get "baseline". Other
        // H.264 presets get "high" when the height is at least 1080 and "main" below that. H.265
        // gets "main", and every other encoder gets "Auto". Example: "pro-mp4-h264-1440" gives
        // "high" and "pro-mp4-original" ("Same as source") gives "main". "pro-mp4-mpeg4" gives
        // "Auto", which its table row later turns into "advanced_simple".
        var profile = preset.VideoEncoder switch
        {
            "libx264" => preset.Id.StartsWith("pro-android-", StringComparison.Ordinal) || preset.Id is "pro-avi-360" or "pro-mxf-h264-original" ? "baseline" : high ? "high" : "main",
            "libx265" => "main",
            _ => "Auto"
        };
        // Speed is "faster" and Tune is "film" only for the x264/x265 cases named. Sample rate:
        // 44100 for legacy or .swf output, 48000 for .mxf, otherwise 0. Channels: 2 for legacy,
        // the compatibleHigh ids, the 50 Mbps MXF id and the ringtone id, otherwise 0. Non-avatar
        // GIFs are cropped and everything else is letterboxed, so "pro-gif-large" gets "Crop" and
        // "pro-gif-avatar-small" gets "LetterBox". The two social-image ids get "UpToSize" with a
        // 1920x1280 bound; the others get "Original" with 1920x1080.
        return ApplyReferenceEncodingDefaults(preset,
            new ProEncodingOptions
            {
                BitrateType = variableOutput ? "Variable" : "Constant",
                AutoVideoBitrate = autoVideo,
                AutoAudioBitrate = autoAudioBitrate,
                Profile = profile,
                Speed = preset.VideoEncoder is "libx264" or "libx265" ? "faster" : "Auto",
                Tune = preset.VideoEncoder == "libx264" ? "film" : "Auto",
                AudioSampleRate = legacy || preset.Extension == ".swf" ? 44100 : mxf ? 48000 : 0,
                AudioChannels = legacy || compatibleHigh || preset.Id is "pro-mxf-50" or "pro-m4r-ringtone-default" ? 2 : 0,
                ResizeMethod = gif && !preset.Id.Contains("avatar", StringComparison.Ordinal) ? "Crop" : "LetterBox",
                FrameSizeMode = preset.Id is "pro-image-social-jpg" or "pro-image-tumblr-jpg" ? "UpToSize" : "Original",
                Width = 1920,
                Height = preset.Id is "pro-image-social-jpg" or "pro-image-tumblr-jpg" ? 1280 : 1080
            });
    }

    /// <summary>
    /// The extension is lowered first, so the check ignores case. ".gif" does not count as a still
    /// image, which is why GIF is tested separately wherever stills are. Besides the four
    /// extensions CreateProfiles uses (.jpg, .png, .bmp, .tiff), the check also accepts .jpeg, .tif
    /// and .webp.
    /// </summary>
    public static bool IsStillImageOutput(ConversionPreset preset) =>
        preset.Extension.ToLowerInvariant() is ".jpg" or ".png" or ".bmp" or ".tif" or ".jpeg" or ".tiff" or ".webp";

    /// <summary>
    /// The list is filled in a fixed order that All keeps: general video defaults and a few audio
    /// defaults, then container and resolution variants, production, disc, device, web and mobile
    /// presets, then audio, images and GIFs, and last ProDevicePresetCatalog.All. Nothing removes
    /// duplicates, so adding an id twice yields two presets with the same Id. Every entry then
    /// passes through ApplyReferencePresetFacts, so the numbers written here are only starting
    /// values for ids the table lists.
    /// </summary>
    private static IReadOnlyList<ConversionPreset> CreateProfiles()
    {
        // This list is captured by the local functions Add and Audio at the end of the method.
        // Each call to them appends to it in the order the calls are made.
        var profiles = new List<ConversionPreset>();
        // After id and name, Add takes: extension, video encoder, resolution, audio encoder, audio
        // bitrate, video bitrate, rate mode, quality, frame rate and category. Here 192 is the
        // audio bitrate and 1028 the video bitrate in kbps. The table row for this id holds the
        // same two values.
        Add("pro-mp4-default", "MP4", ".mp4", "libx264", "Same as source", "aac", 192, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-avi-default", "AVI", ".avi", "libx264", "Same as source", "aac", 256, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-mov-default", "MOV", ".mov", "libx264", "Same as source", "aac", 256, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-mkv-default", "MKV", ".mkv", "libx264", "Same as source", "aac", 256, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-flv-default", "FLV", ".flv", "libx264", "Same as source", "aac", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-wmv-default", "WMV", ".wmv", "wmv2", "Same as source", "wmav2", 192, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-mpeg2-default", "MPEG-2", ".mpg", "mpeg2video", "Same as source", "mp2", 192, 4000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        // Audio takes id, name, extension, audio encoder and audio bitrate. Because these ids end
        // in "-default", CreateEncodingDefaults does not treat them as fixed-bitrate audio.
        Audio("pro-mp3-default", "MP3", ".mp3", "libmp3lame", 320);
        Audio("pro-m4a-default", "M4A", ".m4a", "aac", 128);
        Audio("pro-m4r-default", "M4R", ".m4r", "aac", 128);
        // This id and "pro-m4r-default" share extension, encoder and bitrate. This one gets two
        // forced channels in CreateEncodingDefaults. Its table row has an empty name, so the name
        // written here survives the overlay.
        Audio("pro-m4r-ringtone-default", "Ringtone for iPhone", ".m4r", "aac", 128);
        Audio("pro-m4b-default", "M4B", ".m4b", "aac", 192);
        Audio("pro-mka-default", "MKA", ".mka", "aac", 256);

        // The table renames this id "MP4 H.264 - Original Size CBR". ApplyReferencePresetFacts
        // then rebuilds the description around the new name and appends both the old and the new
        // name to the search terms.
        Add("pro-mp4-original", "MP4 H.264 - Original Size", ".mp4", "libx264", "Same as source", "aac", 192, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        // One of the four presets that CreateEncodingDefaults treats as variable output: Quality
        // mode, quality 14 instead of 22. Its table row leaves video kbps empty, so the 4000
        // written here is kept.
        Add("pro-mp4-vbr", "MP4 H.264 - Original Size VBR", ".mp4", "libx264", "Same as source", "aac", 192, 4000, EncodingRateMode.Quality, 14, "Same as source", "General");
        Add("pro-mp4-mpeg4", "MP4 MPEG-4 - Original Size", ".mp4", "mpeg4", "Same as source", "aac", 192, 1691, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        // Each tuple gives the id suffix, the width and height that form the resolution, the
        // label, and the video kbps. Example: ("720", 1280, 720, "HD 720p", 5842) gives
        // "pro-mp4-h264-720", named "MP4 H.264 - HD 720p", at "1280x720" and 5842 kbps.
        foreach (var (suffix, width, height, label, bitrate) in new[] { ("480", 640, 480, "640x480", 2254), ("720", 1280, 720, "HD 720p", 5842),
                     ("1080", 1920, 1080, "Full HD 1080p", 9000), ("1440", 2560, 1440, "2K 1440p", 5842), ("2160", 3840, 2160, "4K Ultra HD", 5842) })
        {
            Add($"pro-mp4-h264-{suffix}", $"MP4 H.264 - {label}", ".mp4", "libx264", $"{width}x{height}", "aac", 192, bitrate, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        }

        // The HEVC presets use quality 25 rather than 22, and CreateEncodingDefaults gives libx265
        // the "main" profile.
        Add("pro-hevc-original", "MP4 HEVC - Original Size", ".mp4", "libx265", "Same as source", "aac", 192, 1028, EncodingRateMode.AverageBitrate, 25, "Same as source", "General");
        // Four HEVC sizes with 256 kbps audio. Example: the "2160" tuple gives "pro-hevc-2160" at
        // "3840x2160" and 15000 kbps. The table rows for these ids also set a 44100 Hz sample
        // rate.
        foreach (var (suffix, width, height, label, bitrate) in new[] { ("720", 1280, 720, "HD 720p", 3500), ("1080", 1920, 1080, "Full HD 1080p", 6000),
                     ("1440", 2560, 1440, "2K 1440p", 6000), ("2160", 3840, 2160, "4K Ultra HD", 15000) })
        {
            Add($"pro-hevc-{suffix}", $"MP4 HEVC - {label}", ".mp4", "libx265", $"{width}x{height}", "aac", 256, bitrate, EncodingRateMode.AverageBitrate, 25, "Same as source", "General");
        }

        // Three containers times four variants give twelve presets: original size, VBR (Quality
        // mode), 720p and 1080p.
        foreach (var (key, label, ext, video, audio, bitrate) in new[] { ("avi", "AVI H.264", ".avi", "libx264", "aac", 256), ("mov", "MOV", ".mov", "libx264", "aac", 256), ("mkv", "MKV", ".mkv", "libx264", "aac", 256) })
        {
            Add($"pro-{key}-original", $"{label} - Original Size", ext, video, "Same as source", audio, bitrate, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
            Add($"pro-{key}-vbr", $"{label} - Original Size VBR", ext, video, "Same as source", audio, bitrate, 4000, EncodingRateMode.Quality, 14, "Same as source", "General");
            Add($"pro-{key}-720", $"{label} - HD 720p", ext, video, "1280x720", audio, bitrate, 5842, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
            // MOV at 1080p gets 2000 kbps and the other two containers 9000. The table rows for
            // these ids hold the same numbers.
            Add($"pro-{key}-1080", $"{label} - Full HD 1080p", ext, video, "1920x1080", audio, bitrate, key == "mov" ? 2000 : 9000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        }

        Add("pro-avi-mpeg4", "AVI MPEG-4 - Original Size", ".avi", "mpeg4", "Same as source", "aac", 256, 1691, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-avi-480", "AVI - 480p", ".avi", "libx264", "848x480", "aac", 256, 2948, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        // CreateEncodingDefaults names this id explicitly so that it gets the "baseline" H.264
        // profile; its table row also says "baseline".
        Add("pro-avi-360", "AVI - 360p", ".avi", "libx264", "640x360", "aac", 256, 1690, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-mkv-hevc-original", "MKV HEVC - Original Size", ".mkv", "libx265", "Same as source", "aac", 256, 3500, EncodingRateMode.AverageBitrate, 25, "Same as source", "General");
        Add("pro-mkv-hevc-2160", "MKV HEVC - 4K Ultra HD", ".mkv", "libx265", "3840x2160", "aac", 256, 3500, EncodingRateMode.AverageBitrate, 25, "Same as source", "General");
        // Five containers times two heights, minus the MOV 720 case skipped below, give nine
        // presets, the same nine ids as the "Upscale to HD" family. Audio starts at 192 kbps for
        // all of them. The table then raises some values: "pro-upscale-mpeg2-1080" is created at
        // 10000/192 kbps and leaves with 16100/384.
        foreach (var (key, label, ext, video, audio) in new[] { ("avi", "AVI", ".avi", "libx264", "aac"), ("mp4", "MP4 H.264", ".mp4", "libx264", "aac"), ("mov", "MOV", ".mov", "libx264", "aac"), ("mpeg2", "MPEG-2", ".mpg", "mpeg2video", "mp2"), ("mkv", "MKV", ".mkv", "libx264", "aac") })
        {
            foreach (var (height, width) in new[] { (720, 1280), (1080, 1920) })
            {
                // MOV gets only a 1080 upscale preset; there is no "pro-upscale-mov-720".
                if (key == "mov" && height == 720) continue;
                // The label picks "HD 720p" or "Full HD 1080p" from the height, and the video kbps
                // is 6000 or 10000 to match. Example: key "mkv" at height 1080 gives
                // "pro-upscale-mkv-1080", named "MKV - Scale up to Full HD 1080p", at "1920x1080"
                // and 10000 kbps.
                Add($"pro-upscale-{key}-{height}", $"{label} - Scale up to {(height == 720 ? "HD 720p" : "Full HD 1080p")}", ext, video, $"{width}x{height}", audio, 192, height == 720 ? 6000 : 10000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
            }
        }

        // Six containers times three sizes give eighteen presets, all with 192 kbps audio and
        // 4000/5000/8000 kbps video for original, 720p and 1080p.
        foreach (var (key, ext, video, audio) in new[] { ("wmv", ".wmv", "wmv2", "wmav2"), ("mpeg2", ".mpg", "mpeg2video", "mp2"), ("flv", ".flv", "libx264", "aac"), ("webm", ".webm", "libvpx", "libvorbis"), ("ogv", ".ogv", "libtheora", "libvorbis"), ("m2ts", ".m2ts", "libx264", "ac3") })
        {
            // Keys without a special case are simply upper-cased, so "m2ts" becomes "M2TS" and
            // "ogv" becomes "OGV".
            var name = key switch
            {
                "mpeg2" => "MPEG-2",
                "webm" => "WebM",
                _ => key.ToUpperInvariant()
            };
            Add($"pro-{key}-original", $"{name} - Original Size", ext, video, "Same as source", audio, 192, 4000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
            Add($"pro-{key}-720", $"{name} - HD 720p", ext, video, "1280x720", audio, 192, 5000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
            Add($"pro-{key}-1080", $"{name} - Full HD 1080p", ext, video, "1920x1080", audio, 192, 8000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        }

        // The frame rate is fixed at "25 fps". The id does not match the legacy prefixes, so
        // CreateEncodingDefaults does not treat this MPEG-1 preset as legacy.
        Add("pro-mpeg1-original", "MPEG-1 - Original Size", ".mpg", "mpeg1video", "Same as source", "mp2", 192, 2000, EncodingRateMode.AverageBitrate, 22, "25 fps", "General");
        Add("pro-asf-original", "ASF - Original Size", ".asf", "wmv2", "Same as source", "wmav2", 192, 4000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        // CreateEncodingDefaults excludes this id by name from automatic video bitrate, and its
        // table row also sets that flag to false.
        Add("pro-powerpoint", "Video for PowerPoint", ".wmv", "wmv2", "640x480", "wmav2", 192, 2048, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-flv-480", "FLV - 640x480", ".flv", "libx264", "640x480", "aac", 192, 2000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-flv-288", "FLV - 384x288", ".flv", "libx264", "384x288", "aac", 192, 1200, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-flv-240", "FLV - 320x240", ".flv", "libx264", "320x240", "aac", 192, 800, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-webm-480", "WebM - 640x480", ".webm", "libvpx", "640x480", "libvorbis", 128, 2000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-webm-2160", "WebM - 4K Ultra HD", ".webm", "libvpx-vp9", "3840x2160", "libvorbis", 128, 15000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-m4v-original", "M4V - Original Size", ".m4v", "libx264", "Same as source", "aac", 192, 4000, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        // MPEG-2 video in M2TS with mp2 audio. The table gives these two presets a GOP of 15 and 2
        // B-frames.
        Add("pro-m2ts-mpeg2-720", "M2TS MPEG-2 - HD 720p", ".m2ts", "mpeg2video", "1280x720", "mp2", 128, 14512, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-m2ts-mpeg2-1080", "M2TS MPEG-2 - Full HD 1080p", ".m2ts", "mpeg2video", "1920x1080", "mp2", 128, 19999, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");

        // Four SWF presets at 25 fps in the "Legacy" category. 1080 gets 8000 kbps, 720 gets 5000,
        // and both "original" and 360 get 1500. The table then sets different video kbps for all
        // four, and audio to 160 for original and 112 for the other three.
        foreach (var (suffix, resolution) in new[] { ("original", "Same as source"), ("360", "640x360"), ("720", "1280x720"), ("1080", "1920x1080") })
        {
            Add($"pro-swf-{suffix}", $"SWF - {(suffix == "original" ? "Original Size" : suffix == "1080" ? "Full HD 1080p" : suffix == "720" ? "HD 720p" : "640x360")}", ".swf", "flv1", resolution, "libmp3lame", 128, suffix == "1080" ? 8000 : suffix == "720" ? 5000 : 1500, EncodingRateMode.AverageBitrate, 22, "25 fps", "Legacy");
        }

        // The VCD preset takes the first size and the SVCD preset the second. Example: NTSC gives
        // "pro-vcd-ntsc" at "352x240" and "pro-svcd-ntsc" at "480x480", both at "29.97 fps", which
        // the table replaces with "30000/1001 fps".
        foreach (var (standard, size, storageSize, rate) in new[] { ("NTSC", "352x240", "480x480", "29.97 fps"), ("PAL", "352x288", "480x576", "25 fps") })
        {
            Add($"pro-vcd-{standard.ToLowerInvariant()}", $"VCD {standard}", ".mpg", "mpeg1video", size, "mp2", 224, 1150, EncodingRateMode.AverageBitrate, 22, rate, "Legacy");
            Add($"pro-svcd-{standard.ToLowerInvariant()}", $"SVCD {standard}", ".mpg", "mpeg2video", storageSize, "mp2", 224, 2415, EncodingRateMode.AverageBitrate, 22, rate, "Legacy");
        }
        // PCM audio with bitrate 0. The overlay treats pcm_ encoders as lossless, so the 0 is kept
        // whatever the table says.
        Add("pro-mxf-h264-original", "MXF", ".mxf", "libx264", "Same as source", "pcm_s16le", 0, 1028, EncodingRateMode.AverageBitrate, 22, "25 fps", "Production");
        // This id has no table row, so its 50000 kbps, 25 fps and everything
        // CreateEncodingDefaults computes for it stay as they are. That includes automatic video
        // bitrate off, 48000 Hz and two channels.
        Add("pro-mxf-50", "MXF MPEG-2 - 50 Mbps", ".mxf", "mpeg2video", "1920x1080", "pcm_s16le", 0, 50000, EncodingRateMode.AverageBitrate, 22, "25 fps", "Production");
        // Two standards times three qualities give six DVD presets at 720x480 or 720x576. Medium
        // is created at 5000 kbps and raised to 5500 by the table, which also sets GOP 15 and 2
        // B-frames for all six.
        foreach (var (standard, height, rate) in new[] { ("NTSC", 480, "29.97 fps"), ("PAL", 576, "25 fps") })
        {
            foreach (var (quality, bitrate) in new[] { ("High", 7000), ("Medium", 5000), ("Low", 3000) })
            {
                Add($"pro-dvd-{standard.ToLowerInvariant()}-{quality.ToLowerInvariant()}", $"DVD {standard} {quality} Quality", ".mpg", "mpeg2video", $"720x{height}", "mp2", 224, bitrate, EncodingRateMode.AverageBitrate, 22, rate, "Legacy");
            }
        }
        // Named explicitly in CreateEncodingDefaults through compatibleHigh, so it gets two audio
        // channels; its table row sets two as well.
        Add("pro-iphone-x", "iPhone X", ".mp4", "libx264", "Same as source", "aac", 192, 4874, EncodingRateMode.AverageBitrate, 22, "Same as source", "Devices");
        // Four phone presets whose ids match the compatibleHigh prefix, so they get the "baseline"
        // profile and two channels. The table changes some bitrates: the 2160 entry is created at
        // 20000 kbps and leaves with 9176.
        foreach (var (height, width, kbps) in new[] { (2160, 3840, 20000), (1080, 1920, 8000), (720, 1280, 5842), (480, 800, 2000) })
        {
            Add($"pro-android-{height}", $"Android - {width}x{height}", ".mp4", "libx264", $"{width}x{height}", "aac", 128, kbps, EncodingRateMode.AverageBitrate, 22, "Same as source", "Devices");
        }

        // Six web presets. Heights of 720 and above get a "p HD" label, lower ones just "p": 1080
        // gives "1080p HD" and 480 gives "480p". The table renames several of them and raises the
        // 2160 entry from 20000 to 35000 kbps.
        foreach (var (height, width, kbps) in new[] { (2160, 3840, 20000), (1440, 2560, 12000), (1080, 1920, 8000), (720, 1280, 5000), (480, 854, 2500), (360, 640, 1000) })
        {
            Add($"pro-youtube-{height}", $"YouTube - {(height >= 720 ? $"{height}p HD" : $"{height}p")}", ".mp4", "libx264", $"{width}x{height}", "aac", 192, kbps, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        }
        Add("pro-vimeo-480", "Vimeo", ".mp4", "libx264", "640x480", "aac", 128, 2254, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-vimeo-720", "Vimeo - HD 720p", ".mp4", "libx264", "1280x720", "aac", 128, 5842, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-vimeo-1080", "Vimeo - Full HD 1080p", ".mp4", "libx264", "1920x1080", "aac", 256, 9000, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-vkontakte-480", "VKontakte (vk.com)", ".mp4", "libx264", "640x480", "libmp3lame", 192, 2254, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-html5-mp4", "MP4 - HTML5 640x480", ".mp4", "libx264", "640x480", "aac", 192, 2000, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-html5-webm", "WebM - HTML5 640x480", ".webm", "libvpx", "640x480", "libvorbis", 128, 2000, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-html5-ogv", "OGV - HTML5 640x480", ".ogv", "libtheora", "640x480", "libvorbis", 128, 2000, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        // These two "-default" ids sit in the "General Video" family next to the default presets
        // at the top of the method.
        Add("pro-m2ts-default", "M2TS", ".m2ts", "libx264", "Same as source", "ac3", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-webm-default", "WebM", ".webm", "libvpx", "Same as source", "libvorbis", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "General");
        Add("pro-web-flv-480", "FLV - 640x480", ".flv", "libx264", "640x480", "libmp3lame", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-web-flv-360", "FLV - 640x360", ".flv", "libx264", "640x360", "libmp3lame", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-web-swf-360", "SWF - 640x360", ".swf", "flv1", "640x360", "libmp3lame", 160, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-web-webm-360", "WebM - 640x360", ".webm", "libvpx", "640x360", "libvorbis", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        Add("pro-web-mp4-360", "MP4 - Progressive Download - 640x360", ".mp4", "libx264", "640x360", "aac", 128, 1028, EncodingRateMode.AverageBitrate, 22, "Same as source", "Web & creator");
        // Each size gives one 3GP preset (h263) and one 3G2 preset (mpeg4), both with 64 kbps
        // audio at 15 fps. These ids have no table rows, so the values here are final.
        foreach (var (suffix, width, height, kbps) in new[] { ("352", 352, 288, 700), ("176", 176, 144, 300) })
        {
            Add($"pro-3gp-{suffix}", $"3GP - {width}x{height}", ".3gp", "h263", $"{width}x{height}", "aac", 64, kbps, EncodingRateMode.AverageBitrate, 22, "15 fps", "Legacy");
            Add($"pro-3g2-{suffix}", $"3G2 - {width}x{height}", ".3g2", "mpeg4", $"{width}x{height}", "aac", 64, kbps, EncodingRateMode.AverageBitrate, 22, "15 fps", "Legacy");
        }

        // Three formats times five presets give fifteen. The "-original" preset starts at 192 kbps
        // and the table lowers it to 128. The bitrate ids such as "pro-mp3-192" count as
        // fixed-bitrate audio in CreateEncodingDefaults, so automatic audio bitrate is off for
        // them.
        foreach (var (key, label, ext, encoder) in new[] { ("mp3", "MP3", ".mp3", "libmp3lame"), ("aac", "AAC", ".aac", "aac"), ("wma", "WMA", ".wma", "wmav2") })
        {
            Audio($"pro-{key}-original", $"{label} - Original Quality", ext, encoder, 192);
            foreach (var bitrate in new[] { 320, 256, 192, 128 })
            {
                Audio($"pro-{key}-{bitrate}", $"{label} - {bitrate} kbps", ext, encoder, bitrate);
            }
        }

        // PCM and the lossless encoders below are created with bitrate 0.
        // ApplyReferencePresetFacts recognizes pcm_, flac and alac and keeps that 0.
        Audio("pro-aiff-default", "AIFF", ".aiff", "pcm_s16be", 0);
        Audio("pro-au-default", "AU", ".au", "pcm_s16be", 0);
        Audio("pro-f4a-default", "F4A", ".f4a", "aac", 128);
        Audio("pro-wma-default", "WMA", ".wma", "wmav2", 320);
        Audio("pro-aac-default", "AAC", ".aac", "aac", 320);
        Audio("pro-ac3-default", "AC3", ".ac3", "ac3", 320);
        Audio("pro-ogg-default", "OGG", ".ogg", "libvorbis", 320);
        Audio("pro-m4a-lossless-default", "M4A Lossless", ".m4a", "alac", 0);
        Audio("pro-flac-default", "FLAC", ".flac", "flac", 0);
        Audio("pro-wav-default", "WAV", ".wav", "pcm_s16le", 0);

        // Images are built with the record constructor directly instead of through Add or Audio.
        // They have no audio encoder, audio bitrate 0, Quality mode, and quality 3 for JPG or 22
        // otherwise. The overlay keeps their video bitrate because IsStillImageOutput is true.
        foreach (var (key, label, ext, encoder) in new[] { ("jpg", "JPG Image", ".jpg", "mjpeg"), ("png", "PNG Image", ".png", "png"), ("bmp", "BMP Image", ".bmp", "bmp"), ("tiff", "TIFF Image", ".tiff", "tiff") })
        {
            profiles.Add(new($"pro-image-{key}", label, "Single image output at the selected source frame", ext, encoder, null, key == "jpg" ? 3 : 22, 0, true, false, "Same as source", "Same as source", "General", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, $"image photo still frame {key}"));
        }
        // Six GIF presets at fixed sizes and 15 fps. In CreateEncodingDefaults the three "avatar"
        // ids are letterboxed and the other three cropped.
        foreach (var (key, label, width, height) in new[] { ("large", "Large GIF", 700, 526), ("medium", "Medium GIF", 500, 376), ("small", "Small GIF", 320, 240), ("avatar-large", "Large avatar", 250, 250), ("avatar-medium", "Medium avatar", 200, 200), ("avatar-small", "Small avatar", 130, 130) })
        {
            profiles.Add(new($"pro-gif-{key}", label, "Animated GIF · 15 fps", ".gif", "gif", null, 22, 0, true, false, $"{width}x{height}", "15 fps", "General", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "gif animation avatar"));
        }
        // The 1920x1280 resolution here matches the 1920x1280 "UpToSize" bound that
        // CreateEncodingDefaults sets for this id and the next.
        profiles.Add(new("pro-image-tumblr-jpg", "Tumblr Image", "JPEG photo · preserve aspect ratio · only reduce to fit", ".jpg", "mjpeg", null, 3, 0, true, false, "1920x1280", "Same as source", "General", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "photo social networking image jpeg tumblr"));
        profiles.Add(new("pro-image-social-jpg", "LiveJournal Image", "JPEG photo · preserve aspect ratio · only reduce to fit", ".jpg", "mjpeg", null, 3, 0, true, false, "1920x1280", "Same as source", "General", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, "photo social networking image jpeg livejournal"));
        // Device presets are appended last. They still go through the overlay below, which is why
        // the table has many "pro-device-" rows.
        profiles.AddRange(ProDevicePresetCatalog.All);

        // Each preset is mapped through ApplyReferencePresetFacts, and the results are copied into
        // an array so that All is a fixed snapshot.
        return profiles.Select(ApplyReferencePresetFacts).ToArray();

        // The description written here must match the first template compared in
        // ApplyReferencePresetFacts. If the two drift apart, a renamed preset keeps its old name
        // in the description. The search terms start as "name resolution", for example "MP4 Same
        // as source".
        void Add(string id, string name, string extension = ".mp4", string encoder = "libx264",
            string resolution = "Same as source", string audio = "aac", int audioBitrate = 192, int bitrate = 4000,
            EncodingRateMode mode = EncodingRateMode.AverageBitrate, int quality = 22,
            string frameRate = "Same as source", string category = "General") =>
            profiles.Add(new(id, name, $"{name} · {resolution} · source frame rate unless specified", extension, encoder, audio, quality, audioBitrate, true, false, resolution, frameRate, category, mode, bitrate, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, $"{name} {resolution}"));
        // Compared with Add, this passes a null video encoder, false where Add passes true,
        // category "Audio" and the Quality rate mode. The "{name} audio output" description is the
        // second template that ApplyReferencePresetFacts rebuilds.
        void Audio(string id, string name, string extension, string encoder, int bitrate = 192) =>
            profiles.Add(new(id, name, $"{name} audio output", extension, null, encoder, 22, bitrate, false, false, "Same as source", "Same as source", "Audio", EncodingRateMode.Quality, 4000, 700, false, "Balanced constant quality", "Variable size; quality controlled", null, name));
    }

    /// <summary>
    /// One table row with every column nullable. A null means the row gives no value, and the
    /// overlays keep the preset's or options' own value, except for Gop and BFrames, which replace
    /// the option values for video.
    /// </summary>
    private sealed record ReferencePresetFact(
        string? Name, int? VideoKbps, int? AudioKbps, int? SampleRate,
        int? Channels, string? Profile, int? Gop, int? BFrames,
        string? FrameRate, bool? AutoVideo);

    /// <summary>
    /// A nested static class, so the table is parsed on first access to ById. That happens during
    /// CreateProfiles, inside ProPresetCatalog's own static initialization.
    /// </summary>
    private static class ReferencePresetFacts
    {
        internal static readonly IReadOnlyDictionary<string, ReferencePresetFact> ById = Parse();

        private static IReadOnlyDictionary<string, ReferencePresetFact> Parse()
        {
            // Each row has eleven ¦-separated cells: id, name, video kbps, audio kbps, sample
            // rate, channels, profile, GOP, B-frames, frame rate and the automatic-video flag, and
            // an empty cell means no value. Example: the "pro-dvd-pal-high" row gives 7000 kbps
            // video, 224 kbps audio, 44100 Hz, 2 channels, no profile, GOP 15, 2 B-frames, "25
            // fps" and false.
            const string rows = """
pro-aac-128¦AAC - 128 Kbps¦¦128¦¦¦¦¦¦¦
pro-aac-192¦AAC - 192 Kbps¦¦192¦¦¦¦¦¦¦
pro-aac-256¦AAC - 256 Kbps¦¦256¦¦¦¦¦¦¦
pro-aac-320¦AAC - 320 Kbps¦¦320¦¦¦¦¦¦¦
pro-aac-default¦AAC¦¦320¦¦¦¦¦¦¦
pro-aac-original¦AAC - Same as input¦¦128¦¦¦¦¦¦¦
pro-ac3-default¦AC3¦¦320¦¦¦¦¦¦¦
pro-aiff-default¦AIFF¦¦¦¦¦¦¦¦¦
pro-android-1080¦Android - 1920x1080¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-android-2160¦Android - 3840x2160¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-android-480¦Android - 800x480¦2792¦128¦¦2¦baseline¦25¦0¦¦true
pro-android-720¦Android - 1280x720¦5842¦128¦¦2¦baseline¦25¦0¦¦true
pro-asf-original¦ASF¦1028¦192¦¦¦¦¦¦¦true
pro-au-default¦AU¦¦¦¦¦¦¦¦¦
pro-avi-1080¦AVI - Full HD 1080p¦9000¦256¦¦¦high¦25¦0¦¦true
pro-avi-360¦AVI - 360p¦1690¦256¦¦¦baseline¦25¦0¦¦true
pro-avi-480¦AVI - 480p¦2948¦256¦¦¦main¦25¦0¦¦true
pro-avi-720¦AVI - HD 720p¦5842¦256¦¦¦main¦25¦0¦¦true
pro-avi-default¦AVI¦1028¦256¦¦¦main¦25¦0¦¦true
pro-avi-mpeg4¦AVI MPEG-4 - Same as input¦1691¦256¦¦¦advanced_simple¦25¦0¦¦true
pro-avi-original¦AVI H.264 - Original Size¦1028¦256¦¦¦main¦25¦0¦¦true
pro-avi-vbr¦AVI H.264 - Original Size VBR Good Quality¦¦256¦¦¦main¦25¦0¦¦
pro-device-android___1024x600¦Android - 1024x600¦4246¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___1280x800¦Android - 1280x800¦6295¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___2560x1440¦Android - 2560x1440¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___320x240¦Android - 320x240¦499¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___480x320¦Android - 480x320¦1101¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___800x600¦Android - 800x600¦3426¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___854x480¦Android - 854x480¦2967¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-android___960x540¦Android - 960x540¦3668¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-apple___audio_only¦Apple - Audio only¦¦192¦¦2¦¦¦¦¦
pro-device-apple_tv_1_2_gen¦Apple TV 1st and 2nd gen.¦5679¦128¦¦2¦main¦25¦0¦¦true
pro-device-apple_tv_3_4_gen¦Apple TV 3rd and 4th gen.¦5679¦128¦¦2¦main¦25¦0¦¦true
pro-device-apple_tv_4k¦Apple TV 4K¦5679¦128¦¦2¦main¦25¦0¦¦true
pro-device-archos_404_405¦Archos 404/405¦500¦128¦¦2¦¦¦¦25 fps¦true
pro-device-archos_7¦Archos 7¦2276¦256¦¦2¦advanced_simple¦25¦0¦25 fps¦true
pro-device-archos_av500_700¦Archos AV500/700¦1716¦256¦¦2¦advanced_simple¦25¦0¦25 fps¦true
pro-device-asus_zenfone_5_5z¦Asus Zenfone 5¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-asus_zenfone_6¦Asus Zenfone 6¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-bbk_media_player___544x320¦BBK Media Player - 544x320¦1260¦256¦44100¦2¦main¦25¦0¦25 fps¦true
pro-device-bbk_media_player___544x320_avi¦BBK Media Player - 544x320¦1260¦256¦44100¦2¦main¦25¦0¦25 fps¦true
pro-device-bbk_media_player___800x480¦BBK Media Player - 800x480¦2792¦256¦44100¦2¦main¦25¦0¦25 fps¦true
pro-device-bbk_media_player___800x480_avi¦BBK Media Player - 800x480¦2792¦256¦44100¦2¦main¦25¦0¦25 fps¦true
pro-device-blackberry_bold_9650__9780¦BlackBerry Bold 9650, 9780, 9790¦2259¦128¦¦2¦core_scalable¦25¦0¦25 fps¦true
pro-device-blackberry_bold_9900_9930¦BlackBerry Bold 9900, 9930¦2259¦128¦¦2¦core_scalable¦25¦0¦25 fps¦true
pro-device-blackberry_playbook¦BlackBerry PlayBook¦4246¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-cowon___audio_only¦Cowon - Audio Only¦¦224¦¦2¦¦¦¦¦
pro-device-cowon_a3¦Cowon A3¦2276¦¦¦2¦core_scalable¦25¦0¦¦true
pro-device-cowon_q5___n3___p5¦Cowon Q5 / N3 / P5¦2276¦256¦¦2¦core_scalable¦25¦0¦¦true
pro-device-explay___480x272¦Explay - 480x272¦921¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-explay_hd_quad¦Explay HD Quad¦5842¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-explay_navigator__vision¦Explay Navigator, Vision¦3668¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-explay_surf__polo¦Explay Surf, Polo¦2967¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-google_nexus_10¦Google Nexus 10¦5842¦192¦¦2¦main¦25¦0¦¦true
pro-device-google_nexus_5¦Google Nexus 5¦6295¦192¦¦2¦main¦25¦0¦¦true
pro-device-google_pixel_2¦¦5842¦192¦¦2¦main¦25¦0¦¦true
pro-device-google_pixel_2_xl¦Google Pixel 2 XL¦5842¦192¦¦2¦main¦25¦0¦¦true
pro-device-honor_10_view¦Honor 10 View¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-htc_desire¦HTC Desire¦2792¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_evo_3d¦HTC EVO 3D¦3668¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_flyer¦HTC Flyer¦4246¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_one¦HTC One¦9000¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_one_desire_310¦HTC Desire 310¦5842¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_one_m8¦HTC One (M8)¦5842¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_one_m9¦HTC One (M9)¦5842¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-htc_sensation¦HTC Sensation¦3668¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-huawei_honor_20_20_pro_8x_10¦Honor 20 / 20 Pro / 8X / 10¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_honor_5x¦Huawei Honor 5X¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_honor_7_8¦Huawei Honor 7, 8, 9¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_honor_p30_p30pro¦Huawei P30 / P30 Pro / P smart¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_mate_20_20x¦Huawei Mate 20 / 20X¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_mate_20_pro¦Huawei Mate 20 Pro¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_mate_8¦Huawei Mate 8¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_mediapad_m5¦Huawei MediaPad M5 / M5 Pro¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_mediapad_m5_lite¦Huawei MediaPad M5 Lite 8"¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_mediapad_series¦Huawei Mediapad Series¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_p20_pro¦Huawei P20 Pro¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_p40_p40_pro¦Huawei P40/P40Pro¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_p_smart¦Huawei P smart¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-huawei_y5_y6¦Huawei Y5 / Y6¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-ipad_3__ipad_4¦iPad 3, iPad 4¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-ipad_9_7¦iPad 9.7¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-ipad__ipad_2¦iPad, iPad 2¦5185¦192¦¦2¦baseline¦25¦0¦¦true
pro-device-ipad_air¦iPad Air¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-ipad_air_2¦iPad Air 2¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-ipad_mini¦iPad mini¦5185¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-ipad_mini_4¦iPad mini 4¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-ipad_mini_retina¦iPad Mini Retina¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-ipad_pro¦Ipad Pro, Pro 9.7, Pro 10.5, Pro 12.9¦5842¦224¦¦2¦main¦25¦0¦¦true
pro-device-iphone_1_3gs¦iPhone 1-3GS¦1101¦128¦¦2¦baseline¦25¦0¦25 fps¦true
pro-device-iphone_4__4s¦iPhone 4, 4S¦4246¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_5¦iPhone 5¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_5c¦iPhone 5C¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_5s¦iPhone 5s¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_6¦iPhone 6¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_6_plus¦iPhone 6 Plus¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_6s¦iPhone 6s¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_6s_plus¦iPhone 6s Plus¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_7¦iPhone 7¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_7_plus¦iPhone 7 Plus¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_8¦iPhone 8¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_8_plus¦iPhone 8 Plus¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_se¦iPhone SE¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_xl¦¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_xl_pro¦¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_xl_pro_max¦¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_xr¦iPhone XR¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_xs¦iPhone XS¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-iphone_xs_max¦iPhone XS Max¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-device-ipod_classic¦iPod Classic¦499¦128¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-ipod_nano_5g¦iPod Nano 5G¦604¦128¦¦2¦baseline¦25¦0¦25 fps¦true
pro-device-ipod_nano_7g¦iPod Nano 7G¦710¦128¦¦2¦baseline¦25¦0¦25 fps¦true
pro-device-ipod_touch_1_3g¦iPod Touch 1-3G¦1101¦128¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-ipod_touch_4g¦iPod Touch 4G¦4246¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-ipod_touch_5g¦iPod Touch 5G¦4874¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-iriver___audio_only¦iriver - Audio only¦¦256¦¦2¦¦¦¦¦
pro-device-iriver_e150¦iriver E150¦999¦256¦¦2¦core_scalable¦25¦0¦25 fps¦true
pro-device-kindle___audio_only¦Kindle - Audio only¦¦256¦44100¦2¦¦¦¦¦
pro-device-kindle_fire___hd_8_9__¦Kindle Fire - HD 8.9''¦9176¦128¦¦2¦main¦25¦0¦¦true
pro-device-lenovo_a¦Lenovo A Series¦5842¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-lenovo_a_tab¦Lenovo Tablet A Series¦5842¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-lg_4ktv_¦Panasonic - Ultra HD (4K) TV 2160p¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-lg_bliss_ux700¦LG Bliss UX700¦1258¦128¦¦2¦core_scalable¦25¦0¦25 fps¦true
pro-device-lg_g_3¦LG G 3¦2792¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-lg_g_pad¦LG G Pad¦2792¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-lg_hdtv_1080¦Panasonic HD TV¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-lg_optimus¦LG Optimus¦2792¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-lg_optimus_4x_hd¦LG Optimus 4X HD¦5842¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-lg_optimus_g2¦LG Optimus G2¦9000¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-lg_prime¦LG Prime¦999¦128¦¦2¦core_scalable¦25¦0¦25 fps¦true
pro-device-meizu_note_9¦Meizu Note 9¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-mobile_phone_3g2___176x144¦Mobile Phone 3G2 - 176x144¦¦32¦8000¦1¦¦¦¦15 fps¦true
pro-device-mobile_phone_3g2___352x288¦Mobile Phone 3G2 - 352x288¦498¦32¦8000¦1¦¦¦¦15 fps¦true
pro-device-mobile_phone_3gp___176x144¦Mobile Phone 3GP - 176x144¦128¦32¦8000¦1¦¦¦¦15 fps¦true
pro-device-mobile_phone_3gp___352x288¦Mobile Phone 3GP - 352x288¦448¦32¦8000¦1¦¦¦¦15 fps¦true
pro-device-mobile_phone_mpeg_4___176x144¦Mobile Phone MPEG-4 - 176x144¦221¦128¦¦2¦simple¦25¦0¦15 fps¦true
pro-device-mobile_phone_mpeg_4___320x240¦Mobile Phone MPEG-4 - 320x240¦719¦128¦¦2¦simple¦25¦0¦15 fps¦true
pro-device-motorola_atrix¦Motorola ATRIX¦3668¦192¦¦2¦main¦25¦0¦25 fps¦true
pro-device-motorola_moto_g¦Motorola Moto G¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-motorola_xoom¦Motorola XOOM¦6295¦192¦¦2¦main¦25¦0¦25 fps¦true
pro-device-nokia___176x144¦Nokia - 176x144¦221¦128¦¦2¦simple¦25¦0¦15 fps¦true
pro-device-nokia___320x240¦Nokia - 320x240¦719¦128¦¦2¦simple¦25¦0¦15 fps¦true
pro-device-nokia___640x480¦Nokia - 640x480¦1623¦128¦¦2¦baseline¦25¦0¦15 fps¦true
pro-device-nokia_lumia_930¦Nokia Lumia 930¦9000¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-nokia_n86__n85__n82__n81¦Nokia N86, N85, N82, N81¦359¦128¦¦2¦baseline¦25¦0¦15 fps¦true
pro-device-nokia_x6__x7¦Nokia X6, X7¦2968¦128¦¦2¦simple¦25¦0¦25 fps¦true
pro-device-nokia_xpressmusic_5320__5220¦Nokia XpressMusic 5320, 5220¦719¦128¦¦2¦simple¦25¦0¦15 fps¦true
pro-device-nokia_xpressmusic_5800__5530¦Nokia XpressMusic 5800, 5530¦2968¦128¦¦2¦simple¦25¦0¦25 fps¦true
pro-device-panasonic_4ktv_¦Panasonic - Ultra HD (4K) TV 2160p¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-panasonic_hdtv_1080¦Panasonic HD TV¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-philips_4ktv_¦Philips - Ultra HD (4K) TV 2160p¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-philips_hdtv_1080¦Philips HD TV¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-playstation_vita¦PlayStation Vita¦3692¦128¦32000¦2¦main¦25¦0¦30 fps¦true
pro-device-ps3_dvd_quality__ntsc_¦PS3 DVD Quality (NTSC)¦976¦192¦48000¦2¦¦¦¦30000/1001 fps¦false
pro-device-ps3_dvd_quality__pal_¦PS3 DVD Quality (PAL)¦976¦192¦48000¦2¦¦¦¦25 fps¦false
pro-device-ps3_h_264_hd_video¦PS3 H.264 HD Video¦5842¦192¦44100¦2¦main¦25¦0¦30000/1001 fps¦true
pro-device-ps3_h_264_video¦PS3 H.264 Video¦2527¦192¦44100¦2¦main¦25¦0¦30000/1001 fps¦true
pro-device-ps4_h_264_video¦PS4 H.264 Video¦2527¦192¦44100¦2¦main¦25¦0¦30000/1001 fps¦true
pro-device-psp_video¦PSP Video¦921¦96¦44100¦2¦baseline¦25¦0¦30 fps¦true
pro-device-psp_video_for_tv¦PSP Video for TV¦2527¦96¦44100¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_4ktv_¦Samsung Ultra HD (4K) TV¦1028¦192¦¦¦main¦25¦0¦¦true
pro-device-samsung_charge¦Samsung Charge¦2792¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-samsung_galaxy_a10¦Samsung Galaxy A10¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_a6_a7_a8_a9¦Samsung Galaxy A6+/A7/A8/A9¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_grand_prime¦Samsung Galaxy Grand Prime¦3668¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_j2_core¦Samsung Galaxy J2 core¦3668¦224¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_note¦Samsung Galaxy Note¦6295¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_note_10_plus¦Samsung Galaxy Note 10+ / S10+ / S10¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_note_20¦Samsung Note20/Note20 Ultra¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_note_2014__¦Samsung Galaxy Note 2014 Edition¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_note_3¦Samsung Galaxy Note 3¦9000¦192¦¦2¦main¦25¦0¦¦true
pro-device-samsung_galaxy_note_4_5_edge¦Samsung Galaxy Note 4, 5, Edge¦9000¦192¦¦2¦main¦25¦0¦¦true
pro-device-samsung_galaxy_s10e¦Samsung Galaxy S10e¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s20_s20_ultra¦Samsung Galaxy S20/S20 Ultra¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s4¦Samsung Galaxy S4¦9000¦192¦¦2¦main¦25¦0¦¦true
pro-device-samsung_galaxy_s5¦Samsung Galaxy S5¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s6_s6_edge_s6_edge_plus¦Samsung Galaxy S6, S6 Edge, S6 Edge+¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s7_s7_edge¦Samsung Galaxy S7, S7 Edge¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s8_s8_plus¦Samsung S8, S8 Plus¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s9_s9_note8_note9¦Samsung Galaxy S9/S9+/Note 8/Note 9¦2527¦128¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_s_ii¦Samsung Galaxy S II¦2792¦192¦¦2¦main¦25¦0¦¦true
pro-device-samsung_galaxy_s_iii¦Samsung Galaxy S III¦5571¦192¦¦2¦main¦25¦0¦¦true
pro-device-samsung_galaxy_tab_2_7_0__¦Samsung Galaxy Tab 2 (7'')¦4246¦192¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_2_8_10_1__¦Samsung Galaxy Tab 2 (8'', 10.1'')¦6295¦192¦¦2¦main¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_3_7_0__¦Samsung Galaxy Tab 3 (7'')¦6295¦192¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_3_8_10_1__¦Samsung Galaxy Tab 3 (8'', 10.1'')¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_4__¦Samsung Galaxy Tab 4¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_a10_5¦Samsung Galaxy Tab A 10.5¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_pro__¦Samsung Galaxy Tab Pro¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_s3¦Samsung Galaxy Tab S3 - 9.7¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_s6_s5e_s4¦Samsung Galaxy Tab S6 / S5e / S4¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_galaxy_tab_s__¦Samsung Galaxy Tab S¦6295¦224¦¦2¦baseline¦25¦0¦30 fps¦true
pro-device-samsung_hdtv_1080¦Samsung HD TV¦1028¦192¦¦¦main¦25¦0¦¦true
pro-device-samsung_jet_s8000¦Samsung Jet S8000¦2276¦128¦¦2¦core_scalable¦25¦0¦25 fps¦true
pro-device-samsung_star_s5230¦Samsung Star S5230¦906¦128¦¦2¦core_scalable¦25¦0¦15 fps¦true
pro-device-sandisk_sansa¦SanDisk Sansa¦512¦256¦¦2¦simple¦25¦0¦25 fps¦true
pro-device-sandisk_sansa___audio_only¦SanDisk Sansa - Audio Only¦¦224¦¦2¦¦¦¦¦
pro-device-sandisk_sansa_hq¦SanDisk Sansa HQ¦3857¦256¦¦2¦advanced_simple¦25¦0¦25 fps¦true
pro-device-sharp_4ktv_¦Sharp AQUOS 4K TV¦1028¦192¦¦¦main¦25¦0¦¦true
pro-device-sharp_hd_1080¦Sharp AQUOS Q HD TV¦1028¦192¦¦¦main¦25¦0¦¦true
pro-device-sony_4ktv_¦Sony - Ultra HD (4K) TV 2160p¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-sony_hdtv_1080¦Sony - HDTV¦9039¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-device-sony_xperia_s¦Sony Xperia S¦5842¦192¦¦2¦main¦25¦0¦¦true
pro-device-sony_xperia_tablet_z¦Sony Xperia Tablet Z¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-sony_xperia_xa2_xz2¦Sony Xperia XA2+, XZ2, XZ Compact¦5842¦192¦¦2¦main¦25¦0¦¦true
pro-device-sony_xperia_z2¦Sony Xperia Z2¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-sony_xperia_z2_tab¦Sony Xperia Z2 Tablet¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-sony_xperia_z3_z4¦Sony Xperia Z3, Z4¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-sony_xperia_z5¦Sony Xperia Z5, X, XZ¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-sony_xperia_z__zl__z1¦Sony Xperia Z, ZL, Z1¦2967¦128¦¦2¦main¦25¦0¦25 fps¦true
pro-device-windows_phone_8___800x480¦Windows Phone 8 - 800x480¦2792¦192¦¦2¦main¦25¦0¦25 fps¦true
pro-device-xbox360___h264¦Xbox360 - H.264 - Same as input¦9039¦192¦¦2¦advanced_simple¦30¦0¦25 fps¦true
pro-device-xbox360___h264___hd_1080p¦Xbox360 - H.264 - Full HD 1080p¦9039¦192¦¦2¦advanced_simple¦30¦0¦25 fps¦true
pro-device-xbox360___h264___hd_720p¦Xbox360 - H.264 - HD 720p¦9039¦192¦¦2¦advanced_simple¦30¦0¦25 fps¦true
pro-device-xboxone___h264¦Xbox One - Same as input¦9039¦192¦¦2¦advanced_simple¦30¦0¦25 fps¦true
pro-device-xboxone___h264___hd_1080p¦Xbox One - H.264 - Full HD 1080p¦9039¦192¦¦2¦advanced_simple¦30¦0¦25 fps¦true
pro-device-xboxone___h264___hd_720p¦Xbox One - HD 720p¦9039¦192¦¦2¦advanced_simple¦30¦0¦25 fps¦true
pro-device-xiaomi_mi_6¦Xiaomi Mi 6¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_mi_8¦Xiaomi Mi 8¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_mi_9t_9t_pro¦Xiaomi Mi 9T / 9T Pro¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_mi_note_10¦Xiaomi Mi Note 10¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_mi_pad_series¦Xiaomi Mi Pad Series¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_mi_series¦Xiaomi Mi Series¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_redmi_note_7¦Xiaomi Redmi Note 7¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_redmi_note_series¦Xiaomi Redmi Note Series¦9176¦128¦¦2¦baseline¦25¦0¦¦true
pro-device-xiaomi_redmi_series¦Xiaomi Redmi Series¦5842¦128¦¦2¦baseline¦25¦0¦¦true
pro-dvd-ntsc-high¦DVD NTSC High Quality¦7000¦224¦44100¦2¦¦15¦2¦30000/1001 fps¦false
pro-dvd-ntsc-low¦DVD NTSC Low Quality¦3000¦224¦44100¦2¦¦15¦2¦30000/1001 fps¦false
pro-dvd-ntsc-medium¦DVD NTSC Medium Quality¦5500¦224¦44100¦2¦¦15¦2¦30000/1001 fps¦false
pro-dvd-pal-high¦DVD PAL High Quality¦7000¦224¦44100¦2¦¦15¦2¦25 fps¦false
pro-dvd-pal-low¦DVD PAL Low Quality¦3000¦224¦44100¦2¦¦15¦2¦25 fps¦false
pro-dvd-pal-medium¦DVD PAL Medium Quality¦5500¦224¦44100¦2¦¦15¦2¦25 fps¦false
pro-f4a-default¦F4A¦¦¦¦¦¦¦¦¦
pro-flac-default¦FLAC¦¦¦¦¦¦¦¦¦
pro-flv-240¦FLV - 320x240¦359¦¦¦¦baseline¦25¦0¦¦true
pro-flv-288¦FLV - 384x288¦764¦¦¦¦baseline¦25¦0¦¦true
pro-flv-480¦FLV - 640x480¦2254¦¦¦¦main¦25¦0¦¦true
pro-flv-default¦FLV¦1028¦¦¦¦main¦25¦0¦¦true
pro-flv-original¦FLV - Original Size¦1028¦¦¦¦main¦25¦0¦¦true
pro-gif-avatar-large¦Large avatar¦¦¦¦¦¦¦¦15 fps¦true
pro-gif-avatar-medium¦Medium avatar¦¦¦¦¦¦¦¦15 fps¦true
pro-gif-avatar-small¦Small avatar¦¦¦¦¦¦¦¦15 fps¦true
pro-gif-large¦Large GIF¦¦¦¦¦¦¦¦15 fps¦true
pro-gif-medium¦Medium GIF¦¦¦¦¦¦¦¦15 fps¦true
pro-gif-small¦Small GIF¦¦¦¦¦¦¦¦15 fps¦true
pro-hevc-1080¦MP4 HEVC - Full HD 1080p¦6000¦256¦44100¦¦main¦25¦0¦¦true
pro-hevc-1440¦MP4 HEVC - 2K 1440p¦6000¦256¦44100¦¦main¦25¦0¦¦true
pro-hevc-2160¦MP4 HEVC - 4K 2160p¦15000¦256¦44100¦¦main¦25¦0¦¦true
pro-hevc-720¦MP4 HEVC - HD 720p¦3500¦256¦44100¦¦main¦25¦0¦¦true
pro-hevc-original¦MP4 HEVC - Original size¦1028¦256¦44100¦¦main¦25¦0¦¦true
pro-html5-mp4¦MP4 - Progressive Download - 640x480¦1028¦128¦¦¦main¦25¦0¦¦true
pro-html5-ogv¦OGV - 640x480¦1028¦128¦¦¦¦¦¦¦true
pro-html5-webm¦WebM - 640x480¦1028¦128¦¦¦¦¦¦¦true
pro-image-bmp¦BMP image¦¦¦¦¦¦¦¦¦true
pro-image-jpg¦JPG Image¦¦¦¦¦¦¦¦¦true
pro-image-png¦PNG image¦¦¦¦¦¦¦¦¦true
pro-image-social-jpg¦LiveJournal Image¦¦¦¦¦¦¦¦¦true
pro-image-tiff¦TIFF image¦¦¦¦¦¦¦¦¦true
pro-image-tumblr-jpg¦Tumblr Image¦¦¦¦¦¦¦¦¦true
pro-iphone-x¦iPhone X¦4874¦192¦¦2¦main¦25¦0¦¦true
pro-m2ts-1080¦M2TS H.264 - Full HD 1080p¦9000¦128¦¦¦high¦15¦0¦¦true
pro-m2ts-720¦M2TS H.264 - HD 720p¦5842¦128¦¦¦main¦15¦0¦¦true
pro-m2ts-default¦M2TS¦1028¦128¦¦¦main¦15¦0¦¦true
pro-m2ts-mpeg2-1080¦M2TS - Full HD 1080p¦19999¦128¦¦¦¦15¦2¦¦true
pro-m2ts-mpeg2-720¦M2TS - HD 720p¦14512¦128¦¦¦¦15¦2¦¦true
pro-m2ts-original¦M2TS H.264 - Same as input¦1028¦128¦¦¦main¦15¦0¦¦true
pro-m4a-default¦M4A¦¦128¦¦2¦¦¦¦¦
pro-m4a-lossless-default¦M4A Lossless¦¦¦¦2¦¦¦¦¦
pro-m4b-default¦M4B¦¦128¦¦2¦¦¦¦¦
pro-m4r-default¦M4R¦¦128¦¦2¦¦¦¦¦
pro-m4r-ringtone-default¦¦¦128¦¦2¦¦¦¦¦
pro-m4v-original¦M4V¦1028¦192¦¦¦main¦25¦0¦¦true
pro-mka-default¦MKA¦¦256¦¦¦¦¦¦¦
pro-mkv-1080¦MKV - Full HD 1080p¦9000¦256¦¦¦high¦25¦0¦¦true
pro-mkv-720¦MKV - HD 720p¦5842¦256¦¦¦main¦25¦0¦¦true
pro-mkv-default¦MKV¦1028¦256¦¦¦main¦25¦0¦¦true
pro-mkv-hevc-2160¦MKV HEVC - 4K 2160p¦3500¦256¦44100¦¦main¦30¦0¦¦true
pro-mkv-hevc-original¦MKV HEVC - Original size¦3500¦256¦44100¦¦main¦25¦0¦30 fps¦true
pro-mkv-original¦MKV - Original Size¦1028¦¦¦¦main¦25¦0¦¦true
pro-mkv-vbr¦MKV - Original Size VBR¦¦¦¦¦main¦25¦0¦¦
pro-mov-1080¦MOV - Full HD 1080p¦2000¦256¦¦¦high¦25¦0¦¦true
pro-mov-default¦MOV¦1028¦256¦¦¦main¦25¦0¦¦true
pro-mov-original¦MOV - Original Size¦1028¦256¦¦¦main¦25¦0¦¦true
pro-mov-vbr¦MOV - Original Size VBR Good Quality¦¦256¦¦¦main¦25¦0¦¦
pro-mp3-128¦MP3 - 128 Kbps¦¦128¦¦¦¦¦¦¦
pro-mp3-192¦MP3 - 192 Kbps¦¦192¦¦¦¦¦¦¦
pro-mp3-256¦MP3 - 256 Kbps¦¦256¦¦¦¦¦¦¦
pro-mp3-320¦MP3 - 320 Kbps¦¦320¦¦¦¦¦¦¦
pro-mp3-default¦MP3¦¦320¦¦¦¦¦¦¦
pro-mp3-original¦MP3 - Same as input¦¦128¦¦¦¦¦¦¦
pro-mp4-default¦MP4¦1028¦192¦¦¦main¦25¦0¦¦true
pro-mp4-h264-1080¦MP4 H.264 - Full HD 1080p¦9000¦192¦¦¦high¦25¦0¦¦true
pro-mp4-h264-1440¦MP4 H.264 - 2K 1440p¦5842¦192¦¦¦high¦25¦0¦¦true
pro-mp4-h264-2160¦MP4 H.264 - 4K Ultra HD¦5842¦192¦¦¦high¦25¦0¦¦true
pro-mp4-h264-480¦MP4 H.264 - 640x480¦2254¦192¦¦¦main¦25¦0¦¦true
pro-mp4-h264-720¦MP4 H.264 - HD 720p¦5842¦192¦¦¦main¦25¦0¦¦true
pro-mp4-mpeg4¦MP4 MPEG4 - Same as input¦1691¦192¦¦¦advanced_simple¦25¦0¦¦true
pro-mp4-original¦MP4 H.264 - Original Size CBR¦1028¦192¦¦¦main¦25¦0¦¦true
pro-mp4-vbr¦MP4 H.264 - Original Size VBR Good Quality¦¦192¦¦¦main¦25¦0¦¦
pro-mpeg1-original¦MPEG-1 - Original Size¦2962¦128¦¦¦¦¦¦¦true
pro-mpeg2-1080¦MPEG-2 - Full HD 1080p¦16100¦384¦¦¦¦15¦2¦¦true
pro-mpeg2-720¦MPEG-2 - HD 720p¦12075¦384¦¦¦¦15¦2¦¦true
pro-mpeg2-default¦MPEG-2¦2962¦192¦¦¦¦15¦2¦¦true
pro-mpeg2-original¦MPEG-2 - Original Size¦2962¦192¦¦¦¦15¦2¦¦true
pro-mxf-h264-original¦MXF¦1028¦¦48000¦¦baseline¦15¦0¦25 fps¦true
pro-ogg-default¦OGG¦¦320¦¦¦¦¦¦¦
pro-ogv-1080¦OGV - Full HD 1080p, 16:9¦4500¦224¦¦¦¦¦¦¦false
pro-ogv-720¦OGV - HD 720p, 16:9¦2500¦192¦¦¦¦¦¦¦false
pro-ogv-original¦OGV - Same as input¦1028¦128¦¦¦¦¦¦¦true
pro-powerpoint¦Video for PowerPoint¦2048¦192¦¦¦¦¦¦¦false
pro-svcd-ntsc¦SVCD NTSC¦2415¦224¦44100¦2¦¦15¦2¦30000/1001 fps¦false
pro-svcd-pal¦SVCD PAL¦2415¦224¦44100¦2¦¦15¦2¦25 fps¦false
pro-swf-1080¦SWF - Full HD 1080p¦1920¦112¦¦¦¦¦¦¦true
pro-swf-360¦SWF - 360p¦1000¦112¦¦¦¦¦¦¦true
pro-swf-720¦SWF - HD 720p¦1500¦112¦¦¦¦¦¦¦true
pro-swf-original¦SWF - Original Size¦1028¦160¦¦¦¦¦¦¦true
pro-upscale-avi-1080¦AVI - Scale up to Full HD 1080p¦9000¦256¦¦¦high¦25¦0¦¦true
pro-upscale-avi-720¦AVI - Scale up to HD 720p¦5842¦256¦¦¦main¦25¦0¦¦true
pro-upscale-mkv-1080¦MKV- Scale up to Full HD 1080p¦9000¦256¦¦¦high¦25¦0¦¦true
pro-upscale-mkv-720¦MKV - Scale up to HD 720p¦5842¦256¦¦¦main¦25¦0¦¦true
pro-upscale-mov-1080¦MOV- Scale up to Full HD 1080p¦2000¦256¦¦¦high¦25¦0¦¦true
pro-upscale-mp4-1080¦MP4 H.264 - Scale up to Full HD 1080p¦9000¦192¦¦¦high¦25¦0¦¦true
pro-upscale-mp4-720¦MP4 H.264 - Scale up to HD 720p¦5842¦192¦¦¦main¦25¦0¦¦true
pro-upscale-mpeg2-1080¦MPEG-2 - Scale up to Full HD 1080p¦16100¦384¦¦¦¦15¦2¦¦true
pro-upscale-mpeg2-720¦MPEG-2- Scale up to HD 720p¦12075¦384¦¦¦¦15¦2¦¦true
pro-vcd-ntsc¦VCD NTSC¦1150¦224¦44100¦2¦¦¦¦30000/1001 fps¦false
pro-vcd-pal¦VCD PAL¦1150¦224¦44100¦2¦¦¦¦25 fps¦false
pro-vimeo-1080¦Vimeo - Full HD 1080p¦9000¦256¦¦¦high¦25¦0¦¦true
pro-vimeo-480¦Vimeo¦2254¦128¦¦¦main¦25¦0¦¦true
pro-vimeo-720¦Vimeo - HD 720p¦5842¦128¦¦¦main¦25¦0¦¦true
pro-vkontakte-480¦VKontakte (vk.com)¦2254¦¦¦¦main¦25¦0¦¦true
pro-wav-default¦WAV¦¦¦¦¦¦¦¦¦
pro-web-flv-360¦FLV - 640x360¦1028¦¦¦¦main¦25¦0¦¦true
pro-web-flv-480¦FLV - 640x480¦1028¦¦¦¦main¦25¦0¦¦true
pro-web-mp4-360¦MP4 - Progressive Download - 640x360¦1028¦128¦¦¦main¦25¦0¦¦true
pro-web-swf-360¦SWF - 640x360¦1028¦160¦¦¦¦¦¦¦true
pro-web-webm-360¦WebM - 640x360¦1028¦128¦¦¦¦¦¦¦true
pro-webm-1080¦WebM - Full HD 1080p¦5000¦224¦¦¦¦¦¦¦true
pro-webm-2160¦Webm VP9 - 4K 2160p¦512¦128¦¦¦¦¦¦¦true
pro-webm-480¦WebM - 480p¦1000¦192¦¦¦¦¦¦¦true
pro-webm-720¦WebM - HD 720p¦2500¦192¦¦¦¦¦¦¦true
pro-webm-default¦WebM¦1028¦128¦¦¦¦¦¦¦true
pro-webm-original¦WebM - Original Size¦1028¦128¦¦¦¦¦¦¦true
pro-wma-128¦WMA - 128 Kbps¦¦128¦¦¦¦¦¦¦
pro-wma-192¦WMA - 192 Kbps¦¦192¦¦¦¦¦¦¦
pro-wma-256¦WMA - 256 Kbps¦¦256¦¦¦¦¦¦¦
pro-wma-320¦WMA - 320 Kbps¦¦320¦¦¦¦¦¦¦
pro-wma-default¦WMA¦¦320¦¦¦¦¦¦¦
pro-wma-original¦WMA - Same as input¦¦128¦¦¦¦¦¦¦
pro-wmv-1080¦WMV - Full HD 1080p¦8192¦192¦¦¦¦¦¦¦true
pro-wmv-720¦WMV - HD 720p¦4687¦192¦¦¦¦¦¦¦true
pro-wmv-default¦WMV¦1028¦192¦¦¦¦¦¦¦true
pro-wmv-original¦WMV - Original Size¦1028¦192¦¦¦¦¦¦¦true
pro-youtube-1080¦YouTube - HD 1080p¦9000¦256¦¦¦high¦25¦0¦¦true
pro-youtube-1440¦YouTube HD 1440p¦16000¦256¦¦¦high¦25¦0¦¦true
pro-youtube-2160¦YouTube 4K¦35000¦256¦¦¦high¦25¦0¦¦true
pro-youtube-360¦YouTube - 360p¦1690¦160¦¦¦main¦25¦0¦¦true
pro-youtube-480¦YouTube - 480p¦2967¦192¦¦¦main¦25¦0¦¦true
pro-youtube-720¦YouTube - HD 720p¦5842¦224¦¦¦main¦25¦0¦¦true
""";
            // TrimEntries strips a trailing carriage return from each line as well as spaces, and
            // RemoveEmptyEntries drops blank lines. A row with fewer than eleven cells throws when
            // indexed, and a repeated id makes ToDictionary throw. The number cells go through
            // Parse(string); name, profile and frame rate stay strings that may be empty.
            // bool.TryParse ignores case and turns an empty cell into null.
            return rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(row => row.Split('¦'))
                .ToDictionary(c => c[0], c => new ReferencePresetFact(
                    c[1], Parse(c[2]), Parse(c[3]), Parse(c[4]), Parse(c[5]), c[6], Parse(c[7]), Parse(c[8]),
                    c[9], bool.TryParse(c[10], out var v) ? v : null), StringComparer.Ordinal);
        }

        /// <summary>
        /// Parses with the invariant culture, and NumberStyles.Integer allows surrounding
        /// whitespace and a leading sign. An empty or non-numeric cell gives null rather than 0.
        /// </summary>
        internal static int? Parse(string value) =>
            int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i)
                ? i : null;
    }

    /// <summary>
    /// Returns a copy of the preset with table values overlaid. The id, encoders, extension and
    /// resolution are never changed.
    /// </summary>
    private static ConversionPreset ApplyReferencePresetFacts(ConversionPreset preset)
    {
        // Ids without a row, such as "pro-mxf-50" or "pro-3gp-352", come back untouched.
        if (!ReferencePresetFacts.ById.TryGetValue(preset.Id, out var fact))
        {
            return preset;
        }

        // An empty name cell keeps the created name; an empty frame-rate cell keeps the created
        // frame rate.
        var name = string.IsNullOrEmpty(fact.Name) ? preset.Name : fact.Name;
        var rate = string.IsNullOrEmpty(fact.FrameRate) ? preset.DefaultFrameRate : fact.FrameRate;
        // The description is rebuilt only if it still equals one of three templates built from the
        // preset's current name, resolution and frame rate. Example: "MP4 H.264 - Original Size ·
        // Same as source · source frame rate unless specified" becomes the same text with "MP4
        // H.264 - Original Size CBR". The "Playback profile" form is rebuilt with the table's
        // frame rate instead. Any other description is kept as it is.
        var description = preset.Description == $"{preset.Name} · {preset.DefaultResolution} · source frame rate unless specified"
            ? $"{name} · {preset.DefaultResolution} · source frame rate unless specified"
            : preset.Description == $"{preset.Name} audio output" ? $"{name} audio output"
            : preset.Description == $"Playback profile · {preset.DefaultResolution} · {preset.DefaultFrameRate}"
                ? $"Playback profile · {preset.DefaultResolution} · {rate}" : preset.Description;
        // Covers flac, alac and every pcm_ encoder. A null AudioEncoder makes the second test
        // false, so image presets are not counted as lossless.
        var losslessAudio = preset.AudioEncoder is "flac" or "alac" ||
                            preset.AudioEncoder?.StartsWith("pcm_", StringComparison.Ordinal) == true;
        // Search terms grow only when the name changes, so "pro-dvd-ntsc-medium" keeps its terms.
        // Video kbps is taken from the table only for real video, so audio, stills and GIFs keep
        // theirs. Audio kbps is taken except for lossless encoders. Example: "pro-dvd-ntsc-medium"
        // leaves with 5500 kbps and "30000/1001 fps" instead of 5000 and "29.97 fps".
        return preset with
        {
            Name = name,
            Description = description,
            SearchTerms = name == preset.Name ? preset.SearchTerms : $"{preset.SearchTerms} {preset.Name} {name}",
            DefaultVideoBitrateKbps = !preset.SupportsVideo || IsStillImageOutput(preset) || preset.Extension == ".gif"
                ? preset.DefaultVideoBitrateKbps : fact.VideoKbps ?? preset.DefaultVideoBitrateKbps,
            DefaultAudioBitrate = losslessAudio ? preset.DefaultAudioBitrate : fact.AudioKbps ?? preset.DefaultAudioBitrate,
            DefaultFrameRate = rate
        };
    }

    /// <summary>
    /// The last step of CreateEncodingDefaults for "pro-" ids, applied to either the device
    /// catalog's options or the computed ones.
    /// </summary>
    private static ProEncodingOptions ApplyReferenceEncodingDefaults(ConversionPreset preset, ProEncodingOptions options)
    {
        // Without a row, the options come back unchanged, including whatever GopSize and
        // MaximumBFrames they already hold.
        if (!ReferencePresetFacts.ById.TryGetValue(preset.Id, out var fact))
        {
            return options;
        }

        var profile = options.Profile;
        // A table profile replaces the computed one only if it is valid for the encoder:
        // baseline/main/high for libx264 and simple/advanced_simple for mpeg4. Any other
        // combination, such as "core_scalable", or "advanced_simple" under libx264, keeps the
        // computed profile.
        if (preset.VideoEncoder == "libx264" && fact.Profile is "baseline" or "main" or "high")
        {
            profile = fact.Profile;
        }
        if (preset.VideoEncoder == "mpeg4" && fact.Profile is "simple" or "advanced_simple")
        {
            profile = fact.Profile;
        }
        // The same video test that ApplyReferencePresetFacts uses for bitrates.
        var video = preset.SupportsVideo && !IsStillImageOutput(preset) && preset.Extension != ".gif";
        // A sample rate or channel count from the table replaces the option value; an empty cell
        // keeps it. For video, GopSize and MaximumBFrames are set from the row even when the cell
        // is empty, which leaves them null; for audio, stills and GIFs they are cleared. Example:
        // "pro-m2ts-1080" gets profile "high", GOP 15 and 0 B-frames.
        return options with
        {
            Profile = profile,
            AudioSampleRate = fact.SampleRate ?? options.AudioSampleRate,
            AudioChannels = fact.Channels ?? options.AudioChannels,
            AutoVideoBitrate = video ? fact.AutoVideo ?? options.AutoVideoBitrate : options.AutoVideoBitrate,
            GopSize = video ? fact.Gop : null,
            MaximumBFrames = video ? fact.BFrames : null
        };
    }
}
