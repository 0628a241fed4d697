using System.Diagnostics;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// What a disc run made: the ISO image and the DVD or Blu-ray folder, each null when it was not
/// asked for.
/// </summary>
public sealed record DiscAuthoringResult(string? IsoPath, string? DvdFolder = null, string? BluRayFolder = null);

/// <summary>
/// Progress of a whole disc run. Stage is an English key that the dialog translates.
/// </summary>
public sealed record DiscAuthoringProgress(double Percent, string Stage);

/// <summary>
/// How the queue fills the chosen disc: its running time, the video rate the titles get and the
/// size that makes, against what the disc holds.
/// </summary>
public sealed record DiscFitEstimate(TimeSpan Duration, int VideoBitrateKbps, long EstimatedBytes, long CapacityBytes)
{
    public bool Fits => EstimatedBytes <= CapacityBytes;
}

/// <summary>
/// The steps the DVD and Blu-ray services share: the bitrate plan, the title encodes and the outside
/// authoring tools, which are found the way ffmpeg is (beside the application, then on PATH).
/// </summary>
internal static class DiscAuthoring
{
    /// <summary>
    /// A twentieth of the disc is kept for the file system, the navigation data and mux overhead.
    /// </summary>
    private const double Payload = 0.95;

    public static DiscFitEstimate Estimate(IReadOnlyList<MediaItem> items, DiscAuthoringOptions options)
    {
        long capacity = options.Capacity switch
        {
            DiscCapacity.Dvd5 => 4_700_372_992,
            DiscCapacity.Dvd9 => 8_543_666_176,
            DiscCapacity.Bd25 => 25_025_314_816,
            _ => 50_050_629_632
        };
        bool bluRay = options.Capacity >= DiscCapacity.Bd25;
        // The limits are BuildDvdTitle's and BuildBluRayTitle's clamps, the audio their AC-3 rate;
        // the fixed qualities are the DVD presets' rates and their Blu-ray counterparts.
        (int minimum, int maximum, int audio) = bluRay ? (5000, 25000, 448) : (1500, 8000, 192);
        double seconds = items.Sum(item => Duration(item).TotalSeconds);
        double fit = seconds > 0 ? capacity * Payload * 8 / 1000 / seconds - audio : maximum;
        int video = (int)Math.Clamp(options.Quality switch
        {
            DiscQuality.High => bluRay ? 25000 : 7000,
            DiscQuality.Medium => bluRay ? 15000 : 5500,
            DiscQuality.Low => bluRay ? 8000 : 3000,
            _ => fit
        }, minimum, maximum);
        return new DiscFitEstimate(TimeSpan.FromSeconds(seconds), video, (long)((video + audio) * 125 * seconds / Payload), capacity);
    }

    /// <summary>
    /// Refuses a queue that does not fit before anything is encoded, so no time is spent on a disc
    /// that cannot be written.
    /// </summary>
    public static DiscFitEstimate EnsureFits(IReadOnlyList<MediaItem> items, DiscAuthoringOptions options)
    {
        var estimate = Estimate(items, options);
        if (!estimate.Fits)
            throw new InvalidOperationException(LocalizationService.Current.Text(
                "The titles need about {0:0.0} GB, more than the {1:0.0} GB the disc holds. Choose a larger disc, a lower quality or fewer titles.",
                estimate.EstimatedBytes / 1e9, estimate.CapacityBytes / 1e9));
        return estimate;
    }

    /// <summary>
    /// The length an item gives, by Build's rule: the trim window, or the whole item when the trim
    /// is empty.
    /// </summary>
    private static TimeSpan Duration(MediaItem item)
    {
        var start = item.TrimStart ?? TimeSpan.Zero;
        var end = item.TrimEnd ?? item.Duration;
        return end > start ? end - start : item.Duration;
    }

    /// <summary>
    /// Encodes each item into the work folder as title01, title02, ... through ConversionService,
    /// over the first <paramref name="share"/> percent of the run, each title by its length.
    /// </summary>
    public static async Task<List<string>> EncodeTitlesAsync(FfmpegLocator locator, IReadOnlyList<MediaItem> items, string work,
        Func<MediaItem, string, FfmpegJob> build, double share, IProgress<DiscAuthoringProgress>? progress, CancellationToken cancellationToken)
    {
        var conversion = new ConversionService(locator);
        conversion.ProgressChanged += (_, update) => progress?.Report(new DiscAuthoringProgress(update.Percent, "Encoding the titles"));
        double total = items.Sum(item => Math.Max(Duration(item).TotalSeconds, 0.001)), done = 0;
        var titles = new List<string>();
        foreach (var item in items)
        {
            double seconds = Math.Max(Duration(item).TotalSeconds, 0.001);
            string name = Path.Combine(work, $"title{titles.Count + 1:00}");
            var job = await Task.Run(() => build(item, name), cancellationToken);
            titles.Add(await conversion.RunJobAsync(item, job, share * done / total, share * seconds / total, cancellationToken));
            done += seconds;
        }
        return titles;
    }

    /// <summary>
    /// The first of the tools found, or a message naming the first.
    /// </summary>
    public static string FindTool(params string[] names) =>
        names.Select(FfmpegLocator.Find).FirstOrDefault(path => path is not null)
        ?? throw new FileNotFoundException(LocalizationService.Current.Text("{0} was not found next to the application or on PATH.", names[0]));

    /// <summary>
    /// An ISO 9660 volume id holds at most 32 of A-Z, 0-9 and "_", so the disc title is made into one.
    /// </summary>
    public static string VolumeLabel(string title, string fallback)
    {
        string label = new string(title.ToUpperInvariant().Select(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9' ? character : '_')
            .Take(32).ToArray()).Trim('_');
        return label.Length == 0 ? fallback : label;
    }

    /// <summary>
    /// Runs an authoring tool; spumux reads its stream from standard input and writes it to standard
    /// output, so a file can be fed in and the output kept. Cancelling kills the process tree.
    /// </summary>
    public static async Task RunToolAsync(string tool, IEnumerable<string> arguments, CancellationToken cancellationToken,
        string? input = null, string? output = null)
    {
        var info = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = input is not null,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + Path.GetFileName(tool) + ".");
        using var cancel = cancellationToken.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var feed = input is null ? Task.CompletedTask : Task.Run(async () =>
        {
            // A tool that stops early closes the pipe; its exit code tells why.
            try
            {
                await using (var source = File.OpenRead(input)) await source.CopyToAsync(process.StandardInput.BaseStream);
                process.StandardInput.Close();
            }
            catch (IOException) { }
        });
        if (output is null) await process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        else
        {
            await using var target = File.Create(output);
            await process.StandardOutput.BaseStream.CopyToAsync(target);
        }
        await Task.WhenAll(feed, process.WaitForExitAsync(CancellationToken.None));
        cancellationToken.ThrowIfCancellationRequested();
        string log = await error;
        if (process.ExitCode != 0)
            throw new InvalidOperationException(LocalizationService.Current.Text("{0} failed: {1}", Path.GetFileNameWithoutExtension(tool),
                log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? ""));
    }
}
