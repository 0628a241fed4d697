/*
 * Holds the choices for one conversion in three shapes: an immutable ConversionSettings that
 * carries the resolved preset object, a mutable JobConversionOptions that stores only the preset
 * id, and DiscAuthoringOptions for disc output. From copies a ConversionSettings into
 * JobConversionOptions member by member. ToSettings goes back the other way by looking the id up
 * in PresetCatalog, so the preset is found again rather than carried along. JoinFiles,
 * JoinStrategy and SampleDuration exist only on the record and do not survive that round trip.
 */
namespace FreeVideoConverter.Models;

/// <summary>
/// Every member is init-only, so a changed copy needs a with-expression, and record equality
/// compares the objects member by member.
/// </summary>
public sealed record ConversionSettings
{
    /// <summary>
    /// The required modifier forces every object initializer to assign Preset and OutputDirectory,
    /// because the record gives neither one a default.
    /// </summary>
    public required ConversionPreset Preset { get; init; }
    public required string OutputDirectory { get; init; }
    public string Resolution { get; init; } = "Same as source";
    public string FrameRate { get; init; } = "Same as source";
    /// <summary>
    /// The defaults 22 and 192 equal the two numbers on the mp4-h264 catalog entry, and mp4-h264 is
    /// also the default PresetId of JobConversionOptions.
    /// </summary>
    public int Quality { get; init; } = 22;
    public int AudioBitrate { get; init; } = 192;
    public bool UseHardwareAcceleration { get; init; } = true;
    public string PreferredHardwareEncoder { get; init; } = "Auto";
    public bool PreserveMetadata { get; init; } = true;
    public bool PreserveAllTracks { get; init; }
    public HdrHandling HdrHandling { get; init; } = HdrHandling.PreserveWhenSupported;
    public EncodingRateMode RateMode { get; init; } = EncodingRateMode.Quality;
    public int VideoBitrateKbps { get; init; } = 4000;
    public int TargetSizeMb { get; init; } = 700;
    public bool TwoPass { get; init; }
    public double TargetSizeTolerancePercent { get; init; } = 5.0;
    public int TargetSizeMaximumAttempts { get; init; } = 3;
    public bool JoinFiles { get; init; }
    public JoinStrategy JoinStrategy { get; init; } = JoinStrategy.Auto;
    public ProEncodingOptions EncodingOptions { get; init; } = new();
    /// <summary>
    /// When set, only this many seconds from the start of the trim window are converted, for a
    /// quick sample of the settings.
    /// </summary>
    public double? SampleDuration { get; init; }
}

/// <summary>
/// Mutable counterpart of ConversionSettings that keeps the preset as an id string and has no join
/// or sample-duration members, so it can be edited per job and resolved later.
/// </summary>
public sealed class JobConversionOptions
{
    /// <summary>
    /// This value must be the id of a preset that PresetCatalog.Find knows, video or audio, when
    /// ToSettings runs.
    /// </summary>
    public string PresetId { get; set; } = "mp4-h264";
    public string OutputDirectory { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public int Quality { get; set; } = 22;
    public int AudioBitrate { get; set; } = 192;
    public bool UseHardwareAcceleration { get; set; } = true;
    public string PreferredHardwareEncoder { get; set; } = "Auto";
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; }
    public HdrHandling HdrHandling { get; set; } = HdrHandling.PreserveWhenSupported;
    public EncodingRateMode RateMode { get; set; } = EncodingRateMode.Quality;
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }
    public double TargetSizeTolerancePercent { get; set; } = 5.0;
    public int TargetSizeMaximumAttempts { get; set; } = 3;
    public ProEncodingOptions EncodingOptions { get; set; } = new();

    /// <summary>
    /// MemberwiseClone makes a shallow copy: the strings are shared, which is harmless because
    /// strings are immutable, but if ProEncodingOptions is a class the clone and the original share
    /// one EncodingOptions instance.
    /// </summary>
    public JobConversionOptions Clone() => (JobConversionOptions)MemberwiseClone();

    /// <summary>
    /// SampleDuration, JoinFiles and JoinStrategy are not copied. For example, a record with
    /// SampleDuration 10 and JoinFiles true that goes through From and then ToSettings() comes back
    /// with a null SampleDuration, JoinFiles false and JoinStrategy Auto, and its preset is
    /// whatever entry Find returns first for that id.
    /// </summary>
    public static JobConversionOptions From(ConversionSettings settings) => new()
    {
        PresetId = settings.Preset.Id,
        OutputDirectory = settings.OutputDirectory,
        Resolution = settings.Resolution,
        FrameRate = settings.FrameRate,
        Quality = settings.Quality,
        AudioBitrate = settings.AudioBitrate,
        UseHardwareAcceleration = settings.UseHardwareAcceleration,
        PreferredHardwareEncoder = settings.PreferredHardwareEncoder,
        PreserveMetadata = settings.PreserveMetadata,
        PreserveAllTracks = settings.PreserveAllTracks,
        HdrHandling = settings.HdrHandling,
        RateMode = settings.RateMode,
        VideoBitrateKbps = settings.VideoBitrateKbps,
        TargetSizeMb = settings.TargetSizeMb,
        TwoPass = settings.TwoPass,
        TargetSizeTolerancePercent = settings.TargetSizeTolerancePercent,
        TargetSizeMaximumAttempts = settings.TargetSizeMaximumAttempts,
        EncodingOptions = settings.EncodingOptions
    };

    /// <summary>
    /// Throws KeyNotFoundException when no preset has a matching id. JoinFiles is always false
    /// here, and the join strategy comes only from the argument.
    /// </summary>
    public ConversionSettings ToSettings(JoinStrategy joinStrategy = JoinStrategy.Auto) => new()
    {
        Preset = PresetCatalog.Find(PresetId),
        OutputDirectory = OutputDirectory,
        Resolution = Resolution,
        FrameRate = FrameRate,
        Quality = Quality,
        AudioBitrate = AudioBitrate,
        UseHardwareAcceleration = UseHardwareAcceleration,
        PreferredHardwareEncoder = PreferredHardwareEncoder,
        PreserveMetadata = PreserveMetadata,
        PreserveAllTracks = PreserveAllTracks,
        HdrHandling = HdrHandling,
        RateMode = RateMode,
        VideoBitrateKbps = VideoBitrateKbps,
        TargetSizeMb = TargetSizeMb,
        TwoPass = TwoPass,
        TargetSizeTolerancePercent = TargetSizeTolerancePercent,
        TargetSizeMaximumAttempts = TargetSizeMaximumAttempts,
        JoinFiles = false,
        JoinStrategy = joinStrategy,
        EncodingOptions = EncodingOptions
    };
}

/// <summary>
/// Standard, Capacity, Quality and MenuTheme have no initializer, so they start at their enum's
/// zero value unless set. Widescreen, CreateFolder and CreateIso start as true.
/// </summary>
public sealed class DiscAuthoringOptions
{
    public required string OutputDirectory { get; init; }
    public string DiscTitle { get; init; } = "My Video DVD";
    public DiscStandard Standard { get; init; }
    public DiscCapacity Capacity { get; init; }
    public DiscQuality Quality { get; init; }
    public bool Widescreen { get; init; } = true;
    public DiscMenuTheme MenuTheme { get; init; }
    public bool CreateFolder { get; init; } = true;
    public bool CreateIso { get; init; } = true;
}
