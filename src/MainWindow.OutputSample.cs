/*
 * Defines the window's keyboard commands, a paged catalog of output targets, and a routine that
 * encodes a short sample of one queue item and shows it next to its source. The sample routine
 * checks the item and its preset, cuts a preview segment, copies the item's settings with
 * target-size mode turned into a fixed bitrate, and runs one ConversionService batch. It shares
 * _isConverting, _isJoinConversion and _conversionCancellation with the rest of the window,
 * setting them before encoding and clearing them in its finally block. A drag payload record and
 * an adorner that draws an insertion line support reordering the queue.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Open project and Add media both use the O key and differ only by Shift.
    /// </summary>
    public static RoutedUICommand NewProjectCommand { get; } = CreateCommand("New project", Key.N, ModifierKeys.Control);
    public static RoutedUICommand OpenProjectCommand { get; } = CreateCommand("Open project", Key.O, ModifierKeys.Control | ModifierKeys.Shift);
    public static RoutedUICommand SaveProjectCommand { get; } = CreateCommand("Save project", Key.S, ModifierKeys.Control);
    public static RoutedUICommand AddMediaCommand { get; } = CreateCommand("Add media", Key.O, ModifierKeys.Control);

    /// <summary>
    /// Four pages of seven, seven, seven and six targets; the MP3, FLAC and WAV entries pass
    /// OutputMediaRequirement.Audio, and the rest leave that argument out.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<OutputTargetDefinition>> OutputPages { get; } =
    [
        [
            new("MP4 · H.264", "AVC", "mp4-h264", "#28B36E", "MP4 H.264 — best compatibility"),
            new("MP4 · H.265", "HEVC", "mp4-hevc", "#4D75C9", "High-efficiency MP4"),
            new("MKV", "H.264", "mkv-h264", "#7C65C9", "MKV H.264 flexible container"),
            new("MOV", "H.264", "mov-h264", "#E98742", "MOV for editing and Apple workflows"),
            new("WEBM", "VP9", "webm-vp9", "#19A3A0", "Open web video"),
            new("MP3", "to MP3", "mp3", "#DF5268", "Extract MP3 audio", OutputMediaRequirement.Audio),
            new("GIF", "to GIF", "gif", "#F0A11D", "Animated GIF")
        ],
        [
            new("AV1", "MP4", "mp4-av1", "#6558B1", "Modern AV1 MP4"),
            new("AVI", "to AVI", "avi-mpeg4", "#2F98D9", "AVI for legacy players"),
            new("WMV", "to WMV", "wmv", "#567CB9", "Windows Media Video"),
            new("MPEG", "to MPEG", "mpeg2", "#E28A32", "MPEG-2 program stream"),
            new("FLAC", "to FLAC", "flac", "#3B8F7A", "Lossless audio", OutputMediaRequirement.Audio),
            new("WAV", "to WAV", "wav", "#607D8B", "Uncompressed audio", OutputMediaRequirement.Audio),
            new("3GP", "to 3GP", "3gp", "#4E9B8B", "Compact mobile-video format")
        ],
        [
            new("YOUTUBE", "YouTube", "youtube-ready", "#E53935", "YouTube-ready MP4 upload file"),
            new("APPLE", "to Apple", "device-apple", "#6A7480", "iPhone, iPad and Apple TV MP4 profile"),
            new("ANDROID", "to Android", "device-android", "#73B72C", "Android-compatible MP4 profile"),
            new("SAMSUNG", "to Samsung", "device-samsung", "#347CC1", "Samsung TV and phone MP4 profile"),
            new("SONY", "to Sony", "device-sony", "#5474B8", "Sony-compatible MP4 profile"),
            new("XBOX", "to Xbox", "device-xbox", "#55A630", "Xbox-compatible MP4 profile"),
            new("HTML5", "to HTML5", "html5-webm", "#E08A2D", "WebM file ready for an HTML5 video element")
        ],
        [
            new("DVD", "to DVD", "disc-dvd", "#E28A32", "Create a DVD-Video folder and ISO with an interactive menu"),
            new("BLU-RAY", "to Blu-ray", "disc-bluray", "#347CC1", "Create a BDMV folder and UDF 2.50 ISO image"),
            new("FLV", "to FLV", "flv", "#D95A3D", "Legacy Flash Video file"),
            new("SWF", "to SWF", "swf", "#C54C38", "Legacy SWF video container"),
            new("NOKIA", "to Nokia", "device-nokia", "#4BAE3A", "Compact Nokia mobile profile"),
            new("BLACK\nBERRY", "to BlackBerry", "device-blackberry", "#263238", "Compact BlackBerry mobile profile")
        ]
    ];

    /// <summary>
    /// Dispatcher.Invoke moves the text update onto the UI thread; the "0" format rounds the
    /// percent, so 42.7 shows as 43.
    /// </summary>
    private void OnProgressChanged(object? _, ConversionProgress progress)
    {
        _ = Dispatcher.Invoke(() => DetailStatusText.Text = T("Encoding sample — {0}%", progress.Percent.ToString("0")));
    }

    /// <summary>
    /// As an async void method it cannot be awaited, so the try block below catches every failure
    /// of the encode itself.
    /// </summary>
    private async void CreateOutputSample()
    {
        // Returns silently so a second sample or batch cannot start while one is running.
        if (_isConverting)
        {
            return;
        }

        // With nothing selected, the first item in the queue is used.
        MediaItem? item = MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault();
        if (item is null || !item.HasVideo)
        {
            MessageBox.Show(this, T("Select a video item to preview."), T("Output sample preview"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!item.CanEditSource)
        {
            ShowPendingOnlineInputMessage();
            return;
        }

        ConversionSettings source = ProSettingsFor(item);
        ConversionPreset? preset = source.Preset;
        // Rejects a missing preset, audio-only presets, remux, GIF and still-image outputs,
        // leaving only presets that encode video.
        if (preset is null || !preset.SupportsVideo || preset.IsRemux || preset.Id == "gif" || ProPresetCatalog.IsStillImageOutput(source.Preset))
        {
            MessageBox.Show(this, T("Choose an encoded video preset to create a sample."), T("Output sample preview"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Each sample gets a fresh folder named by a 32-digit hex GUID, created after older
        // samples are removed.
        DeleteEarlierSamples();
        string sampleDirectory = AppDataPaths.UnderProduct("Cache", "Samples", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sampleDirectory);

        MediaSegment? firstSegment = item.Segments.FirstOrDefault();
        // The first segment wins over trim points, and trim points win over the whole file from
        // zero to Duration.
        TimeSpan start = firstSegment?.Start ?? item.TrimStart ?? TimeSpan.Zero;
        TimeSpan end = firstSegment?.End ?? item.TrimEnd ?? item.Duration;
        // With start 10 s, end 60 s and a 15 s sample length, sampleEnd is 25 s; with end 18 s it
        // stops at 18 s; if end is not after start, the full length is added to start.
        TimeSpan sampleEnd = end > start
            ? TimeSpan.FromSeconds(Math.Min(end.TotalSeconds, start.TotalSeconds + _proSampleSeconds))
            : start + TimeSpan.FromSeconds(_proSampleSeconds);
        MediaItem sample = item.CreateSegmentVariant(new MediaSegment { Name = "Preview sample", Start = start, End = sampleEnd });

        // Target size becomes an average bitrate based on the full item's duration, so 100 MB over
        // 600 s with 128 kbps audio gives 838,860,800 bits / 600 / 1000 − 128 ≈ 1270 kbps, clamped
        // to 100–200000. Two-pass and joining are off, and AutoVideoBitrate is switched off in a
        // copy of the options.
        bool targetSize = source.RateMode == EncodingRateMode.TargetSize;
        ConversionSettings settings = new()
        {
            Preset = source.Preset,
            OutputDirectory = sampleDirectory,
            Resolution = source.Resolution,
            FrameRate = source.FrameRate,
            AudioBitrate = source.AudioBitrate,
            Quality = source.Quality,
            UseHardwareAcceleration = source.UseHardwareAcceleration,
            PreferredHardwareEncoder = source.PreferredHardwareEncoder,
            PreserveMetadata = source.PreserveMetadata,
            PreserveAllTracks = source.PreserveAllTracks,
            HdrHandling = source.HdrHandling,
            RateMode = targetSize ? EncodingRateMode.AverageBitrate : source.RateMode,
            VideoBitrateKbps = targetSize
                ? Math.Clamp((int)(source.TargetSizeMb * 1048576d * 8d / ProOutputDuration(item) / 1000d - ProTotalAudioBitrate(item, source, ProEffectivePreset(source))), 100, 200000)
                : source.VideoBitrateKbps,
            TargetSizeMb = source.TargetSizeMb,
            TwoPass = false,
            JoinFiles = false,
            EncodingOptions = targetSize ? source.EncodingOptions with { AutoVideoBitrate = false } : source.EncodingOptions
        };

        // The token is linked to _lifetime, so cancelling that source also cancels the sample.
        _isConverting = true;
        _isJoinConversion = true;
        ToggleEditing(false);
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OverallStatusText.Text = T("Creating an output sample…");
        DetailStatusText.Text = T("The sample uses the selected preset, filters and track choices.");

        try
        {
            ConversionService service = new(_locator);
            service.ProgressChanged += OnProgressChanged;
            // One item goes in, so Single expects exactly one result.
            ConversionResult result = (await service.ConvertBatchAsync([sample], settings, _hardware, _conversionCancellation.Token)).Single();
            // A failed result is raised as an exception so the general catch reports it and
            // deletes the folder.
            if (!result.Success || string.IsNullOrWhiteSpace(result.OutputPath))
            {
                throw new InvalidOperationException(result.Error ?? T("The output sample could not be created."));
            }

            OverallStatusText.Text = T("Output sample ready");
            DetailStatusText.Text = T("Compare the source and encoded result before converting the queue.");
            // ShowDialog blocks until the preview closes; the folder is handed to the window and
            // not deleted on this path.
            new SamplePreviewWindow(item.FilePath, result.OutputPath, sampleDirectory, start) { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException)
        {
            // Only the sample folder was written, so queue outputs are untouched.
            OverallStatusText.Text = T("Sample preview cancelled");
            DetailStatusText.Text = T("No queue output was changed.");
            TryDeleteSampleDirectory(sampleDirectory);
        }
        catch (Exception ex)
        {
            OverallStatusText.Text = T("Sample preview failed");
            DetailStatusText.Text = ex.Message;
            TryDeleteSampleDirectory(sampleDirectory);
        }
        finally
        {
            // Runs on success, cancellation and failure alike, restoring editing and releasing the
            // token source.
            _isConverting = false;
            _isJoinConversion = false;
            _conversionCancellation?.Dispose();
            _conversionCancellation = null;
            ToggleEditing(true);
        }
    }

    /// <summary>
    /// Carries the dragged items together with a Guid in Owner.
    /// </summary>
    private sealed record QueueDragPayload(Guid Owner, MediaItem[] Items);

    /// <summary>
    /// Draws a horizontal insertion marker across the adorned element at LineY, inset 8 px from
    /// each side, with a dot at its left end.
    /// </summary>
    private sealed class QueueInsertionAdorner : Adorner
    {
        private readonly Brush _brush;

        public QueueInsertionAdorner(UIElement target, Brush brush) : base(target)
        {
            _brush = brush;
        }

        public double LineY { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            double width = AdornedElement.RenderSize.Width;
            // The clip keeps the line and dot inside the element's bounds when LineY lies outside
            // it.
            dc.PushClip(new RectangleGeometry(new Rect(AdornedElement.RenderSize)));
            // Math.Max stops the line from running backwards: for a width of 10 the end would be
            // 2, so it is held at 8 and the line has no length.
            dc.DrawLine(new Pen(_brush, 2.5), new Point(8, LineY), new Point(Math.Max(8, width - 8), LineY));
            dc.DrawEllipse(_brush, null, new Point(8, LineY), 3.5, 3.5);
            // Pop removes the clip pushed above.
            dc.Pop();
        }
    }
}
