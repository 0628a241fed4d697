using System.IO;
using System.Windows;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// Lists an item's audio and subtitle streams and copies the checked ones into a folder.
/// </summary>
public partial class MediaExtractorDialog : Window
{
    private readonly MediaItem _item;
    private readonly MediaStreamExtractionService _service;
    /// <summary>
    /// Cancelled when the window closes, so a listing or extraction still running stops and its
    /// tool process is killed instead of writing into a closed dialog.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public MediaExtractorDialog(MediaItem item, FfmpegLocator locator)
    {
        InitializeComponent();
        _item = item;
        _service = new MediaStreamExtractionService(locator);
        FolderText.Text = Path.GetDirectoryName(item.EffectiveInputPath) ?? string.Empty;
        LocalizationService.MarkLiveText(StatusText);
        LocalizationService.Current.Apply(this);
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var streams = await _service.ListAsync(_item.EffectiveInputPath, _lifetime.Token);
            StreamGrid.ItemsSource = streams;
            // The Extract button stays disabled when nothing is listed, so Extract_Click only runs
            // against a non-empty grid.
            StatusText.Text = streams.Count == 0 ? T("This file has no audio or subtitle streams.") : T("{0} stream(s) found.", streams.Count);
            ExtractButton.IsEnabled = streams.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = T(ex.Message);
            ExtractButton.IsEnabled = false;
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = T("Choose output folder"), InitialDirectory = FolderText.Text };
        if (dialog.ShowDialog(this) == true) FolderText.Text = dialog.FolderName;
    }

    private async void Extract_Click(object sender, RoutedEventArgs e)
    {
        // Commits a checkbox still in edit mode, so its tick counts before IsSelected is read.
        StreamGrid.CommitEdit();
        var chosen = (StreamGrid.ItemsSource as IEnumerable<ExtractableStream> ?? []).Where(stream => stream.IsSelected).ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = T("Select at least one stream.");
            return;
        }
        ExtractButton.IsEnabled = false;
        int done = 0;
        try
        {
            foreach (var stream in chosen)
            {
                // The counter is 1-based for display: with three chosen, the first pass shows "1
                // of 3".
                StatusText.Text = T("Extracting {0} of {1}…", done + 1, chosen.Count);
                // Streams run one at a time; a failure stops the rest, and files already written
                // stay in the folder.
                await _service.ExtractAsync(_item.EffectiveInputPath, stream, FolderText.Text, _lifetime.Token);
                done++;
            }
            StatusText.Text = T("{0} stream(s) extracted to {1}.", done, FolderText.Text);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = T(ex.Message);
        }
        finally
        {
            // Re-enabled after success, failure or cancellation alike, so the user can retry.
            ExtractButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}
