using System.IO;
using System.Windows;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// Watches a folder while the window is open and lists what WatchFolderService converted or
/// could not convert.
/// </summary>
public partial class WatchFolderWindow : Window
{
    private readonly FfmpegLocator _locator = new();
    /// <summary>
    /// Settings are read once, when the window is built, so choices saved elsewhere afterwards are
    /// not picked up while it stays open.
    /// </summary>
    private readonly AppSettings _saved = new AppSettingsService().Load();
    private readonly CancellationTokenSource _lifetime = new();
    private WatchFolderService? _service;

    public WatchFolderWindow()
    {
        InitializeComponent();
        OutputFolderText.Text = _saved.OutputDirectory;
        LocalizationService.Current.Apply(this);
        LocalizationService.MarkLiveText(StatusText);
        // Cancelling the lifetime token ends a hardware detection still in progress, and disposing
        // the service stops the watch when the window closes.
        Closed += (_, _) => { _lifetime.Cancel(); _service?.Dispose(); };
    }

    private void BrowseWatched_Click(object sender, RoutedEventArgs e) => BrowseInto(WatchedFolderText, T("Choose a folder to watch"));

    private void BrowseOutput_Click(object sender, RoutedEventArgs e) => BrowseInto(OutputFolderText, T("Choose output folder"));

    private void BrowseInto(System.Windows.Controls.TextBox target, string title)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = target.Text };
        if (dialog.ShowDialog(this) == true) target.Text = dialog.FolderName;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // One button both starts and stops: a live service means the folder is being watched, so
        // this click stops it.
        if (_service is not null)
        {
            _service.Dispose();
            _service = null;
            SetWatching(false);
            StatusText.Text = T("Stopped watching.");
            return;
        }
        // Disabled while the start awaits detection so a second click cannot create a second
        // service; the finally block re-enables it on every path.
        StartButton.IsEnabled = false;
        try
        {
            string watched = WatchedFolderText.Text.Trim(), output = OutputFolderText.Text.Trim();
            // Thrown rather than shown directly so that every failure reaches the same catch,
            // which puts the message in the status text.
            if (!Directory.Exists(watched)) throw new DirectoryNotFoundException(T("Choose an existing folder to watch."));
            _locator.EnsureAvailable();
            Directory.CreateDirectory(output);
            var hardware = _saved.UseHardwareAcceleration
                ? await new HardwareEncoderService(_locator).DetectAsync(_lifetime.Token)
                : HardwareCapabilities.None;
            // The window may have closed during detection; Closed has already run by then, so a
            // service created now would never be disposed.
            if (_lifetime.IsCancellationRequested) return;
            _service = new WatchFolderService(_locator, watched, SavedSettings(output), hardware);
            // ShowResult changes controls, so it is posted to the window's dispatcher instead of
            // running in the event handler.
            _service.FileFinished += (_, result) => Dispatcher.BeginInvoke(() => ShowResult(result));
            SetWatching(true);
            StatusText.Text = T("Watching {0}", watched);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { StartButton.IsEnabled = true; }
    }

    private void SetWatching(bool watching)
    {
        StartButton.Content = T(watching ? "Stop watching" : "Start watching");
        WatchedFolderText.IsEnabled = OutputFolderText.IsEnabled = !watching;
    }

    private void ShowResult(ConversionResult result)
    {
        // Inserting at index 0 keeps the newest result at the top.
        ResultList.Items.Insert(0, result.Success
            ? T("Converted {0} to {1}", result.Item.FileName, result.OutputPath ?? "")
            : T("Failed {0}: {1}", result.Item.FileName, result.Error ?? ""));
    }

    /// <summary>
    /// The main window's saved choices, read the way it reads them at startup.
    /// </summary>
    private ConversionSettings SavedSettings(string outputDirectory) => new()
    {
        Preset = PresetCatalog.All.FirstOrDefault(preset => preset.Id == _saved.LastPresetId) ?? PresetCatalog.All[0],
        OutputDirectory = outputDirectory,
        Resolution = _saved.Resolution,
        FrameRate = _saved.FrameRate,
        AudioBitrate = _saved.AudioBitrate,
        Quality = _saved.Quality,
        UseHardwareAcceleration = _saved.UseHardwareAcceleration,
        PreserveMetadata = _saved.PreserveMetadata,
        PreserveAllTracks = _saved.PreserveAllTracks,
        HdrHandling = Enum.TryParse<HdrHandling>(_saved.HdrHandling, out var hdr) ? hdr : HdrHandling.Auto,
        RateMode = Enum.TryParse<EncodingRateMode>(_saved.RateMode, out var rateMode) ? rateMode : EncodingRateMode.Quality,
        VideoBitrateKbps = Math.Clamp(_saved.VideoBitrateKbps, 100, 200_000),
        TargetSizeMb = Math.Clamp(_saved.TargetSizeMb, 1, 1_000_000),
        TwoPass = _saved.TwoPass,
        EncodingOptions = _saved.EncodingOptions ?? new ProEncodingOptions()
    };

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}
