using System.IO;
using FreeVideoConverter.Models;
using FreeVideoConverter.Presentation;

namespace FreeVideoConverter.Services;

/// <summary>
/// What the preset browser lists: the presets the main window's preset list offers, followed by
/// the custom profiles built on one of them.
/// </summary>
public sealed class PresetCatalogService(CustomPresetService? customPresets = null)
{
    private readonly CustomPresetService _customPresets = customPresets ?? new();

    /// <summary>
    /// An unreadable custom-preset file leaves the built-in entries; the custom preset dialog is
    /// where its error is shown.
    /// </summary>
    public IReadOnlyList<PresetDescriptor> GetDescriptors()
    {
        List<CustomPresetProfile> custom;
        try { custom = _customPresets.Load(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { custom = []; }
        return
        [
            .. PresetCatalog.All.Select(preset => new PresetDescriptor(preset)),
            .. custom.Select(profile => (Profile: profile, Preset: PresetCatalog.All.FirstOrDefault(preset => preset.Id == profile.BasePresetId)))
                .Where(pair => pair.Preset is not null)
                .Select(pair => new PresetDescriptor(pair.Preset!, pair.Profile))
        ];
    }
}
