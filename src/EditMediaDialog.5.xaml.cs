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
        /// Parses any WPF colour string, such as a name or hex value, and paints the swatch. Text
        /// that does not parse leaves the previous background in place rather than throwing.
        /// </summary>
        internal static void ApplyColor(System.Windows.Controls.Border swatch, string color)
        {
            try { swatch.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)); }
            catch (FormatException) { }
        }
        /// <summary>
        /// Immutable snapshot of every editor control, built with init-only setters. Crop edges are
        /// kept as the raw text-box strings, so callers parse them when the snapshot is applied.
        /// </summary>
        private sealed class EditorState
        {
            /// <summary>
            /// "None" is the default, so a fresh snapshot applies no rotation.
            /// </summary>
            public string Rotation { get; init; } = "None";
            /// <summary>
            /// Crop edges default to "0" on every side, which leaves the frame uncropped. Aspect
            /// starts as "free", but the maintain flag is already true.
            /// </summary>
            public string CropAspect { get; init; } = "free"; public bool MaintainCropAspect { get; init; } = true; public string CropLeft { get; init; } = "0"; public string CropTop { get; init; } = "0"; public string CropRight { get; init; } = "0"; public string CropBottom { get; init; } = "0";
            public double Lower { get; init; }
            public double Upper { get; init; }
            public bool CropRatiosPortrait { get; init; }
            public string SubtitlePath { get; init; } = string.Empty;
            /// <summary>
            /// "und" is the language tag used when no subtitle language has been chosen.
            /// </summary>
            public string SubtitleLanguage { get; init; } = "und";
            public string SubtitleTitle { get; init; } = string.Empty;
            public bool BurnSubtitles { get; init; }
            
            public bool SubtitleDefault { get; init; }
            public bool SubtitleForced { get; init; }
            public bool NormalizeAudio { get; init; }
            public double AudioGain { get; init; }
            
            public bool AudioNoiseReduction { get; init; }
            public bool AudioCompressor { get; init; }
            public bool Deinterlace { get; init; }
            public bool Detelecine { get; init; }
            public int Denoise { get; init; }
            public int Deband { get; init; }
            public int Sharpen { get; init; }
            public double Brightness { get; init; }
            public double Contrast { get; init; }
            public double Saturation { get; init; }
            public double Gamma { get; init; }
            public double Hue { get; init; }
            public double FadeIn { get; init; }
            public double FadeOut { get; init; }
            public bool Grayscale { get; init; }
            public bool WatermarkEnabled { get; init; }
            public string WatermarkPath { get; init; } = string.Empty;
            public WatermarkPlacement WatermarkPlacement { get; init; }
            public double WatermarkX { get; init; }
            public double WatermarkY { get; init; }
            public double WatermarkSize { get; init; }
            public double WatermarkOpacity { get; init; }
            /// <summary>
            /// Defaults to an empty array rather than null, so readers can enumerate it without a
            /// null check.
            /// </summary>
            public MediaSegment[] Segments { get; init; } = Array.Empty<MediaSegment>();
            public MediaChapter[] Chapters { get; init; } = Array.Empty<MediaChapter>();
            public ProEditingOptions ProEditing { get; init; } = new();
        }
        /// <summary>
        /// Any crop edit refreshes both the pro page navigation and the timeline zoom.
        /// </summary>
        private void CropBox_Changed(object sender, RoutedEventArgs e) { UpdateProPageNavigation(); UpdateTimelineZoom(); }
        private enum CropDragMode { None, New, Move, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }
    }
}
