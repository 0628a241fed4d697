using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Takes the links and the wanted format. The lookups run after the dialog has closed, in
/// BuildSourcesAsync, so the main window can show their progress and cancel them.
/// </summary>
public partial class OnlineUrlDialog : Window
{
    private IReadOnlyList<string> _links = [];
    private int? _height;
    private double? _fps;
    private string? _codec;
    private string? _container;
    private bool _audioOnly;

    /// <summary>
    /// The links as entered, one per line, so a failed lookup can be offered again as it was.
    /// </summary>
    public string MediaUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Set when some links could not be added while others were.
    /// </summary>
    public string? SourceBuildWarning { get; private set; }

    public OnlineUrlDialog()
    {
        InitializeComponent();
        LocalizationService.MarkLiveText(StatusText);
        LocalizationService.Current.Apply(this);
        Loaded += (_, _) => UrlText.Focus();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var lines = UrlText.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? invalid = lines.FirstOrDefault(line => !Uri.TryCreate(line, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"));
        if (lines.Length == 0 || invalid is not null)
        {
            StatusText.Text = invalid is null ? T("Enter at least one link.") : T("Not an http or https link: {0}", invalid);
            return;
        }
        _links = lines;
        MediaUrl = string.Join(Environment.NewLine, lines);
        _height = int.TryParse(SelectedTag(HeightCombo), out int height) ? height : null;
        _fps = double.TryParse(SelectedTag(FpsCombo), NumberStyles.Float, CultureInfo.InvariantCulture, out double fps) ? fps : null;
        _codec = SelectedTag(CodecCombo);
        _container = SelectedTag(ContainerCombo);
        _audioOnly = AudioOnlyCheck.IsChecked == true;
        DialogResult = true;
    }

    private static string SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>
    /// Reads each link (a playlist gives its entries) and keeps those that offer the requested
    /// format; nothing is downloaded. A link that fails is skipped and named in
    /// SourceBuildWarning; when none succeeds, the first failure is thrown.
    /// </summary>
    public async Task<IReadOnlyList<OnlineInputSource>> BuildSourcesAsync(CancellationToken cancellationToken, IProgress<(int Complete, int Total)> progress)
    {
        var service = new OnlineMediaService(new FfmpegLocator());
        var pending = new Queue<string>(_links);
        var sources = new List<OnlineInputSource>();
        var failed = new List<string>();
        OnlineDownloadException? firstError = null;
        int complete = 0;
        progress.Report((0, pending.Count));
        while (pending.TryDequeue(out string? url))
        {
            try
            {
                var info = await service.GetInfoAsync(url, cancellationToken);
                // A playlist is listed again flat, which gives its entries' page links rather than
                // their media addresses.
                if (info.Formats.Count == 0 && info.Entries.Count > 0)
                {
                    foreach (string entry in (await service.ExpandAsync(url, cancellationToken)).Where(entry => entry != url)) pending.Enqueue(entry);
                }
                else
                {
                    var video = _audioOnly ? null : OnlineSourceSelection.SelectVideo(info, _height, _fps, _codec, _container);
                    var audio = OnlineSourceSelection.SelectAudio(info, video, _audioOnly, null, _container);
                    if (_audioOnly ? audio is not null : video is not null)
                    {
                        sources.Add(new OnlineInputSource
                        {
                            Url = url, Title = info.Title, Duration = info.Duration, ThumbnailUrl = info.ThumbnailUrl,
                            RequestedHeight = _height, RequestedFps = _fps, RequestedVideoCodec = _codec,
                            RequestedContainer = _container, AudioOnly = _audioOnly
                        });
                    }
                    else failed.Add(url);
                }
            }
            catch (OnlineDownloadException ex)
            {
                firstError ??= ex;
                failed.Add(url);
            }
            progress.Report((++complete, complete + pending.Count));
        }
        if (sources.Count == 0 && firstError is not null) throw firstError;
        SourceBuildWarning = failed.Count == 0 ? null
            : T("{0} link(s) were not added because they could not be read or do not offer the requested format: {1}", failed.Count, string.Join(", ", failed));
        return sources;
    }

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}
