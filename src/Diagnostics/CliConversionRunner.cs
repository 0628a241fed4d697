/*
 * Runs a batch conversion with no window from command-line arguments and writes one result line
 * per file. RunAsync parses the options and files, resolves the preset and builds one settings
 * object for the whole run. It then checks ffmpeg and the output folder before it probes and
 * converts each file in order. Usage errors give exit code 2; setup failures and failed files give
 * 1.
 */
using System.IO;
using FreeVideoConverter.Models;
using FreeVideoConverter.Presentation;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Diagnostics;

/// <summary>
/// Converts files from the command line without opening the window, for scripts and support
/// runs; App hands it the arguments that follow <see cref="ConvertSwitch"/>.
/// </summary>
public static class CliConversionRunner
{
    public const string ConvertSwitch = "--convert";
    public const string DiagnosticSwitch = "--diagnostic";

    /// <summary>
    /// Describes exactly what App accepts; it is shown by "Command-line help" and printed with
    /// every usage error.
    /// </summary>
    public static string HelpText { get; } =
        """
        FreeVideoConverter [files...]
            Opens the window with the given media files in the queue.

        FreeVideoConverter --diagnostic [files...]
            Opens the window without update checks, prompts or recovery saves.

        FreeVideoConverter --convert --preset <id> --output <folder> <files...>
            Converts each file with the preset into the folder without opening the window,
            and prints one result line per file. <id> is a preset id from the preset list,
            for example mp3 or flac. --convert must be the first argument.
            Exit code: 0 when every file was converted, 1 when a file failed,
            2 when the command line is incomplete or names an unknown preset.
        """;

    /// <summary>
    /// Each file is probed and converted in turn with the preset's own defaults and software
    /// encoding; a failed file does not stop the ones after it.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> arguments, TextWriter output, CancellationToken cancellationToken = default)
    {
        string? presetId = null, outputFolder = null;
        List<string> files = [];
        for (int index = 0; index < arguments.Count; index++)
        {
            switch (arguments[index])
            {
                // The guard needs a value after the option, so a trailing "--preset" fails it and
                // is reported by the next case as an unknown option. A repeated option keeps its
                // last value, and the token after it is taken even if it starts with "--".
                case "--preset" when index + 1 < arguments.Count: presetId = arguments[++index]; break;
                case "--output" when index + 1 < arguments.Count: outputFolder = arguments[++index]; break;
                case var option when option.StartsWith("--", StringComparison.Ordinal):
                    return Usage(output, T("Unknown option {0}.", option));
                // Anything that does not start with "--" is a file, so "--diagnostic" after
                // --convert is rejected as an unknown option.
                default: files.Add(arguments[index]); break;
            }
        }
        if (presetId is null || string.IsNullOrWhiteSpace(outputFolder) || files.Count == 0)
            return Usage(output, T("A preset, an output folder and at least one file are required."));
        // Ids are compared ordinally, so an id typed in a different case counts as unknown.
        if (PresetCatalog.All.FirstOrDefault(preset => preset.Id == presetId) is not { } chosen)
            return Usage(output, T("Unknown preset {0}.", presetId));

        // Relative folders and files resolve against the process's current directory, and hardware
        // encoding is off for every file.
        var settings = new PresetDescriptor(chosen).CreateSettings(Path.GetFullPath(outputFolder), JoinStrategy.Auto) with { UseHardwareAcceleration = false };
        var locator = new FfmpegLocator();
        int failed = 0;
        try
        {
            // A missing ffmpeg or a folder that cannot be created ends the run with 1 before any
            // file is tried.
            locator.EnsureAvailable();
            Directory.CreateDirectory(settings.OutputDirectory);
        }
        catch (Exception ex)
        {
            output.WriteLine(T("Failed: {0}", ex.Message));
            return 1;
        }
        var probe = new MediaProbeService(locator);
        var conversion = new ConversionService(locator);
        foreach (var file in files)
        {
            ConversionResult result;
            // Cancellation is not caught here, so it leaves RunAsync as an exception rather than
            // as an exit code.
            try
            {
                var item = await probe.ProbeAsync(Path.GetFullPath(file), cancellationToken);
                var batch = await conversion.ConvertBatchAsync([item], settings, HardwareCapabilities.None, cancellationToken);
                // The segment outputs of this one item are folded into a single result, and its
                // Success decides the file's line.
                result = ConversionService.AggregateSegmentResults(item, settings.OutputDirectory, batch);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                output.WriteLine(T("Failed: {0}: {1}", file, ex.Message));
                failed++;
                continue;
            }
            if (!result.Success) failed++;
            // When the result names no output path, the output folder is printed instead.
            output.WriteLine(result.Success ? T("Converted: {0} -> {1}", file, result.OutputPath ?? settings.OutputDirectory) : T("Failed: {0}: {1}", file, result.Error ?? T("Unknown")));
        }
        // For example, with two files where the second fails, both lines are printed and the
        // result is 1.
        return failed == 0 ? 0 : 1;
    }

    private static int Usage(TextWriter output, string message)
    {
        output.WriteLine(message);
        output.WriteLine(HelpText);
        return 2;
    }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
