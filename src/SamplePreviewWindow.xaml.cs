using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Plays the source range and the converted sample side by side. The window owns the sample
/// folder and deletes it when it closes.
/// </summary>
public partial class SamplePreviewWindow : Window
{
    private readonly TimeSpan _start;

    public SamplePreviewWindow(string sourcePath, string samplePath, string sampleDirectory, TimeSpan start)
    {
        _start = start;
        InitializeComponent();
        SourcePlayer.Source = new Uri(sourcePath);
        SamplePlayer.Source = new Uri(samplePath);
        LocalizationService.Current.Apply(this);
        // The players are closed first, so the sample file is no longer open when its folder goes.
        Closed += (_, _) =>
        {
            SourcePlayer.Close();
            SamplePlayer.Close();
            MainWindow.TryDeleteSampleDirectory(sampleDirectory);
        };
    }

    /// <summary>
    /// Both players restart together: the source at the sample's start, the sample at its
    /// beginning; the source is muted so only the converted sound is heard.
    /// </summary>
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        SourcePlayer.Play();
        SamplePlayer.Play();
        SourcePlayer.Position = _start;
        SamplePlayer.Position = TimeSpan.Zero;
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        SourcePlayer.Pause();
        SamplePlayer.Pause();
    }
}
