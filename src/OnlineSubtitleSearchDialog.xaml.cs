/*
 * Modal window that finds a subtitle through OnlineSubtitleService or a local file picker. It sets
 * SubtitlePath and closes with DialogResult true once a file is chosen. The API key and token are
 * static, so later dialogs reuse them. Search and download share a busy flag that blocks re-entry
 * and toggles the buttons, and closing the window cancels any pending request.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
namespace FreeVideoConverter;
public partial class OnlineSubtitleSearchDialog : Window
{
    /// <summary>
    /// This value is shared by every instance for the life of the process, is restored into the key
    /// box on open and is compared on each search.
    /// </summary>
    private static string _sessionApiKey = "";
    private static string? _sessionToken;
    private bool _busy;
    private static string T(string text, params object[] values) => LocalizationService.Current.Text(text, values);
    public string? SubtitlePath { get; private set; }
    private readonly CancellationTokenSource _lifetime = new();
    public OnlineSubtitleSearchDialog(MediaItem item)
    {
        InitializeComponent();
        TitleText.Text = item.Title;
        ApiKeyBox.Password = _sessionApiKey;
        LocalizationService.Current.Apply(this);
    }
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return; SetBusy(true);
        try
        {
            var key = ApiKeyBox.Password.Trim();
            // Changing the key drops the cached token, so an old token is never sent with a
            // different key.
            if (key != _sessionApiKey) _sessionToken = null;
            _sessionApiKey = key;
            var client = new OnlineSubtitleService(key, _sessionToken);
            // A token already obtained is reused while the password box stays empty.
            if (!string.IsNullOrWhiteSpace(UsernameText.Text) && (_sessionToken is null || PasswordBox.Password.Length > 0))
            {
                _sessionToken = await client.LoginAsync(UsernameText.Text.Trim(), PasswordBox.Password, _lifetime.Token);
                // This is reached only after a successful login. Clearing the password makes later
                // searches reuse the token instead of logging in again.
                PasswordBox.Clear();
                // The first client carries the old token, so it is rebuilt to search with the
                // fresh one.
                client = new OnlineSubtitleService(key, _sessionToken);
            }
            // Without a selected language this uses "en". Invalid season or episode text throws
            // from Number and ends up in StatusText.
            var results = await client.SearchAsync(TitleText.Text.Trim(), (LanguageCombo.SelectedItem as ComboBoxItem)?.Tag!.ToString() ?? "en", Number(SeasonText.Text), Number(EpisodeText.Text), ImdbText.Text, _lifetime.Token);
            ResultsGrid.ItemsSource = results;
            StatusText.Text = results.Count == 0 ? T("No subtitles found. Try another title or import a local file.") : T("{0} subtitle files found.", results.Count);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Blank text means no filter. Only 1 to 9999 is accepted, so "0" or "10000" throws, and the
    /// caller's catch shows the message.
    /// </summary>
    private static int? Number(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!int.TryParse(value, out var number) || number <= 0 || number >= 10000) throw new InvalidOperationException(T("Season and episode must be positive numbers."));
        return number;
    }
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || ResultsGrid.SelectedItem is not OnlineSubtitleResult selected) return; SetBusy(true);
        try
        {
            // This uses the key and token stored by the last search, not whatever is in the key
            // box now.
            SubtitlePath = await new OnlineSubtitleService(_sessionApiKey, _sessionToken).DownloadAsync(selected, _lifetime.Token);
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { SetBusy(false); }
    }
    private void Local_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = T("Subtitle files") + "|*.srt;*.ass;*.ssa;*.vtt|" + T("All files") + "|*.*" };
        if (dialog.ShowDialog(this) == true) { SubtitlePath = dialog.FileName; DialogResult = true; }
    }
    private void SetBusy(bool busy) { _busy = busy; SearchButton.IsEnabled = ResultsGrid.IsEnabled = !busy; DownloadButton.IsEnabled = !busy && ResultsGrid.SelectedItem is OnlineSubtitleResult; }
    /// <summary>
    /// DownloadButton may still be null if the grid raises SelectionChanged while the XAML loads.
    /// </summary>
    private void Results_Changed(object sender, SelectionChangedEventArgs e) { if (DownloadButton is not null) DownloadButton.IsEnabled = !_busy && ResultsGrid.SelectedItem is OnlineSubtitleResult; }
    private void ServiceInfo_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo(OnlineSubtitleService.DocumentationUrl) { UseShellExecute = true });
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Cancelling makes pending calls throw OperationCanceledException, which the filtered catch
    /// blocks in the handlers swallow silently.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e) => _lifetime.Cancel();
}
