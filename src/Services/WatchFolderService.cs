using System.IO;
using System.Threading.Channels;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Converts the media files that appear in a folder, one after another, with settings fixed when
/// watching starts. It holds no window, so the watch-folder window only shows what it reports.
/// </summary>
public sealed class WatchFolderService : IDisposable
{
    /// <summary>
    /// A file still being copied in keeps growing; it is converted once its size holds still for
    /// this long and it can be opened without sharing.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(1);

    private readonly MediaProbeService _probe;
    private readonly ConversionService _conversion;
    private readonly ConversionSettings _settings;
    private readonly HardwareCapabilities _hardware;
    private readonly FileSystemWatcher _watcher;
    private readonly Channel<string> _pending = Channel.CreateUnbounded<string>();
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Raised on a worker thread after each file, whether it was converted or failed.
    /// </summary>
    public event EventHandler<ConversionResult>? FileFinished;

    public WatchFolderService(FfmpegLocator locator, string folder, ConversionSettings settings, HardwareCapabilities hardware)
    {
        // Outputs written into the watched folder would appear there and be converted again, and
        // again after that.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(settings.OutputDirectory)), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(LocalizationService.Current.Text("Choose an output folder other than the watched folder."));
        _probe = new MediaProbeService(locator);
        _conversion = new ConversionService(locator);
        _settings = settings;
        _hardware = hardware;
        _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = false };
        _watcher.Created += (_, e) => Enqueue(e.FullPath);
        // A download or copy that finishes by renaming its partial file arrives as a rename.
        _watcher.Renamed += (_, e) => Enqueue(e.FullPath);
        _watcher.EnableRaisingEvents = true;
        _ = Task.Run(WorkAsync);
    }

    private void Enqueue(string path)
    {
        if (MediaProbeService.SupportedExtensions.Contains(Path.GetExtension(path))) _pending.Writer.TryWrite(path);
    }

    private async Task WorkAsync()
    {
        var token = _lifetime.Token;
        try
        {
            await foreach (string path in _pending.Reader.ReadAllAsync(token))
            {
                ConversionResult result;
                try
                {
                    if (!await WaitUntilCompleteAsync(path, token)) continue;
                    var item = await _probe.ProbeAsync(path, token);
                    result = (await _conversion.ConvertBatchAsync([item], _settings, _hardware, token))[0];
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    result = new ConversionResult(new MediaItem { FilePath = path, Title = Path.GetFileNameWithoutExtension(path) }, false, null, ex.Message, null);
                }
                FileFinished?.Invoke(this, result);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// False when the file went away before it settled.
    /// </summary>
    private static async Task<bool> WaitUntilCompleteAsync(string path, CancellationToken token)
    {
        long lastSize = -1;
        while (File.Exists(path))
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                long size = new FileInfo(path).Length;
                if (size > 0 && size == lastSize) return true;
                lastSize = size;
            }
            catch (IOException) { lastSize = -1; }
            await Task.Delay(SettleDelay, token);
        }
        return false;
    }

    /// <summary>
    /// Stops watching and cancels the running conversion, which kills its ffmpeg.
    /// </summary>
    public void Dispose()
    {
        _watcher.Dispose();
        _pending.Writer.TryComplete();
        _lifetime.Cancel();
    }
}
