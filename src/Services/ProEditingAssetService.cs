/*
 * Creates derived media files and stores them in an app-data asset folder, named by the SHA-256 of
 * a key string built from their inputs. It rasterizes a text watermark to PNG, converts non-PNG
 * watermark images to PNG, and rewrites subtitles as ASS with restyling, re-timing or re-encoding.
 * Each producer checks CachePath first, so the same key reuses the stored file. WatermarkWidth
 * reads the rendered text raster back to scale it onto the output canvas. PNG output is written to
 * a temporary file and then moved into place, so a cached path only exists once its PNG has been
 * fully written.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FreeVideoConverter.Models;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfPen = System.Windows.Media.Pen;
using WpfSolidBrush = System.Windows.Media.SolidColorBrush;

namespace FreeVideoConverter.Services;

public static class ProEditingAssetService
{
    // WPF rendering needs an STA thread. Renders are serialized so that each
    // cached watermark file is produced only once.
    private static readonly object RenderGate = new();

    /// <summary>
    /// The cache key omits ColorAnalysis and Effects, so changing them reuses the same raster. The
    /// first existence check avoids taking the lock; the second, inside the lock, catches a file
    /// written by another thread while this one was waiting.
    /// </summary>
    public static string RenderTextWatermark(ProEditingOptions options)
    {
        options.Validate();
        var path = CachePath("text-raster-v2-" + System.Text.Json.JsonSerializer.Serialize(options with { ColorAnalysis = null, Effects = Array.Empty<string>() }), ".png");
        if (File.Exists(path)) return path;
        lock (RenderGate)
        {
            if (File.Exists(path)) return path;

            Exception? failure = null;
            // A thread that is already STA renders inline. Otherwise a dedicated STA thread
            // renders and is joined before the lock is released.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                RenderTextWatermarkOnThread();
            }
            else
            {
                var render = new Thread(RenderTextWatermarkOnThread);
                render.SetApartmentState(ApartmentState.STA);
                render.Start();
                render.Join();
            }
            // Exceptions from the render thread are captured in failure and rethrown here, because
            // they would not otherwise reach this caller.
            if (failure is not null) throw new InvalidOperationException("The text watermark could not be rendered.", failure);

            void RenderTextWatermarkOnThread()
            {
                try
                {
                    // Fonts are matched case-insensitively by Source, and Segoe UI is used when no
                    // installed family matches.
                    var family = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source.Equals(options.WatermarkFontFamily, StringComparison.OrdinalIgnoreCase))
                        ?? new System.Windows.Media.FontFamily("Segoe UI");
                    System.Windows.Media.FormattedText text = new(options.WatermarkText, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(family, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal), options.WatermarkFontSize, new WpfSolidBrush((WpfColor)WpfColorConverter.ConvertFromString(options.WatermarkTextColor)!), 1);
                    // The padding leaves room for the outline on every side. Example: outline
                    // width 2 gives padding 5, so text 100.4 wide becomes Ceiling(110.4) = 111
                    // pixels.
                    var strokePadding = options.WatermarkOutlineWidth + 3;
                    // Each size is kept at least 2 pixels, with caps of 16000 wide and 8000 high.
                    var width = Math.Clamp((int)Math.Ceiling(text.WidthIncludingTrailingWhitespace + strokePadding * 2), 2, 16000);
                    var height = Math.Clamp((int)Math.Ceiling(text.Height + strokePadding * 2), 2, 8000);
                    var visual = new System.Windows.Media.DrawingVisual();
                    using (var drawing = visual.RenderOpen())
                    {
                        var geometry = text.BuildGeometry(new WpfPoint(strokePadding, strokePadding));
                        // The pen is twice the outline width and is centred on the glyph edge. The
                        // fill is drawn afterwards and covers the inner half, which leaves an
                        // outline of the requested width outside the letters.
                        if (options.WatermarkOutlineEnabled && options.WatermarkOutlineWidth > 0)
                        {
                            drawing.DrawGeometry(null, new WpfPen(new WpfSolidBrush((WpfColor)WpfColorConverter.ConvertFromString(options.WatermarkOutlineColor)!), options.WatermarkOutlineWidth * 2) { LineJoin = System.Windows.Media.PenLineJoin.Round }, geometry);
                        }
                        drawing.DrawGeometry(new WpfSolidBrush((WpfColor)WpfColorConverter.ConvertFromString(options.WatermarkTextColor)!), null, geometry);
                    }
                    // At 96 DPI, one device-independent unit equals one pixel, so the bitmap
                    // matches the computed width and height.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(visual);
                    WritePng(path, bitmap);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }
        }
        return path;
    }

    /// <summary>
    /// PNG inputs are returned as their full path without copying. The key for other formats
    /// includes the path, size and last-write ticks, so editing the source produces a new cache
    /// entry.
    /// </summary>
    public static string NormalizeImage(string original)
    {
        FileInfo info = new(original);
        if (!info.Exists) throw new FileNotFoundException("The watermark image is missing.", original);
        if (info.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)) return info.FullName;
        var path = CachePath($"image|{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}", ".png");
        if (File.Exists(path)) return path;
        using FileStream stream = File.OpenRead(original);
        // Only the first frame is kept. OnLoad decodes the pixels before the stream is disposed.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        WritePng(path, frame);
        return path;
    }

    /// <summary>
    /// For an image watermark, the result is a percentage of the canvas, clamped to 5–50. Example:
    /// canvas 1920 at 10 percent gives 192.
    /// </summary>
    public static int WatermarkWidth(MediaItem item, int canvasWidth)
    {
        if (!item.ProEditing.TextWatermarkEnabled)
            return Math.Max(2, (int)Math.Round(canvasWidth * Math.Clamp(item.WatermarkScalePercent, 5, 50) / 100.0));

        using FileStream stream = File.OpenRead(RenderTextWatermark(item.ProEditing));
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        // A text raster is scaled by the ratio of the canvas to the cropped source width. When a
        // rotation swaps the axes, the cropped height is used instead. Example: a 300-pixel raster
        // on a 1920 source and a 1280 canvas gives 200.
        var source = Math.Max(2, item.Width - item.CropLeft - item.CropRight);
        if (item.Rotation is Rotation.Clockwise90 or Rotation.Clockwise270 or Rotation.Transpose or Rotation.Transverse)
            source = Math.Max(2, item.Height - item.CropTop - item.CropBottom);
        return Math.Max(2, (int)Math.Round(canvasWidth * frame.PixelWidth / (double)source));
    }

    public static string PrepareSubtitle(MediaItem item)
    {
        var options = item.ProEditing;
        // The original path, or an empty string, is returned when there is no subtitle or when no
        // style override, delay or explicit encoding is set.
        if (string.IsNullOrWhiteSpace(item.SubtitlePath) || (!options.OverrideSubtitleStyle && options.SubtitleDelayMilliseconds == 0 && options.SubtitleEncoding == "Auto"))
            return item.SubtitlePath ?? string.Empty;

        FileInfo info = new(item.SubtitlePath);
        if (!info.Exists) throw new FileNotFoundException("The subtitle file is missing.", item.SubtitlePath);
        var key = $"subtitle|{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{System.Text.Json.JsonSerializer.Serialize(options)}";
        var path = CachePath(key, ".ass");
        if (File.Exists(path)) return path;
        // Registering this provider makes code page 932 and other named legacy encodings
        // available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding encoding = options.SubtitleEncoding
            is "Auto" or "UTF-8" ? Encoding.UTF8
            : options.SubtitleEncoding == "UTF-16" ? Encoding.Unicode
            : options.SubtitleEncoding == "Shift-JIS" ? Encoding.GetEncoding(932)
            : Encoding.GetEncoding(options.SubtitleEncoding);
        // The re-encoded text is written as UTF-8 without a BOM under a key of its own, so an .ass
        // source that fails to load or save never sits at the final path as if it were finished.
        var utf8 = CachePath(key + "|source", Path.GetExtension(item.SubtitlePath));
        // Byte-order-mark detection is enabled, so a BOM in the file overrides the chosen
        // encoding.
        using (StreamReader reader = new(item.SubtitlePath, encoding, true))
        {
            var text = reader.ReadToEnd();
            if (info.Extension.Equals(".vtt", StringComparison.OrdinalIgnoreCase)) text = NormalizeVtt(text);
            File.WriteAllText(utf8, text, new UTF8Encoding(false));
        }
        SubtitleFileService service = new();
        // Running the async call on the thread pool and blocking on it keeps the continuation off
        // any synchronization context held by the caller.
        var document = Task.Run(() => service.LoadAsync(utf8)).GetAwaiter().GetResult();
        if (options.OverrideSubtitleStyle) document.Style = options.SubtitleStyle.Normalize();
        if (options.SubtitleDelayMilliseconds != 0)
        {
            var delay = TimeSpan.FromMilliseconds(options.SubtitleDelayMilliseconds);
            // Start times are clamped at zero. Cues that end at or before their start are then
            // removed. Example: a delay of -5000 ms moves a 1 s–3 s cue to 0 s–-2 s, so it is
            // dropped.
            foreach (var cue in document.Cues) { cue.End += delay; cue.Start += delay; if (cue.Start < TimeSpan.Zero) cue.Start = TimeSpan.Zero; }
            // The ToArray copy lets cues be removed from the list while iterating.
            foreach (var cue in document.Cues.Where(c => c.End <= c.Start).ToArray()) document.Cues.Remove(cue);
        }
        Task.Run(() => service.SaveAsync(document, path, SubtitleFileFormat.AdvancedSubStationAlpha, overwrite: true)).GetAwaiter().GetResult();
        return path;
    }
    /// <summary>
    /// Rewrites WebVTT as numbered cue blocks. Blocks without a "--&gt;" line, such as the header,
    /// are skipped, as are NOTE blocks. Any lines before the timing line, such as a cue identifier,
    /// are dropped.
    /// </summary>
    private static string NormalizeVtt(string source)
    {
        var blocks = System.Text.RegularExpressions.Regex.Split(source.Replace("\r\n", "\n").Replace('\r', '\n'), @"\n[ \t]*\n");
        var result = new StringBuilder();
        var next = 1;
        foreach (var block in blocks)
        {
            var lines = block.Split('\n');
            var timing = Array.FindIndex(lines, line => line.Contains("-->", StringComparison.Ordinal));
            if (timing < 0 || block.TrimStart().StartsWith("NOTE", StringComparison.Ordinal)) continue;
            var parts = lines[timing].Split("-->", StringSplitOptions.TrimEntries);
            if (parts.Length != 2) continue;
            static string Timestamp(string value)
            {
                // Cue settings after the time are discarded. Minute-second times gain an hour
                // field, for example "01:02.500 align:start" becomes "00:01:02.500".
                var time = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
                return time.Count(c => c == ':') == 1 ? "00:" + time : time;
            }
            result.AppendLine((next++).ToString(System.Globalization.CultureInfo.InvariantCulture));
            result.AppendLine($"{Timestamp(parts[0])} --> {Timestamp(parts[1])}");
            result.AppendLine(string.Join(Environment.NewLine, lines.Skip(timing + 1)));
            result.AppendLine();
        }
        return result.ToString();
    }

    /// <summary>
    /// Hashing keeps file names a fixed 64 hex characters whatever the key's length or characters.
    /// </summary>
    public static string CachePath(string key, string extension)
    {
        var directory = AppDataPaths.UnderProduct("ProEditorAssets");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + extension);
    }

    private static void WritePng(string path, System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream output = File.Create(temporary))
                encoder.Save(output);
            // The temporary file sits beside the target, and the move overwrites any existing
            // file. Readers that test File.Exists therefore never see a half-written PNG.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move there is nothing left to delete. After a failure, this
            // removes the partial file.
            try { File.Delete(temporary); } catch { }
        }
    }
}
