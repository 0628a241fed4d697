using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

/// <summary>
/// One queued input: what the probe found, the edits the user made and the state of its last job.
/// It is a class with reference identity because the window keys dictionaries and list lookups by
/// the instance; segment variants are separate copies.
/// </summary>
public sealed partial class MediaItem : INotifyPropertyChanged
{
    private string _status = LocalizationService.Current.Text("Queued");
    private string _statusKey = "Queued";
    private double _progress;
    private string? _outputPath;
    private string? _thumbnailPath;
    private bool _isThumbnailLoading;
    private bool _isIncluded = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; } = Guid.NewGuid();
    public string FilePath { get; set; } = string.Empty;
    public string FileName => Path.GetFileName(FilePath);
    /// <summary>
    /// The stem used for output names; online items keep their online title here.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// The key that keeps one source from being queued twice. For local files it is the full path,
    /// the same string the window adds for files it has just opened.
    /// </summary>
    public string SourceIdentity { get; set; } = string.Empty;
    /// <summary>
    /// The path that ffmpeg reads. Disc titles point it at their prepared title file.
    /// </summary>
    public string EffectiveInputPath => PreparedInputPath ?? FilePath;
    public string? PreparedInputPath { get; set; }
    /// <summary>
    /// A pending online input has no local media yet, so nothing can be previewed or edited.
    /// </summary>
    public bool CanEditSource => !NeedsOnlineDownload;
    public long FileSize { get; set; }
    public string? ThumbnailPath { get => _thumbnailPath; set => SetField(ref _thumbnailPath, value); }
    public bool IsThumbnailLoading { get => _isThumbnailLoading; set => SetField(ref _isThumbnailLoading, value); }

    public TimeSpan Duration { get; set; }
    public bool HasVideo { get; set; }
    public bool HasAudio { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    /// <summary>
    /// The exact ratio ffprobe reports, such as "30000/1001".
    /// </summary>
    public string? FrameRateRatio { get; set; }
    public string VideoCodec { get; set; } = string.Empty;
    public string? PixelFormat { get; set; }
    /// <summary>
    /// The ffprobe color_transfer value; "smpte2084" and "arib-std-b67" mark HDR.
    /// </summary>
    public string? HdrTransfer { get; set; }
    public int VideoTrackCount { get; set; }
    public string AudioCodec { get; set; } = string.Empty;
    public int AudioBitrateKbps { get; set; }
    public int AudioSampleRate { get; set; }
    public int AudioChannels { get; set; }
    public int AudioTrackCount { get; set; }
    /// <summary>
    /// Tracks past the end of this list count as selected.
    /// </summary>
    public List<MediaTrackMetadata> AudioTracks { get; private set; } = [];
    public int SubtitleTrackCount { get; set; }
    public List<MediaTrackMetadata> SubtitleTracks { get; private set; } = [];
    public int AttachmentTrackCount { get; set; }
    /// <summary>
    /// The number of chapters the source itself holds, whatever the user keeps in Chapters.
    /// </summary>
    public int ChapterCount { get; set; }
    public ObservableCollection<MediaChapter> Chapters { get; private set; } = [];

    public string MediaSummary => string.Join(" · ", new[]
    {
        HasVideo && Width > 0 && Height > 0 ? $"{Width}×{Height}" : "",
        HasVideo ? VideoCodec.ToUpperInvariant() : "",
        HasAudio ? AudioCodec.ToUpperInvariant() : ""
    }.Where(part => part.Length > 0));
    public string DurationText => Duration.ToString(Duration.TotalHours >= 24 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss");

    public TimeSpan? TrimStart { get; set; }
    public TimeSpan? TrimEnd { get; set; }
    public ObservableCollection<MediaSegment> Segments { get; private set; } = [];
    public Rotation Rotation { get; set; } = Rotation.None;
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }
    public string? SubtitlePath { get; set; }
    public bool BurnSubtitles { get; set; }
    public string SubtitleLanguage { get; set; } = "und";
    public string SubtitleTitle { get; set; } = string.Empty;
    public bool SubtitleDefault { get; set; }
    public bool SubtitleForced { get; set; }
    public bool NormalizeAudio { get; set; }
    public double AudioGainDb { get; set; }
    public bool AudioNoiseReduction { get; set; }
    public bool AudioCompressor { get; set; }
    public bool Deinterlace { get; set; }
    public bool Detelecine { get; set; }
    public int DenoiseStrength { get; set; }
    public int DebandStrength { get; set; }
    public int SharpenStrength { get; set; }
    public double Brightness { get; set; }
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Gamma { get; set; } = 1;
    public double HueDegrees { get; set; }
    public bool Grayscale { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    /// <summary>
    /// A null path switches the watermark off.
    /// </summary>
    public string? WatermarkPath { get; set; }
    public bool HasWatermark => !string.IsNullOrWhiteSpace(WatermarkPath);
    public WatermarkPlacement WatermarkPlacement { get; set; } = WatermarkPlacement.BottomRight;
    /// <summary>
    /// Fractions of the frame, 0 to 1, used with the Custom placement.
    /// </summary>
    public double WatermarkX { get; set; } = 0.98;
    public double WatermarkY { get; set; } = 0.98;
    public double WatermarkScalePercent { get; set; } = 20;
    public double WatermarkOpacityPercent { get; set; } = 85;
    public ProEditingOptions ProEditing { get; set; } = new();
    /// <summary>
    /// The output stem without extension; null uses Title.
    /// </summary>
    public string? OutputNameOverride { get; set; }
    public JobConversionOptions? JobOptions { get; set; }
    public bool IsIncluded { get => _isIncluded; set => SetField(ref _isIncluded, value); }

    public string Status { get => _status; set => SetField(ref _status, value); }
    public double Progress { get => _progress; set => SetField(ref _progress, value); }
    /// <summary>
    /// A file, or the folder that holds the outputs of a split item.
    /// </summary>
    public string? OutputPath { get => _outputPath; set => SetField(ref _outputPath, value); }
    public string? DiagnosticLog { get; set; }
    public string? LastError { get; set; }
    public bool HasDiagnosticLog => !string.IsNullOrWhiteSpace(DiagnosticLog);
    public bool CanRetry { get; private set; }
    public int RetryCount { get; private set; }

    public string OutputName { get; private set; } = string.Empty;
    public string FormatSummary { get; private set; } = string.Empty;
    public string OutputSize { get; private set; } = string.Empty;
    public string AudioSummary { get; private set; } = string.Empty;
    public string CompressionText { get; private set; } = string.Empty;

    /// <summary>
    /// The English key is kept so that a language switch can translate the status again.
    /// </summary>
    public void SetLocalizedStatus(string englishKey)
    {
        _statusKey = englishKey;
        Status = LocalizationService.Current.Text(englishKey);
    }

    public void NotifyLocalizationChanged()
    {
        Status = LocalizationService.Current.Text(_statusKey);
        OnPropertyChanged(nameof(EditSummary));
        OnPropertyChanged(nameof(MediaSummary));
    }

    public void RecordJobResult(bool success, string? error, string? diagnosticLog, bool isRetry)
    {
        LastError = success ? null : error;
        DiagnosticLog = diagnosticLog;
        CanRetry = !success;
        if (isRetry) RetryCount++;
        OnPropertyChanged(nameof(LastError));
        OnPropertyChanged(nameof(HasDiagnosticLog));
        OnPropertyChanged(nameof(CanRetry));
    }

    public void ClearRuntimeDiagnostics()
    {
        DiagnosticLog = null;
        LastError = null;
        OutputPath = null;
        CanRetry = false;
        OnPropertyChanged(nameof(HasDiagnosticLog));
        OnPropertyChanged(nameof(CanRetry));
    }

    /// <summary>
    /// A short, translated list of the edits in force, shown under the file name.
    /// </summary>
    public string EditSummary
    {
        get
        {
            var service = LocalizationService.Current;
            var parts = new List<string>();
            if (Segments.Count > 0) parts.Add(service.Text("{0} segments", Segments.Count));
            else if (TrimStart is not null || TrimEnd is not null) parts.Add(service.Text("Trimmed"));
            if (CropLeft + CropTop + CropRight + CropBottom > 0) parts.Add(service.Text("Cropped"));
            if (Rotation != Rotation.None) parts.Add(service.Text("Rotated"));
            if (!string.IsNullOrWhiteSpace(SubtitlePath)) parts.Add(service.Text("Subtitles"));
            if (HasWatermark || ProEditing.TextWatermarkEnabled) parts.Add(service.Text("Watermark"));
            if (Deinterlace || Detelecine || DenoiseStrength + DebandStrength + SharpenStrength > 0 || Grayscale
                || Brightness != 0 || Contrast != 1 || Saturation != 1 || Gamma != 1 || HueDegrees != 0
                || FadeInSeconds > 0 || FadeOutSeconds > 0 || ProEditing.HasChanges) parts.Add(service.Text("Effects"));
            if (NormalizeAudio || AudioGainDb != 0 || AudioNoiseReduction || AudioCompressor) parts.Add(service.Text("Audio"));
            return string.Join(" · ", parts);
        }
    }

    public void NotifyEditSummary() => OnPropertyChanged(nameof(EditSummary));

    public void UpdateProPresentation(string outputName, string formatSummary, string outputSize, string audioSummary, string compressionText)
    {
        OutputName = outputName;
        FormatSummary = formatSummary;
        OutputSize = outputSize;
        AudioSummary = audioSummary;
        CompressionText = compressionText;
        OnPropertyChanged(nameof(OutputName));
        OnPropertyChanged(nameof(FormatSummary));
        OnPropertyChanged(nameof(OutputSize));
        OnPropertyChanged(nameof(AudioSummary));
        OnPropertyChanged(nameof(CompressionText));
    }

    /// <summary>
    /// A copy that converts one segment on its own. Lists are copied so that a draft or a prepared
    /// variant never changes this item; a named segment gets its own output name.
    /// </summary>
    public MediaItem CreateSegmentVariant(MediaSegment segment)
    {
        var variant = (MediaItem)MemberwiseClone();
        variant.PropertyChanged = null;
        variant.AudioTracks = [.. AudioTracks];
        variant.SubtitleTracks = [.. SubtitleTracks];
        variant.Chapters = new(Chapters.Select(chapter => chapter.Clone()));
        variant.Segments = [];
        variant.TrimStart = segment.Start;
        variant.TrimEnd = segment.End;
        if (!string.IsNullOrWhiteSpace(segment.Name)) variant.OutputNameOverride = $"{OutputNameOverride ?? Title} - {segment.Name}";
        return variant;
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
