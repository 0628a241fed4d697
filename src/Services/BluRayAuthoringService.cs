using System.Globalization;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Authors a Blu-ray: each item becomes an H.264/AC-3 title (BuildBluRayTitle), and a Blu-ray muxer
/// run the way tsMuxeR is run (a meta file and an output folder, or an output .iso) writes the BDMV
/// folder and the ISO image. The muxer is the program that the BluRayMuxerPath key of branding.ini
/// names, else tsMuxeR beside the application or on PATH. The results are published into the
/// output folder as one transaction: a journal in the work folder lists each published path before
/// it moves there, a failure rolls them back, and a work folder that an ended run left behind is
/// recovered by the next run.
/// </summary>
internal sealed class BluRayAuthoringService(FfmpegLocator locator, BluRayAuthoringFaultInjection? faults = null, string? muxerPath = null)
{
    private const string WorkPrefix = ".fvc-bluray-";
    private readonly BluRayAuthoringFaultInjection _faults = faults ?? BluRayAuthoringFaultInjection.None;

    public async Task<DiscAuthoringResult> CreateAsync(IReadOnlyList<MediaItem> items, DiscAuthoringOptions options,
        IProgress<DiscAuthoringProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var estimate = DiscAuthoring.EnsureFits(items, options);
        string muxer = muxerPath ?? BrandingService.Current.Setting("BluRayMuxerPath") ?? DiscAuthoring.FindTool("tsMuxeR");
        string output = Directory.CreateDirectory(options.OutputDirectory).FullName;
        RecoverStaleWork(output);
        string work = Directory.CreateDirectory(Path.Combine(output, WorkPrefix + Guid.NewGuid().ToString("N"))).FullName;
        string journal = Path.Combine(work, "published.txt");
        var published = new List<string>();
        // The lock tells a later run's stale recovery that this work folder is still in use.
        var hold = new FileStream(Path.Combine(work, "lock"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            // Low quality is written at 720p, which needs fewer bits for the same picture.
            bool fullHd = options.Quality != DiscQuality.Low;
            var titles = await DiscAuthoring.EncodeTitlesAsync(locator, items, work,
                (item, name) => FfmpegCommandBuilder.BuildBluRayTitle(item, name + ".mkv", fullHd, estimate.VideoBitrateKbps),
                85, progress, cancellationToken);
            string meta = Path.Combine(work, "disc.meta");
            File.WriteAllLines(meta, await MetaAsync(titles, options, cancellationToken));
            string? folder = options.CreateFolder ? Path.Combine(work, "disc") : null;
            string? image = options.CreateIso ? Path.Combine(work, "disc.iso") : null;
            if (folder is not null)
            {
                progress?.Report(new DiscAuthoringProgress(85, "Writing the Blu-ray folder"));
                await DiscAuthoring.RunToolAsync(muxer, [meta, folder], cancellationToken);
            }
            if (image is not null)
            {
                progress?.Report(new DiscAuthoringProgress(92, "Writing the ISO image"));
                await DiscAuthoring.RunToolAsync(muxer, [meta, image], cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DiscAuthoringProgress(98, "Publishing"));
            if (folder is not null)
            {
                _faults.Hit(BluRayFaultPoint.BeforeFolderPublish);
                folder = Publish(folder, OutputPathService.CreateAvailableOnlinePath(output, options.DiscTitle, ""), journal, published);
                _faults.Hit(BluRayFaultPoint.AfterFolderPublish);
            }
            if (image is not null)
            {
                _faults.Hit(BluRayFaultPoint.BeforeIsoPublish);
                image = Publish(image, OutputPathService.CreateAvailableOnlinePath(output, options.DiscTitle, ".iso"), journal, published);
                _faults.Hit(BluRayFaultPoint.AfterIsoPublish);
            }
            // Removing the journal commits the publication.
            File.Delete(journal);
            progress?.Report(new DiscAuthoringProgress(100, "Completed"));
            return new DiscAuthoringResult(image, BluRayFolder: folder);
        }
        catch
        {
            // A rollback that could not finish keeps its journal, and stale recovery finishes it.
            if (RollBack(published)) File.Delete(journal);
            throw;
        }
        finally
        {
            hold.Dispose();
            if (!File.Exists(journal)) RemoveWork(work);
        }
    }

    /// <summary>
    /// The tsMuxeR meta file: every title joined into one playlist with a chapter at the start of
    /// each, the video and the audio track of each title file.
    /// </summary>
    private async Task<List<string>> MetaAsync(IReadOnlyList<string> titles, DiscAuthoringOptions options, CancellationToken cancellationToken)
    {
        var probe = new MediaProbeService(locator);
        var chapters = new List<string>();
        var start = TimeSpan.Zero;
        foreach (string title in titles)
        {
            chapters.Add(start.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture));
            start += (await probe.ProbeAsync(title, cancellationToken)).Duration;
        }
        string files = string.Join('+', titles.Select(title => $"\"{title}\""));
        return
        [
            $"MUXOPT --no-pcr-on-video-pid --new-audio-pes --blu-ray --vbr --custom-chapters={string.Join(';', chapters)} --vbv-len=500 " +
            $"--label=\"{DiscAuthoring.VolumeLabel(options.DiscTitle, "BLURAY")}\"",
            $"V_MPEG4/ISO/AVC, {files}, track=1",
            $"A_AC3, {files}, track=2"
        ];
    }

    /// <summary>
    /// Moves a made result to its final name; the journal lists the name first, so that a run that
    /// ends during the move still knows what to take back.
    /// </summary>
    private static string Publish(string source, string target, string journal, List<string> published)
    {
        File.AppendAllLines(journal, [target]);
        published.Add(target);
        if (Directory.Exists(source)) Directory.Move(source, target);
        else File.Move(source, target);
        return target;
    }

    /// <summary>
    /// Removes what a run published, newest first; false when something stayed.
    /// </summary>
    private bool RollBack(IEnumerable<string> published)
    {
        bool complete = true;
        foreach (string path in published.Reverse())
        {
            try
            {
                if (Directory.Exists(path))
                {
                    if (_faults.FailFolderRollback) throw new IOException("Injected Blu-ray folder rollback failure.");
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    if (_faults.FailIsoRollback) throw new IOException("Injected Blu-ray ISO rollback failure.");
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { complete = false; }
        }
        return complete;
    }

    /// <summary>
    /// A work folder whose lock no running authoring holds was left by a run that ended without
    /// cleaning up: what its journal lists was never committed and is rolled back, then the folder
    /// goes. One that cannot be recovered now is left for a later run.
    /// </summary>
    private void RecoverStaleWork(string output)
    {
        foreach (string stale in Directory.EnumerateDirectories(output, WorkPrefix + "*"))
        {
            try
            {
                _faults.Hit(BluRayFaultPoint.StaleRecovery);
                using (new FileStream(Path.Combine(stale, "lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) { }
                string journal = Path.Combine(stale, "published.txt");
                if (File.Exists(journal) && !RollBack(File.ReadAllLines(journal))) continue;
                Directory.Delete(stale, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The work folder goes once the run is committed or rolled back; one that cannot be removed
    /// now is stale work for the next run.
    /// </summary>
    private void RemoveWork(string work)
    {
        try
        {
            _faults.Hit(BluRayFaultPoint.TransactionCleanup);
            if (_faults.FailTransactionCleanup) throw new IOException("Injected Blu-ray transaction cleanup failure.");
            Directory.Delete(work, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
