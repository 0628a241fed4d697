using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// A user's saved output settings on top of a built-in preset. It holds the same choices as
/// JobConversionOptions except the folder and join strategy, which belong to the moment of use.
/// </summary>
public sealed class CustomPresetProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string BasePresetId { get; set; } = "mp4-h264";
    public bool IsFavorite { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public int AudioBitrate { get; set; } = 192;
    public int Quality { get; set; } = 22;
    public bool UseHardwareAcceleration { get; set; } = true;
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; }
    public HdrHandling HdrHandling { get; set; }
    public EncodingRateMode RateMode { get; set; }
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }
    public ProEncodingOptions EncodingOptions { get; set; } = new();

    /// <summary>
    /// Built at read time so it follows the interface language, e.g. "MP3 audio · Same as source ·
    /// Quality 22 · 192 kbps".
    /// </summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            var text = LocalizationService.Current;
            string rate = RateMode switch
            {
                EncodingRateMode.AverageBitrate => text.Text("{0} kbps", VideoBitrateKbps),
                EncodingRateMode.TargetSize => text.Text("{0} MB target", TargetSizeMb),
                _ => text.Text("Quality {0}", Quality)
            };
            string preset = PresetCatalog.All.FirstOrDefault(preset => preset.Id == BasePresetId)?.LocalizedName ?? BasePresetId;
            return string.Join(" · ", preset, text.Text(Resolution), rate, text.Text("{0} kbps", AudioBitrate));
        }
    }

    /// <summary>
    /// A new profile with a fresh Id; callers that replace an existing profile copy its Id back. The
    /// settings properties carry JobConversionOptions' names, so both directions go through the job
    /// form as JSON and a setting added to both classes is carried without a mapping to update.
    /// </summary>
    public static CustomPresetProfile FromSettings(string name, ConversionSettings settings)
    {
        var profile = JsonSerializer.SerializeToElement(JobConversionOptions.From(settings)).Deserialize<CustomPresetProfile>()!;
        profile.Name = name;
        profile.BasePresetId = settings.Preset.Id;
        return profile;
    }

    /// <summary>
    /// Resolves the base preset exactly as a job's own settings are, so an unknown one fails the
    /// same way.
    /// </summary>
    public ConversionSettings ToSettings(string outputDirectory, JoinStrategy joinStrategy)
    {
        var options = JsonSerializer.SerializeToElement(this).Deserialize<JobConversionOptions>()!;
        options.PresetId = BasePresetId;
        options.OutputDirectory = outputDirectory;
        return options.ToSettings(joinStrategy);
    }
}

/// <summary>
/// Custom presets live in custom-presets.json; single presets travel as .fvcpreset files.
/// </summary>
public sealed class CustomPresetService(string? path = null)
{
    private const long MaximumFileBytes = 4 * 1024 * 1024;
    public string StorePath { get; } = Path.GetFullPath(path ?? AppDataPaths.UnderProduct("custom-presets.json"));

    /// <summary>
    /// Throws for a damaged file rather than returning an empty list, so the next save cannot wipe
    /// presets that were only unreadable.
    /// </summary>
    public List<CustomPresetProfile> Load()
        => File.Exists(StorePath) ? JsonFileStore.Read<List<CustomPresetProfile>>(StorePath, MaximumFileBytes) : [];

    public void Save(IEnumerable<CustomPresetProfile> profiles) => JsonFileStore.Write(StorePath, profiles.ToList());

    /// <summary>
    /// Imports are always appended, so the profile gets a fresh Id that cannot collide with one in
    /// the list; a file whose name or base preset this program cannot use is refused.
    /// </summary>
    public CustomPresetProfile Import(string path)
    {
        var profile = JsonFileStore.Read<CustomPresetProfile>(path, 64 * 1024);
        string name = profile.Name?.Trim() ?? "";
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl))
            throw new InvalidDataException(LocalizationService.Current.Text("Enter a preset name with 1 to 80 printable characters."));
        profile.EncodingOptions ??= new();
        try { profile.ToSettings("", JoinStrategy.Auto); }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidDataException(LocalizationService.Current.Text("The preset is based on an output format that is not available."), ex);
        }
        profile.Name = name;
        profile.Id = Guid.NewGuid().ToString("N");
        profile.ModifiedUtc = DateTimeOffset.UtcNow;
        return profile;
    }

    public static void Export(string path, CustomPresetProfile profile) => JsonFileStore.Write(path, profile);

    /// <summary>
    /// Matches the query anywhere in the name or summary, ignoring case; a blank query keeps all.
    /// </summary>
    public static IEnumerable<CustomPresetProfile> Filter(IEnumerable<CustomPresetProfile> profiles, string query, bool favoritesOnly)
        => profiles.Where(profile => (!favoritesOnly || profile.IsFavorite)
            && (string.IsNullOrWhiteSpace(query)
                || profile.Name.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase)
                || profile.Summary.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase)));
}
