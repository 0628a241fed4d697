namespace FreeVideoConverter.Models;

/// <summary>
/// The editor parses these names from its button tags.
/// </summary>
public enum Rotation { None, Clockwise90, Clockwise180, Clockwise270, Transpose, Transverse, FlipHorizontal, FlipVertical }

public enum WatermarkPlacement { TopLeft, TopRight, Center, BottomLeft, BottomRight, Custom }

/// <summary>
/// Quality is constant-quality encoding, AverageBitrate a fixed bitrate, TargetSize a bitrate
/// computed from the wanted file size.
/// </summary>
public enum EncodingRateMode { Quality, AverageBitrate, TargetSize }

/// <summary>
/// Auto preserves HDR where the output can carry it and tone-maps otherwise.
/// </summary>
public enum HdrHandling { Auto, Preserve, ToneMapToSdr, PreserveWhenSupported }

/// <summary>
/// Auto copies the streams when the inputs allow it and encodes otherwise; LosslessOnly refuses to
/// encode; Encode always encodes.
/// </summary>
public enum JoinStrategy { Auto, Encode, LosslessOnly }

public enum ExtractableStreamKind { Audio, Subtitle }

/// <summary>
/// The declaration order is the order of the editor's position list.
/// </summary>
public enum SubtitlePosition { TopLeft, TopCenter, TopRight, MiddleLeft, Center, MiddleRight, BottomLeft, BottomCenter, BottomRight }

/// <summary>
/// What happens when an output file name is taken: a free name is chosen, or the file is replaced.
/// </summary>
public enum ProOutputConflictPolicy { Rename, Overwrite }

public enum DiscStandard { Ntsc, Pal }

/// <summary>
/// Single- and dual-layer DVDs and Blu-ray discs; the Blu-ray dialog offers the last two.
/// </summary>
public enum DiscCapacity { Dvd5, Dvd9, Bd25, Bd50 }

/// <summary>
/// FitToDisc spends the whole disc on the titles; the others are the fixed rates of the DVD presets
/// (and their Blu-ray counterparts), which may leave the disc part empty or refuse too much video.
/// </summary>
public enum DiscQuality { FitToDisc, High, Medium, Low }

/// <summary>
/// The colours of the DVD menu of title thumbnails; None plays the titles one after another.
/// </summary>
public enum DiscMenuTheme { Classic, Modern, Minimal, None }
