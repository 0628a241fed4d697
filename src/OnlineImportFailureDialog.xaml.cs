/*
 * Modal window that reports a failed online import and closes with DialogResult true for retry or
 * false for close. It shows the error and offers a log button only when a non-blank log was
 * passed, and it can open the update window in between.
 */
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class OnlineImportFailureDialog : Window
{
    private readonly string? _log;
    private readonly string _error;
    public OnlineImportFailureDialog(string error, string? log = null)
    {
        _error = error;
        _log = log;
        InitializeComponent();
        LocalizationService.MarkLiveText(ErrorText);
        ErrorText.Text = error;
        LogButton.Visibility = string.IsNullOrWhiteSpace(log) ? Visibility.Collapsed : Visibility.Visible;
        LocalizationService.Current.Apply(this);
    }
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        var window = new YtDlpUpdateWindow { Owner = this };
        window.ShowDialog();
        // The notice appears only when the update window reports Updated, and this dialog stays
        // open so the user can still choose retry.
        if (window.Updated) UpdatedText.Visibility = Visibility.Visible;
    }
    private void Log_Click(object sender, RoutedEventArgs e)
    {
        // The button is collapsed for a blank log, but a whitespace-only log is not null and still
        // opens the viewer.
        if (_log is not null)
        {
            new JobLogWindow(LocalizationService.Current.Text("Online video"), _log, _error) { Owner = this }.ShowDialog();
        }
    }
    private void Retry_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
