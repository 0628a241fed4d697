/*
 * Gives each test a uniquely named temporary folder that is deleted on dispose. Clip generates
 * media into that folder by running ffmpeg through Run, and Run returns a tool's standard output
 * or throws with its error text.
 */
using System.Diagnostics;

namespace FreeVideoConverter.Tests;

/// <summary>
/// A temporary folder with media made by ffmpeg's lavfi sources; deleted on dispose.
/// </summary>
internal sealed class TestMedia : IDisposable
{
    /// <summary>
    /// The GUID in "N" form is 32 hex digits without hyphens, so parallel tests never share a
    /// folder.
    /// </summary>
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fvc-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// A clip of testsrc video (unless size is null) and the given number of sine audio tracks.
    /// </summary>
    public string Clip(string name, double seconds, int audioTracks = 1, string? size = "320x240", int rate = 25, params string[] extra)
    {
        // -y lets ffmpeg replace an existing output, and loglevel error keeps stderr down to real
        // failures for the exception message.
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-y" };
        // Invariant culture keeps the decimal point, so 1.5 is never written as "1,5".
        string duration = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (size is not null) arguments.AddRange(["-f", "lavfi", "-i", $"testsrc=size={size}:rate={rate}:duration={duration}"]);
        for (int index = 0; index < audioTracks; index++)
            arguments.AddRange(["-f", "lavfi", "-i", $"sine=frequency={440 + 110 * index}:duration={duration}"]);
        int inputs = (size is null ? 0 : 1) + audioTracks;
        // Mapping every input keeps all audio tracks; without the maps ffmpeg would pick only one
        // stream of each kind.
        for (int index = 0; index < inputs; index++) arguments.AddRange(["-map", index.ToString()]);
        // Extra arguments come after the maps and before the output path, so ffmpeg applies them
        // as output options.
        arguments.AddRange(extra);
        string path = PathOf(name);
        arguments.Add(path);
        Run("ffmpeg", arguments);
        return path;
    }

    public static string Run(string tool, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can block
        // the process before it exits.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool} failed: {error.Result}");
        return output;
    }

    public void Dispose()
    {
        // An IOException, such as a file still in use, is ignored so cleanup cannot fail a test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
