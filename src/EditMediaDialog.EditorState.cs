/*
 * Part of the media editor dialog: a helper that paints a color swatch from a color string, a
 * snapshot type that holds one value per editor control, a crop text-box change handler and the
 * set of crop drag modes. The snapshot's defaults stand for an untouched editor, and the crop
 * handler refreshes page navigation and timeline zoom whenever a crop box changes.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class EditMediaDialog : Window
    {
        /// <summary>
        /// Parses the string with the WPF ColorConverter and wraps it in a new solid brush. On a
        /// format, unsupported or argument error the swatch keeps its previous background, while
        /// any other exception still propagates.
        /// </summary>
        internal static void SetProColorSwatch(Border swatch, string color)
        {
            try { swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException) { }
        }
        /// <summary>
        /// Snapshot of every editor control, filled once by CaptureEditorState. Crop edges are
        /// kept as the raw text-box strings, so callers parse them when the snapshot is applied.
        /// </summary>
        private sealed class EditorState
        {
            public string Rotation { get; set; } = "None";
            /// <summary>
            /// Crop defaults are a free aspect with aspect locking on and every edge at "0", which
            /// means no crop once the strings are parsed.
            /// </summary>
            public string CropAspect { get; set; } = "free"; public bool MaintainCropAspect { get; set; } = true; public string CropLeft { get; set; } = "0"; public string CropTop { get; set; } = "0"; public string CropRight { get; set; } = "0"; public string CropBottom { get; set; } = "0";
            public double Lower { get; set; }
            public double Upper { get; set; }
            public bool CropRatiosPortrait { get; set; }
            public string SubtitlePath { get; set; } = string.Empty;
            /// <summary>
            /// "und" is the ISO 639 code for an undetermined language, used while no subtitle
            /// language has been chosen.
            /// </summary>
            public string SubtitleLanguage { get; set; } = "und";
            public string SubtitleTitle { get; set; } = string.Empty;
            public bool BurnSubtitles { get; set; }
            
            public bool SubtitleDefault { get; set; }
            public bool SubtitleForced { get; set; }
            public bool NormalizeAudio { get; set; }
            public double AudioGain { get; set; }
            
            public bool AudioNoiseReduction { get; set; }
            public bool AudioCompressor { get; set; }
            public bool Deinterlace { get; set; }
            public bool Detelecine { get; set; }
            public int Denoise { get; set; }
            public int Deband { get; set; }
            public int Sharpen { get; set; }
            public double Brightness { get; set; }
            public double Contrast { get; set; }
            public double Saturation { get; set; }
            public double Gamma { get; set; }
            public double Hue { get; set; }
            public double FadeIn { get; set; }
            public double FadeOut { get; set; }
            public bool Grayscale { get; set; }
            public bool WatermarkEnabled { get; set; }
            public string WatermarkPath { get; set; } = string.Empty;
            public WatermarkPlacement WatermarkPlacement { get; set; }
            public double WatermarkX { get; set; }
            public double WatermarkY { get; set; }
            public double WatermarkSize { get; set; }
            public double WatermarkOpacity { get; set; }
            /// <summary>
            /// Segments and chapters start as empty arrays, not null, so code that applies a
            /// snapshot can iterate them without null checks.
            /// </summary>
            public MediaSegment[] Segments { get; set; } = Array.Empty<MediaSegment>();
            public MediaChapter[] Chapters { get; set; } = Array.Empty<MediaChapter>();
            /// <summary>
            /// Each snapshot gets its own ProEditingOptions instance, so two snapshots do not share
            /// one default options object.
            /// </summary>
            public ProEditingOptions ProEditing { get; set; } = new();
        }
        /// <summary>
        /// Navigation state is refreshed before timeline zoom, for every crop text-box change
        /// event.
        /// </summary>
        private void CropBox_Changed(object sender, RoutedEventArgs e) { UpdateProPageNavigation(); UpdateTimelineZoom(); }
        /// <summary>
        /// Eleven modes: idle, starting a new rectangle, moving it, the four edges and the four
        /// corners.
        /// </summary>
        private enum CropDragMode { None, New, Move, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }
    }
}
