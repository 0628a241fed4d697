/*
 * Picks the output folder for one media item. If the caller asks to write next to the source and
 * the item is a local, fully qualified path, it returns a copy of the settings whose
 * OutputDirectory is the source file's folder. Otherwise it returns the same settings object
 * unchanged.
 */
using FreeVideoConverter.Models;
using System.IO;

namespace FreeVideoConverter.Services;

public static class ProOutputDestinationService
{
    public static ConversionSettings Resolve(ConversionSettings settings, MediaItem item, bool nextToSource)
    {
        // Online sources and relative paths give no folder to reuse, so the shared settings
        // instance comes back as is; a caller cannot assume it received a fresh copy.
        if (!nextToSource || item.IsOnlineSource || !Path.IsPathFullyQualified(item.FilePath))
            return settings;
        // GetDirectoryName returns null for a root path such as C:\, and the next check then falls
        // back to the original settings.
        var directory = Path.GetDirectoryName(Path.GetFullPath(item.FilePath));
        if (string.IsNullOrWhiteSpace(directory))
            return settings;
        // Each property is listed by hand, so a property of ConversionSettings that is not named
        // here keeps its initializer value in the copy.
        return new ConversionSettings
        {
            Preset = settings.Preset,
            OutputDirectory = directory,
            Resolution = settings.Resolution,
            FrameRate = settings.FrameRate,
            Quality = settings.Quality,
            AudioBitrate = settings.AudioBitrate,
            UseHardwareAcceleration = settings.UseHardwareAcceleration,
            PreferredHardwareEncoder = settings.PreferredHardwareEncoder,
            PreserveMetadata = settings.PreserveMetadata,
            PreserveAllTracks = settings.PreserveAllTracks,
            HdrHandling = settings.HdrHandling,
            RateMode = settings.RateMode,
            VideoBitrateKbps = settings.VideoBitrateKbps,
            TargetSizeMb = settings.TargetSizeMb,
            TargetSizeTolerancePercent = settings.TargetSizeTolerancePercent,
            TargetSizeMaximumAttempts = settings.TargetSizeMaximumAttempts,
            TwoPass = settings.TwoPass,
            JoinFiles = settings.JoinFiles,
            JoinStrategy = settings.JoinStrategy,
            EncodingOptions = settings.EncodingOptions
        };
    }
}
