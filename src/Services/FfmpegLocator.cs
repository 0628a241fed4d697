using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>
/// Finds the media engine: ffmpeg and ffprobe beside the application (also in an ffmpeg or
/// ffmpeg\bin folder there), then on PATH. Other tools are found the same way.
/// </summary>
public sealed class FfmpegLocator
{
    public string FfmpegPath => Find("ffmpeg") ?? ExecutableName("ffmpeg");
    public string FfprobePath => Find("ffprobe") ?? ExecutableName("ffprobe");

    /// <summary>
    /// Throws when ffmpeg or ffprobe cannot be found, so that nothing starts a job that cannot run.
    /// </summary>
    public void EnsureAvailable()
    {
        if (Find("ffmpeg") is null || Find("ffprobe") is null)
            throw new FileNotFoundException(LocalizationService.Current.Text("FFmpeg and FFprobe were not found next to the application or on PATH."));
    }

    /// <summary>
    /// The full path of a tool, or null when it is neither beside the application nor on PATH.
    /// </summary>
    public static string? Find(string tool)
    {
        string name = ExecutableName(tool);
        string baseDirectory = AppContext.BaseDirectory;
        var candidates = new List<string>
        {
            Path.Combine(baseDirectory, name),
            Path.Combine(baseDirectory, "ffmpeg", name),
            Path.Combine(baseDirectory, "ffmpeg", "bin", name)
        };
        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try { candidates.Add(Path.Combine(folder.Trim('"'), name)); }
            catch (ArgumentException) { }
        }
        return candidates.FirstOrDefault(File.Exists);
    }

    public static string ExecutableName(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;
}
