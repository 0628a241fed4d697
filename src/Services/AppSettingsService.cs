using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// The main window's choices between sessions. Enum-like values are stored as names and parsed by
/// the window, so a hand-edited or outdated value falls back there instead of failing the load.
/// </summary>
public sealed class AppSettings
{
    public string ThemeMode { get; set; } = "Dark";
    public string? Language { get; set; }
    /// <summary>
    /// Never blank by default, because conversion creates this folder before writing.
    /// </summary>
    public string OutputDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), AppDataPaths.ProductFolder);
    public string LastPresetId { get; set; } = "mp4-h264";
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public int AudioBitrate { get; set; } = 192;
    public int Quality { get; set; } = 22;
    public bool UseHardwareAcceleration { get; set; } = true;
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; }
    public string HdrHandling { get; set; } = "Auto";
    public string RateMode { get; set; } = "Quality";
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }
    public ProEncodingOptions? EncodingOptions { get; set; }
    public string JoinStrategy { get; set; } = "Auto";
    public bool CheckYtDlpUpdatesOnStartup { get; set; } = true;
    public bool SaveNextToSource { get; set; }
}

/// <summary>
/// Settings live in settings.json under the product folder unless a path is given.
/// </summary>
public sealed class AppSettingsService(string? path = null)
{
    public string SettingsPath { get; } = Path.GetFullPath(path ?? AppDataPaths.UnderProduct("settings.json"));

    /// <summary>
    /// Never throws: a missing, oversized or damaged file gives the defaults, so a bad file can
    /// never keep the window from opening.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            return File.Exists(SettingsPath) ? JsonFileStore.Read<AppSettings>(SettingsPath, 256 * 1024) : new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings) => JsonFileStore.Write(SettingsPath, settings);
}
