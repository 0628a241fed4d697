using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// A connected device and the first preset of the device family it was matched to.
/// </summary>
public sealed record ProDeviceRecommendation(string DeviceName, string PresetId, string PresetName)
{
    /// <summary>
    /// The Preferences combo shows items through ToString.
    /// </summary>
    public override string ToString() => LocalizationService.Current.Text("{0} → {1}", DeviceName, PresetName);
}

/// <summary>
/// Suggests device presets for the portable devices that the operating system reports as connected.
/// Only names are read; nothing on the device or in the system is changed.
/// </summary>
public sealed class DeviceRecommendationService
{
    /// <summary>
    /// On Windows the names come from Plug and Play's portable-device (WPD) class, which lists
    /// phones, tablets and players; elsewhere no device is reported.
    /// </summary>
    public async Task<IReadOnlyList<ProDeviceRecommendation>> DetectAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) return [];
        var (exitCode, output, error) = await MediaProbeService.RunAsync("powershell.exe",
            ["-NoProfile", "-NonInteractive", "-Command", "Get-PnpDevice -PresentOnly -Class WPD -ErrorAction SilentlyContinue | ForEach-Object { $_.FriendlyName }"],
            cancellationToken);
        if (exitCode != 0) throw new InvalidOperationException(error.Trim());
        return Recommend(output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// The words of a device name are tried in order against each family's name and the names of
    /// its presets, so the brand or model line that comes first decides: "Galaxy Note 10" is a
    /// Samsung because "Galaxy" is tried before "Note". Words shorter than three letters and numbers
    /// are skipped, since sizes and versions would match unrelated families, and so are the generic
    /// words of GenericWords: "USB Mass Storage Device" names no maker, yet "Device" is in "Sony device".
    /// </summary>
    internal static IReadOnlyList<ProDeviceRecommendation> Recommend(IEnumerable<string> deviceNames)
    {
        var recommendations = new List<ProDeviceRecommendation>();
        foreach (string device in deviceNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var family = Words(device)
                .Select(word => ProDevicePresetCatalog.Families.FirstOrDefault(family => family.PresetIds.Length > 0
                    && family.PresetIds.Select(id => PresetCatalog.Find(id).Name).Append(family.Label)
                        .Any(name => Words(name).Contains(word, StringComparer.OrdinalIgnoreCase))))
                .FirstOrDefault(match => match is not null);
            if (family is null) continue;
            var preset = PresetCatalog.Find(family.PresetIds[0]);
            recommendations.Add(new(device, preset.Id, preset.LocalizedName));
        }
        return recommendations;
    }

    private static readonly HashSet<string> GenericWords = new(
        ["device", "devices", "usb", "mtp", "ptp", "wpd", "portable", "storage", "mass", "media", "player", "mobile", "phone", "phones", "tablet", "tablets", "composite", "generic"],
        StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> Words(string name)
        => Regex.Split(name, @"[^\p{L}\p{N}]+").Where(word => word.Length >= 3 && word.Any(char.IsLetter) && !GenericWords.Contains(word));
}
