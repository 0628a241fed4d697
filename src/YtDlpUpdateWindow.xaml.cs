using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Shows the installed and the latest yt-dlp and installs the latest through YtDlpUpdateService,
/// which verifies it before it replaces anything.
/// </summary>
public partial class YtDlpUpdateWindow : Window
{
    private readonly YtDlpUpdateService _service = new(null);
    private readonly CancellationTokenSource _lifetime = new();
    private YtDlpReleaseInfo? _release;

    /// <summary>
    /// True only after an install finished, so callers know a retry may now succeed.
    /// </summary>
    public bool Updated { get; private set; }

    /// <summary>
    /// Looks the latest release up once the window is shown.
    /// </summary>
    public YtDlpUpdateWindow() : this(null) { }

    /// <summary>
    /// With the release the startup check found, nothing is looked up again.
    /// </summary>
    public YtDlpUpdateWindow(YtDlpReleaseInfo? release)
    {
        InitializeComponent();
        foreach (var text in new[] { InstalledText, LatestText, StatusText }) LocalizationService.MarkLiveText(text);
        // The resolver reads a note beside the program; a copy found on PATH has none.
        var resolver = _service.GetResolver();
        InstalledText.Text = resolver.Version ?? T(resolver.Path is null ? "Not installed" : "Unknown");
        LatestText.Text = "—";
        LocalizationService.Current.Apply(this);
        Closed += (_, _) => _lifetime.Cancel();
        if (release is null) Loaded += async (_, _) => await CheckAsync();
        else ShowRelease(release);
    }

    private async Task CheckAsync()
    {
        StatusText.Text = T("Checking for the latest yt-dlp…");
        try { ShowRelease(await _service.CheckForUpdateAsync(_lifetime.Token)); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = T("The update check failed. {0}", ex.Message); }
    }

    private void ShowRelease(YtDlpReleaseInfo release)
    {
        _release = release;
        if (release.InstalledVersion is not null) InstalledText.Text = release.InstalledVersion;
        LatestText.Text = release.LatestVersion;
        StatusText.Text = T(release.IsUpdateAvailable ? "An update is available." : "yt-dlp is up to date.");
        InstallButton.IsEnabled = release.IsUpdateAvailable;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_release is null) return;
        InstallButton.IsEnabled = false;
        InstallProgress.Value = 0;
        InstallProgress.Visibility = Visibility.Visible;
        StatusText.Text = T("Downloading and verifying yt-dlp…");
        try
        {
            await _service.InstallAsync(_release, new Progress<double>(percent => InstallProgress.Value = percent), _lifetime.Token);
            Updated = true;
            InstalledText.Text = _release.LatestVersion;
            StatusText.Text = T("yt-dlp was updated to {0}.", _release.LatestVersion);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            InstallButton.IsEnabled = true;
        }
        finally { InstallProgress.Visibility = Visibility.Collapsed; }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}
