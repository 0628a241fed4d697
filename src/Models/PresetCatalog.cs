/*
 * Builds one ordered list of conversion presets, made of the 61 entries written here followed by
 * ProPresetCatalog.All, and resolves ids against it. The private SourceCatalog starts out as the
 * local entries. The static constructor then swaps it for a list that appends the pro entries and
 * copies that list into the public All array. Find walks the combined list in order and returns
 * the first preset whose Id matches exactly, otherwise it throws, and
 * JobConversionOptions.ToSettings relies on it to turn a stored id back into a preset. All of this
 * runs once, on first use of the class.
 */
namespace FreeVideoConverter.Models;

/// <summary>
/// Static and built once. Only the static constructor changes SourceCatalog, and SourceCatalog is
/// private, so after the first access the entries Find can return and their order stay the same for
/// the rest of the process.
/// </summary>
public static class PresetCatalog
{
    /// <summary>
    /// The local entries, in the order All keeps: classic containers and devices first, then the
    /// audio-only entries, gif and remux, then the groups that pass a Category. Audio-only entries
    /// pass null where video entries name a video encoder and set SupportsVideo false, while gif
    /// passes null in the audio position instead. The social entries pair DefaultRateMode
    /// TargetSize with DefaultTwoPass true and a DefaultTargetSizeMb of 95, 24 or 9. Each hardware
    /// entry repeats its video encoder string as RequiredHardwareEncoder. Every id here is distinct
    /// and lowercase.
    /// </summary>
    private static IReadOnlyList<ConversionPreset> SourceCatalog { get; } =
    [
        new("mp4-h264", "MP4 · H.264", "Best compatibility · phones, TVs and web", ".mp4", "libx264", "aac", 22, 192, SupportsVideo: true),
        new("mp4-hevc", "MP4 · H.265 / HEVC", "Smaller files · modern devices", ".mp4", "libx265", "aac", 25, 192, SupportsVideo: true),
        new("mp4-av1", "MP4 · AV1", "Newest high-efficiency codec", ".mp4", "libaom-av1", "aac", 30, 192, SupportsVideo: true),
        new("mkv-h264", "MKV · H.264", "Flexible container with subtitle support", ".mkv", "libx264", "aac", 22, 192, SupportsVideo: true),
        new("webm-vp9", "WebM · VP9", "Open web video", ".webm", "libvpx-vp9", "libopus", 30, 160, SupportsVideo: true),
        new("mov-h264", "MOV · H.264", "Editing and Apple workflows", ".mov", "libx264", "aac", 20, 192, SupportsVideo: true),
        new("avi-mpeg4", "AVI · MPEG-4", "Legacy players", ".avi", "mpeg4", "libmp3lame", 4, 192, SupportsVideo: true),
        new("wmv", "WMV · Windows Media", "Windows and legacy presentation compatibility", ".wmv", "wmv2", "wmav2", 5, 192, SupportsVideo: true),
        new("mpeg2", "MPEG-2 video", "MPEG program stream for legacy devices", ".mpg", "mpeg2video", "mp2", 5, 192, SupportsVideo: true),
        new("3gp", "3GP · H.264", "Compact mobile-video container", ".3gp", "libx264", "aac", 27, 128, DefaultResolution: "Mobile (360p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("flv", "FLV · Flash Video", "Legacy FLV video file", ".flv", "flv1", "libmp3lame", 6, 160, SupportsVideo: true),
        new("swf", "SWF video", "Legacy Flash-compatible video container", ".swf", "flv1", "libmp3lame", 6, 160, DefaultResolution: "SD (480p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("html5-webm", "HTML5 · WebM", "WebM video ready for an HTML5 video element", ".webm", "libvpx-vp9", "libopus", 30, 160, DefaultResolution: "HD (720p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-sony", "Sony device · MP4", "H.264/AAC profile for modern Sony playback", ".mp4", "libx264", "aac", 22, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-xbox", "Xbox · MP4", "H.264/AAC profile for Xbox playback", ".mp4", "libx264", "aac", 22, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-samsung", "Samsung · MP4", "H.264/AAC TV and phone compatibility", ".mp4", "libx264", "aac", 22, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-android", "Android · MP4", "Balanced H.264/AAC Android profile", ".mp4", "libx264", "aac", 24, 160, DefaultResolution: "HD (720p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-apple", "Apple · MP4", "H.264/AAC profile for iPhone, iPad and Apple TV", ".mp4", "libx264", "aac", 22, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-nokia", "Nokia · MP4", "Compact H.264/AAC mobile profile", ".mp4", "libx264", "aac", 27, 128, DefaultResolution: "Mobile (360p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("device-blackberry", "BlackBerry · MP4", "Compact H.264/AAC mobile profile", ".mp4", "libx264", "aac", 27, 128, DefaultResolution: "Mobile (360p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("youtube-ready", "YouTube-ready · MP4", "Fast-start H.264/AAC file prepared for upload", ".mp4", "libx264", "aac", 20, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true),
        new("mp3", "MP3 audio", "Universal audio extraction", ".mp3", null, "libmp3lame", 0, 192, SupportsVideo: false),
        new("aac", "AAC audio", "Efficient audio for mobile devices", ".m4a", null, "aac", 0, 192, SupportsVideo: false),
        new("flac", "FLAC audio", "Lossless archival audio", ".flac", null, "flac", 0, 0, SupportsVideo: false),
        new("wav", "WAV audio", "Uncompressed PCM audio", ".wav", null, "pcm_s16le", 0, 0, SupportsVideo: false),
        new("ogg", "Ogg Vorbis audio", "Open audio format", ".ogg", null, "libvorbis", 0, 192, SupportsVideo: false),
        new("gif", "Animated GIF", "Short silent animations", ".gif", "gif", null, 0, 0, SupportsVideo: true),
        new("remux-mkv", "Remux to MKV", "Copy compatible streams without re-encoding", ".mkv", "copy", "copy", 0, 0, true, true),
        new("general-h264-4k60", "MP4 H.264 - 4K 60 fps", "4K creator master with broad AVC compatibility.", ".mp4", "libx264", "aac", 18, 256, DefaultResolution: "4K (2160p)", DefaultFrameRate: "60 fps", SupportsVideo: true, QualitySemantics: "High quality CRF-style encoding", SizeSemantics: "Large variable-size 4K output", SearchTerms: "uhd 2160p 60fps"),
        new("general-hevc-4k60", "MP4 HEVC - 4K 60 fps", "Efficient 4K output for modern playback devices.", ".mp4", "libx265", "aac", 22, 256, DefaultResolution: "4K (2160p)", DefaultFrameRate: "60 fps", SupportsVideo: true, QualitySemantics: "High quality HEVC encoding", SizeSemantics: "Smaller than comparable H.264", SearchTerms: "h265 uhd 2160p 60fps"),
        new("general-hevc-8k-source", "MP4 HEVC - preserve 8K source", "Preserves an 8K source at source resolution; never invents detail by upscaling.", ".mp4", "libx265", "aac", 24, 256, DefaultResolution: "Same as source", DefaultFrameRate: "Same as source", SupportsVideo: true, QualitySemantics: "8K-capable HEVC constant quality", SizeSemantics: "Very large; follows source dimensions", SearchTerms: "8k 4320p uhd preserve source"),
        new("general-av1-8k-source", "MP4 AV1 - preserve 8K source", "Preserves an 8K source using AV1 without artificial upscaling.", ".mp4", "libaom-av1", "aac", 30, 256, DefaultResolution: "Same as source", DefaultFrameRate: "Same as source", SupportsVideo: true, QualitySemantics: "8K-capable AV1 constant quality", SizeSemantics: "Efficient but compute-intensive", SearchTerms: "8k 4320p av1 preserve source"),
        new("web-youtube-4k60", "YouTube - 4K 60 fps", "High-quality 4K creator upload with fast-start playback.", ".mp4", "libx264", "aac", 18, 256, DefaultResolution: "4K (2160p)", DefaultFrameRate: "60 fps", SupportsVideo: true, Category: "Web & creator", QualitySemantics: "High upload quality", SizeSemantics: "Large 4K upload", SearchTerms: "youtube uhd creator 2160p"),
        new("web-youtube-8k-source", "YouTube - preserve 8K source", "AV1 upload profile that preserves source resolution up to 8K.", ".mp4", "libaom-av1", "aac", 28, 256, DefaultResolution: "Same as source", DefaultFrameRate: "Same as source", SupportsVideo: true, Category: "Web & creator", QualitySemantics: "High-efficiency 8K-capable AV1", SizeSemantics: "Source-dependent upload size", SearchTerms: "youtube 8k 4320p creator"),
        new("web-vimeo-4k", "Vimeo - 4K", "High-quality HEVC 4K profile for creator delivery.", ".mp4", "libx265", "aac", 21, 256, DefaultResolution: "4K (2160p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Web & creator", QualitySemantics: "High delivery quality", SizeSemantics: "Efficient 4K upload", SearchTerms: "vimeo creator portfolio uhd"),
        new("web-html5-1080p", "HTML5 - WebM 1080p", "VP9 and Opus output for modern browser playback.", ".webm", "libvpx-vp9", "libopus", 29, 160, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Web & creator", QualitySemantics: "Balanced VP9 web quality", SizeSemantics: "Efficient variable-size web video", SearchTerms: "html5 browser website full hd"),
        new("social-instagram-reels", "Instagram Reels - 95 MiB", "Vertical-ready 1080p delivery with an explicit 95 MiB target.", ".mp4", "libx264", "aac", 22, 128, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Social & target size", DefaultRateMode: EncodingRateMode.TargetSize, DefaultTargetSizeMb: 95, DefaultTwoPass: true, QualitySemantics: "Two-pass size-constrained H.264", SizeSemantics: "Targets 95 MiB within the converter tolerance", SearchTerms: "instagram reels vertical social"),
        new("social-tiktok", "TikTok - 95 MiB", "Mobile-first 1080p output with an explicit 95 MiB target.", ".mp4", "libx264", "aac", 22, 128, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Social & target size", DefaultRateMode: EncodingRateMode.TargetSize, DefaultTargetSizeMb: 95, DefaultTwoPass: true, QualitySemantics: "Two-pass size-constrained H.264", SizeSemantics: "Targets 95 MiB within the converter tolerance", SearchTerms: "tiktok vertical mobile social"),
        new("social-discord-25mb", "Discord - under 25 MiB", "Compact 720p sharing profile targeting 24 MiB.", ".mp4", "libx264", "aac", 24, 128, DefaultResolution: "HD (720p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Social & target size", DefaultRateMode: EncodingRateMode.TargetSize, DefaultTargetSizeMb: 24, DefaultTwoPass: true, QualitySemantics: "Two-pass size-constrained H.264", SizeSemantics: "Targets 24 MiB to retain practical headroom", SearchTerms: "discord chat share 25mb"),
        new("social-discord-10mb", "Discord - under 10 MiB", "Small 480p sharing profile targeting 9 MiB.", ".mp4", "libx264", "aac", 26, 96, DefaultResolution: "SD (480p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Social & target size", DefaultRateMode: EncodingRateMode.TargetSize, DefaultTargetSizeMb: 9, DefaultTwoPass: true, QualitySemantics: "Two-pass size-constrained H.264", SizeSemantics: "Targets 9 MiB to retain practical headroom", SearchTerms: "discord chat share 10mb"),
        new("social-email-10mb", "Email - under 10 MiB", "Email-friendly 480p profile targeting 9 MiB.", ".mp4", "libx264", "aac", 27, 96, DefaultResolution: "SD (480p)", DefaultFrameRate: "25 fps", SupportsVideo: true, Category: "Social & target size", DefaultRateMode: EncodingRateMode.TargetSize, DefaultTargetSizeMb: 9, DefaultTwoPass: true, QualitySemantics: "Two-pass size-constrained H.264", SizeSemantics: "Targets 9 MiB to retain attachment headroom", SearchTerms: "email attachment small share"),
        new("device-playstation", "PlayStation - MP4", "H.264/AAC profile for current PlayStation playback.", ".mp4", "libx264", "aac", 21, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "60 fps", SupportsVideo: true, Category: "Devices", SearchTerms: "sony ps4 ps5 console"),
        new("device-smart-tv", "Smart TV - MP4", "Conservative H.264/AAC profile for broad television playback.", ".mp4", "libx264", "aac", 22, 192, DefaultResolution: "Full HD (1080p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Devices", SearchTerms: "television samsung lg roku fire tv"),
        new("device-android-hevc-4k", "Android - HEVC 4K", "Efficient HEVC profile for capable Android devices.", ".mp4", "libx265", "aac", 24, 192, DefaultResolution: "4K (2160p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Devices", SearchTerms: "android phone tablet h265 uhd"),
        new("device-apple-hevc-4k", "Apple - HEVC 4K", "Efficient HEVC 4K profile for capable Apple devices.", ".mp4", "libx265", "aac", 23, 192, DefaultResolution: "4K (2160p)", DefaultFrameRate: "30 fps", SupportsVideo: true, Category: "Devices", SearchTerms: "iphone ipad apple tv h265 uhd"),
        new("hardware-h264-nvenc", "NVIDIA NVENC - H.264", "Dedicated NVIDIA H.264 encoding; unavailable when a real NVENC session cannot start.", ".mp4", "h264_nvenc", "aac", 22, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "NVENC constant-quality mode", SizeSemantics: "Fast variable-size hardware output", SearchTerms: "nvidia gpu cuda hardware", RequiredHardwareEncoder: "h264_nvenc"),
        new("hardware-hevc-nvenc", "NVIDIA NVENC - HEVC", "Dedicated NVIDIA HEVC encoding; unavailable when a real NVENC session cannot start.", ".mp4", "hevc_nvenc", "aac", 24, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "NVENC constant-quality mode", SizeSemantics: "Efficient hardware output", SearchTerms: "nvidia gpu cuda h265 hardware", RequiredHardwareEncoder: "hevc_nvenc"),
        new("hardware-av1-nvenc", "NVIDIA NVENC - AV1", "Dedicated NVIDIA AV1 encoding; unavailable when a real NVENC session cannot start.", ".mp4", "av1_nvenc", "aac", 28, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "NVENC AV1 constant-quality mode", SizeSemantics: "Efficient hardware output", SearchTerms: "nvidia gpu av1 hardware", RequiredHardwareEncoder: "av1_nvenc"),
        new("hardware-h264-qsv", "Intel Quick Sync - H.264", "Dedicated Intel H.264 encoding; unavailable when a real QSV session cannot start.", ".mp4", "h264_qsv", "aac", 22, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "Quick Sync global quality", SizeSemantics: "Fast variable-size hardware output", SearchTerms: "intel qsv gpu hardware", RequiredHardwareEncoder: "h264_qsv"),
        new("hardware-hevc-qsv", "Intel Quick Sync - HEVC", "Dedicated Intel HEVC encoding; unavailable when a real QSV session cannot start.", ".mp4", "hevc_qsv", "aac", 24, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "Quick Sync global quality", SizeSemantics: "Efficient hardware output", SearchTerms: "intel qsv h265 gpu hardware", RequiredHardwareEncoder: "hevc_qsv"),
        new("hardware-h264-amf", "AMD AMF - H.264", "Dedicated AMD H.264 encoding; unavailable when a real AMF session cannot start.", ".mp4", "h264_amf", "aac", 22, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "AMF balanced quality", SizeSemantics: "Fast variable-size hardware output", SearchTerms: "amd radeon gpu hardware", RequiredHardwareEncoder: "h264_amf"),
        new("hardware-hevc-amf", "AMD AMF - HEVC", "Dedicated AMD HEVC encoding; unavailable when a real AMF session cannot start.", ".mp4", "hevc_amf", "aac", 24, 192, SupportsVideo: true, Category: "Hardware acceleration", QualitySemantics: "AMF balanced quality", SizeSemantics: "Efficient hardware output", SearchTerms: "amd radeon h265 gpu hardware", RequiredHardwareEncoder: "hevc_amf"),
        new("production-h264-master", "H.264 production master", "High-quality H.264 master for further delivery encoding.", ".mov", "libx264", "aac", 16, 320, SupportsVideo: true, Category: "Production", QualitySemantics: "Visually high-quality constant quality", SizeSemantics: "Large production master", SearchTerms: "editing master intermediate"),
        new("production-hevc-master", "HEVC production master", "High-quality HEVC master for efficient handoff.", ".mov", "libx265", "aac", 18, 320, SupportsVideo: true, Category: "Production", QualitySemantics: "High-quality HEVC", SizeSemantics: "Large efficient master", SearchTerms: "editing master intermediate h265"),
        new("production-prores", "ProRes - automatic profile", "Intra-frame ProRes video with uncompressed PCM audio for editing.", ".mov", "prores_ks", "pcm_s16le", 0, 0, SupportsVideo: true, Category: "Production", QualitySemantics: "Intra-frame editing codec", SizeSemantics: "Very large editing file", SearchTerms: "apple prores editing mezzanine pcm"),
        new("production-ffv1", "FFV1 archival - MKV", "Mathematically lossless FFV1 video with FLAC audio.", ".mkv", "ffv1", "flac", 0, 0, SupportsVideo: true, Category: "Production", QualitySemantics: "Lossless archival video", SizeSemantics: "Very large lossless archive", SearchTerms: "archive preservation lossless"),
        new("production-mjpeg", "Motion JPEG - MOV", "Intra-frame Motion JPEG video with PCM audio.", ".mov", "mjpeg", "pcm_s16le", 0, 0, SupportsVideo: true, Category: "Production", QualitySemantics: "Intra-frame editing codec", SizeSemantics: "Large editing file", SearchTerms: "mjpeg editing camera intermediate"),
        new("audio-opus", "Opus audio", "Efficient speech and music output in an Opus container.", ".opus", null, "libopus", 0, 160, SupportsVideo: false, Category: "Audio", QualitySemantics: "160 kbps by default", SizeSemantics: "About 1.2 MiB per minute at 160 kbps", SearchTerms: "voice podcast open"),
        new("audio-alac", "Apple Lossless - ALAC", "Lossless Apple audio in an M4A container.", ".m4a", null, "alac", 0, 0, SupportsVideo: false, Category: "Audio", QualitySemantics: "Lossless audio", SizeSemantics: "Source-dependent lossless size", SearchTerms: "apple lossless music archive"),
        new("audio-ac3", "Dolby Digital - AC-3", "AC-3 audio for compatible home-theater workflows.", ".ac3", null, "ac3", 0, 384, SupportsVideo: false, Category: "Audio", QualitySemantics: "384 kbps by default", SizeSemantics: "About 2.8 MiB per minute at 384 kbps", SearchTerms: "dolby surround home theater"),
        new("audio-wav24", "WAV audio - 24-bit PCM", "Uncompressed 24-bit PCM audio for production.", ".wav", null, "pcm_s24le", 0, 0, SupportsVideo: false, Category: "Audio", QualitySemantics: "Uncompressed 24-bit PCM", SizeSemantics: "Very large fixed-rate audio", SearchTerms: "wave studio production pcm")
    ];

    /// <summary>
    /// Holds every entry, video and audio, from both this list and ProPresetCatalog.
    /// </summary>
    public static IReadOnlyList<ConversionPreset> All { get; }

    /// <summary>
    /// Because this explicit static constructor exists, the runtime runs it exactly once, just
    /// before the first access to any member of PresetCatalog, and the SourceCatalog initializer
    /// has already run by then. If anything in here throws, including the initialization of
    /// ProPresetCatalog that reading its All triggers, every later use of PresetCatalog throws
    /// TypeInitializationException. That includes Find, and with it
    /// JobConversionOptions.ToSettings.
    /// </summary>
    static PresetCatalog()
    {
        // ToList copies the 61 local entries into a new List, so the pro entries can be appended
        // without touching the collection the initializer created.
        var combined = SourceCatalog.ToList();
        // The pro entries go after the local ones, which is what lets a local entry win in Find
        // when both lists use the same id. They are read only here, so Find and All reflect
        // ProPresetCatalog.All as it stood at this moment. With n pro entries the list holds 61 +
        // n presets, the local ones at indices 0 to 60.
        combined.AddRange(ProPresetCatalog.All);
        // A get-only auto-property can still be assigned inside the static constructor. From here
        // on SourceCatalog is the combined List, and that list is what Find searches. Find
        // compares ids with string ==, which is ordinal and case-sensitive, so "mp4-h264" returns
        // the first entry while "MP4-H264" throws KeyNotFoundException.
        SourceCatalog = combined;
        // ToArray takes a separate copy, so All and SourceCatalog are two collections that hold
        // the same preset objects in the same order. Enumerating All shows every entry Find could
        // match, but if an id appears twice, Find only ever returns the earlier entry and the
        // later one can be reached only through All.
        All = SourceCatalog.ToArray();
    }

    /// <summary>
    /// Looks a preset up by id among every preset, video ones included; an earlier entry wins
    /// over a later one with the same id.
    /// </summary>
    public static ConversionPreset Find(string id)
        => SourceCatalog.FirstOrDefault(preset => preset.Id == id)
            ?? throw new KeyNotFoundException($"The preset '{id}' does not exist.");
}
