/*
 * A WPF preferences dialog copies a ProPreferences object and separate startup and hardware flags
 * into its controls. When the user clicks Save, it builds a new ProPreferences from the control
 * states and closes with a true dialog result. The caller then reads Preferences together with the
 * computed language, theme and flag properties. RequestedDevicePresetId changes only when a device
 * recommendation is chosen. One cancellation source tied to the window's lifetime is shared by
 * device detection and the application update check, so closing the window cancels whichever of
 * them is still pending.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class PreferencesDialog
{
    /// <summary>
    /// Cancelled and disposed in the Closed handler, so a cancelled await ends quietly rather than
    /// updating a closed window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set by the update check and possibly left null; OpenRelease_Click then falls back to the
    /// branding website.
    /// </summary>
    private Uri? _releaseUrl;
    private static string T(string text,params object?[] values)=>LocalizationService.Current.Text(text,values);

    public ProPreferences Preferences { get; private set; }
    /// <summary>
    /// Falls back to "en" when nothing is selected or the item is not a LanguageOption.
    /// </summary>
    public string SelectedLanguage => (PreferenceLanguageCombo.SelectedItem as LanguageOption)?.Code ?? "en";
    public string SelectedTheme => (PreferenceThemeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Dark";
    public bool CheckDownloadModuleOnStartup => DownloadModuleUpdatesCheck.IsChecked == true;
    public bool UseHardwareAcceleration => HardwareEnabledCheck.IsChecked == true;
    /// <summary>
    /// Stays null unless UseDevice_Click runs, and RestoreDefaults_Click clears it again.
    /// </summary>
    public string? RequestedDevicePresetId { get; private set; }

    public PreferencesDialog(ProPreferences preferences, HardwareCapabilities hardware, bool downloadModuleOnStartup, bool useHardware)
    {
        Preferences = preferences; InitializeComponent();
        foreach (var text in new[] { DeviceStatusText, ApplicationUpdateStatusText, DetectedHardwareText }) LocalizationService.MarkLiveText(text);
        DeviceStatusText.Text=T("Only compatible output presets are suggested. No device or system settings are changed.");
        // Fits the dialog to the screen: a work area of 1040 gives min(770, 980) = 770, while a
        // work area of 600 gives 540, raised to MinHeight if that is larger.
        Height = Math.Min(770, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 60));
        PreferenceLanguageCombo.ItemsSource = LocalizationService.Languages;
        // First throws if the current language code is missing from Languages.
        PreferenceLanguageCombo.SelectedItem = LocalizationService.Languages.First(l => l.Code == LocalizationService.Current.LanguageCode);
        // Only the mode "Light" selects index 0; every other mode selects index 1, the same index
        // that restore defaults picks.
        PreferenceThemeCombo.SelectedIndex = ThemeService.Current.Mode == "Light" ? 0 : 1;
        DownloadModuleUpdatesCheck.IsChecked = downloadModuleOnStartup;
        HardwareEnabledCheck.IsChecked = useHardware;
        DetectedHardwareText.Text = T("Detected engines: {0}", hardware.Summary);
        ApplyPreferences(preferences);
        ApplicationUpdateStatusText.Text = T("Application updates and the YouTube download module have separate version checks.");
        // Detection starts on load only when the passed preferences enable it; RefreshDevicesAsync
        // catches its own failures, so this async handler never throws.
        Loaded += async (_, _) => { if (DetectDevicesCheck.IsChecked == true) await RefreshDevicesAsync(); };
        Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
        LocalizationService.Current.Apply(this);
    }

    /// <summary>
    /// Shared by the constructor and restore defaults, so both fill these controls the same way.
    /// </summary>
    private void ApplyPreferences(ProPreferences p)
    {
        DetectLowVolumeCheck.IsChecked = p.DetectLowVolume;
        DetectDevicesCheck.IsChecked = p.DetectConnectedDevices;
        ApplicationUpdatesCheck.IsChecked = p.CheckApplicationUpdatesOnStartup;
        OpenOutputCheck.IsChecked = p.OpenOutputFolderWhenFinished;
        CompletionSoundCheck.IsChecked = p.PlayCompletionSound;
        // Index 1 maps to Overwrite and index 0 to Rename. This follows the item order in the
        // XAML, so reordering those items swaps the policies.
        ConflictPolicyCombo.SelectedIndex = p.ConflictPolicy == ProOutputConflictPolicy.Overwrite ? 1 : 0;
        FastConversionCheck.IsChecked = p.FastConversionEnabled;
        NvidiaCheck.IsChecked = p.UseNvidia; IntelCheck.IsChecked = p.UseIntel; AmdCheck.IsChecked = p.UseAmd;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A new instance replaces Preferences only on Save; if the dialog is cancelled, the
        // caller's original object is still exposed.
        Preferences = new ProPreferences
        {
            DetectLowVolume = DetectLowVolumeCheck.IsChecked == true,
            DetectConnectedDevices = DetectDevicesCheck.IsChecked == true,
            CheckApplicationUpdatesOnStartup = ApplicationUpdatesCheck.IsChecked == true,
            OpenOutputFolderWhenFinished = OpenOutputCheck.IsChecked == true,
            PlayCompletionSound = CompletionSoundCheck.IsChecked == true,
            ConflictPolicy = ConflictPolicyCombo.SelectedIndex == 1 ? ProOutputConflictPolicy.Overwrite : ProOutputConflictPolicy.Rename,
            FastConversionEnabled = FastConversionCheck.IsChecked == true,
            UseNvidia = NvidiaCheck.IsChecked == true, UseIntel = IntelCheck.IsChecked == true, UseAmd = AmdCheck.IsChecked == true
        };
        // Setting DialogResult also closes the dialog.
        DialogResult = true;
    }

    private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Resets only the controls; Preferences itself is not touched until Save.
        ApplyPreferences(new ProPreferences());
        // Index 0 is whichever language comes first in LocalizationService.Languages.
        PreferenceLanguageCombo.SelectedIndex = 0;
        PreferenceThemeCombo.SelectedIndex = 1;
        DownloadModuleUpdatesCheck.IsChecked = true;
        HardwareEnabledCheck.IsChecked = true;
        RequestedDevicePresetId = null;
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();
    /// <summary>
    /// Cancellation caused by closing the window is swallowed silently; any other failure shows a
    /// fallback message instead.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        try
        {
            DeviceStatusText.Text = T("Looking for connected devices...");
            var detected = await new DeviceRecommendationService().DetectAsync(_lifetime.Token);
            DeviceRecommendationsCombo.ItemsSource = detected;
            // An empty result sets the index to -1, which clears the selection, and the use button
            // is disabled to match.
            DeviceRecommendationsCombo.SelectedIndex = detected.Count > 0 ? 0 : -1;
            UseDeviceButton.IsEnabled = detected.Count > 0;
            DeviceStatusText.Text = detected.Count > 0
                ? T("Select a compatible output preset. The recommendation is applied only when you click OK.")
                : T("No supported connected device was found. You can still choose any device preset from the main window.");
        }
        catch (OperationCanceledException) { }
        catch { DeviceStatusText.Text = T("Device detection is unavailable. Device presets remain available from the main window."); }
    }

    private void UseDevice_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no recommendation is selected.
        if (DeviceRecommendationsCombo.SelectedItem is not ProDeviceRecommendation recommendation) return;
        RequestedDevicePresetId = recommendation.PresetId;
        DeviceStatusText.Text = T("{0} will be selected when you click OK.", recommendation.PresetName);
    }

    private async void CheckApplication_Click(object sender, RoutedEventArgs e)
    {
        CheckApplicationButton.IsEnabled = false;
        ApplicationUpdateStatusText.Text = T("Checking application release information...");
        // A cancellation that happens after the window closes leaves the text as it is; any other
        // cancellation is reported as a timeout.
        try
        {
            var release = await new ProAppUpdateService().CheckAsync(_lifetime.Token);
            // Release notes, when present, are appended on a new line.
            ApplicationUpdateStatusText.Text = release.Message + (string.IsNullOrWhiteSpace(release.ReleaseNotes)?"":"\n"+release.ReleaseNotes);
            // With an update, the direct download URL is preferred and the release page is the
            // fallback; without one, only the release page is used.
            _releaseUrl = release.IsUpdateAvailable ? release.DownloadUrl ?? release.ReleasePage : release.ReleasePage;
            OpenReleaseButton.Content = T(release.IsUpdateAvailable ? "Download application update" : "Open product website");
        }
        catch (OperationCanceledException) { if (!_lifetime.IsCancellationRequested) ApplicationUpdateStatusText.Text = T("The update check timed out. Try again later or visit the product website."); }
        catch { ApplicationUpdateStatusText.Text = T("Application release information could not be verified. Try again later or visit the product website."); }
        finally { CheckApplicationButton.IsEnabled = true; }
    }

    private void OpenRelease_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the URL open in the default browser; an invalid website string
        // makes new Uri throw, and that error is caught here.
        try { Process.Start(new ProcessStartInfo((_releaseUrl ?? new Uri(BrandingService.Current.WebsiteUrl)).AbsoluteUri) { UseShellExecute = true }); }
        catch { ApplicationUpdateStatusText.Text = T("The website could not be opened. Open the product website in your browser."); }
    }

    private void ExportLogs_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = "FreeMP3WMAOGGConverter-diagnostics.zip", Filter = T("ZIP archive") + "|*.zip", OverwritePrompt = true };
        // Returns without exporting when the save dialog is cancelled.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Passes null media items when the owner is not a MainWindow.
            ProPreferencesService.ExportDiagnostics(dialog.FileName, (Owner as MainWindow)?.MediaItems);
            ApplicationUpdateStatusText.Text = T("Diagnostic logs were exported.");
        }
        catch (Exception ex) { MessageBox.Show(this, T("Logs could not be exported. {0}", ex.Message), T("Export logs"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
