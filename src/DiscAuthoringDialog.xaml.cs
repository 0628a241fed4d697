using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// Creates a DVD from the checked queue items: the options of DiscAuthoringOptions, a check that
/// the titles fit the chosen disc, progress and cancel. BluRayAuthoringDialog is the same window
/// for a Blu-ray. Result holds what was made, or null.
/// </summary>
public partial class DiscAuthoringDialog : Window
{
    private readonly IReadOnlyList<MediaItem> _items;
    private readonly bool _bluRay;
    private readonly FfmpegLocator _locator = new();
    private CancellationTokenSource? _running;
    private bool _closeWhenStopped;

    public DiscAuthoringResult? Result { get; private set; }

    public DiscAuthoringDialog(IReadOnlyList<MediaItem> items, string outputFolder) : this(items, outputFolder, false) { }

    protected DiscAuthoringDialog(IReadOnlyList<MediaItem> items, string outputFolder, bool bluRay)
    {
        InitializeComponent();
        _items = items;
        _bluRay = bluRay;
        FolderText.Text = string.IsNullOrWhiteSpace(outputFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) : outputFolder;
        DiscTitleText.Text = bluRay ? "My Video Blu-ray" : new DiscAuthoringOptions { OutputDirectory = "" }.DiscTitle;
        // The capacity list holds the DVD and the Blu-ray sizes; each window keeps its own two.
        foreach (var item in CapacityBox.Items.Cast<ComboBoxItem>().Where(item => (DiscCapacity)item.Tag >= DiscCapacity.Bd25 != bluRay).ToList())
            CapacityBox.Items.Remove(item);
        if (bluRay)
        {
            Title = "Create a Blu-ray";
            // The TV standard, picture shape and menu are DVD options.
            foreach (var element in new UIElement[] { StandardLabel, StandardPanel, MenuLabel, MenuBox }) element.Visibility = Visibility.Collapsed;
        }
        LocalizationService.MarkLiveText(FitText);
        LocalizationService.MarkLiveText(StatusText);
        LocalizationService.Current.Apply(this);
        CapacityBox.SelectedIndex = 0;
    }

    private DiscAuthoringOptions Options() => new()
    {
        OutputDirectory = FolderText.Text.Trim(),
        DiscTitle = DiscTitleText.Text.Trim(),
        Standard = Chosen<DiscStandard>(StandardBox),
        Capacity = Chosen<DiscCapacity>(CapacityBox),
        Quality = Chosen<DiscQuality>(QualityBox),
        Widescreen = WidescreenCheck.IsChecked == true,
        MenuTheme = Chosen<DiscMenuTheme>(MenuBox),
        CreateFolder = FolderCheck.IsChecked == true,
        CreateIso = IsoCheck.IsChecked == true
    };

    private static TEnum Chosen<TEnum>(ComboBox box) where TEnum : struct, Enum => box.SelectedItem is ComboBoxItem { Tag: TEnum value } ? value : default;

    /// <summary>
    /// The fit-on-disc check: the running time, the rate the titles get and the size that makes
    /// against the disc; Create stays off while the titles do not fit.
    /// </summary>
    private void Options_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || CapacityBox.SelectedItem is null) return;
        var estimate = DiscAuthoring.Estimate(_items, Options());
        FitText.Text = T("{0} title(s), {1:hh\\:mm\\:ss}: about {2:0.00} GB of {3:0.0} GB at {4} kbps.", _items.Count, estimate.Duration,
            estimate.EstimatedBytes / 1e9, estimate.CapacityBytes / 1e9, estimate.VideoBitrateKbps)
            + (estimate.Fits ? "" : " " + T("Too much video for this disc: choose a larger disc, a lower quality or fewer titles."));
        FitText.Foreground = estimate.Fits ? SystemColors.ControlTextBrush : Brushes.Firebrick;
        CreateButton.IsEnabled = estimate.Fits && _running is null;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = T("Choose output folder"), InitialDirectory = FolderText.Text };
        if (dialog.ShowDialog(this) == true) FolderText.Text = dialog.FolderName;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var options = Options();
        if (!options.CreateFolder && !options.CreateIso) { StatusText.Text = T("Choose a disc folder, an ISO image or both."); return; }
        if (options.OutputDirectory.Length == 0 || options.DiscTitle.Length == 0) { StatusText.Text = T("Enter a disc title and an output folder."); return; }
        _running = new CancellationTokenSource();
        CreateButton.IsEnabled = false;
        var progress = new Progress<DiscAuthoringProgress>(update => { RunProgress.Value = update.Percent; StatusText.Text = T(update.Stage); });
        try
        {
            Result = _bluRay
                ? await new BluRayAuthoringService(_locator).CreateAsync(_items, options, progress, _running.Token)
                : await new DvdAuthoringService(_locator).CreateAsync(_items, options, progress, _running.Token);
            _running = null;
            DialogResult = true;
        }
        catch (OperationCanceledException) { StatusText.Text = T("Cancelled"); }
        catch (Exception ex) { StatusText.Text = T(ex.Message); }
        finally
        {
            _running = null;
            CreateButton.IsEnabled = true;
            RunProgress.Value = 0;
        }
        if (_closeWhenStopped && Result is null) Close();
    }

    /// <summary>
    /// Stops a run and keeps the window open; without a run it closes the window.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_running is not null) _running.Cancel();
        else DialogResult = false;
    }

    /// <summary>
    /// Closing during a run stops it first; the window closes once the run has cleaned up.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_running is null) return;
        e.Cancel = true;
        _closeWhenStopped = true;
        _running.Cancel();
    }

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}

/// <summary>
/// The DVD window set up for a Blu-ray: BDMV folder and ISO, BD-25 or BD-50.
/// </summary>
public sealed class BluRayAuthoringDialog(IReadOnlyList<MediaItem> items, string outputFolder) : DiscAuthoringDialog(items, outputFolder, true);
