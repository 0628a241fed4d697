/*
 * Lets the user pick a preset or custom profile from a searchable list. The entries come from the
 * catalog once, and the search box filters them into the list. Each selection shows the entry's
 * summary or description, plus the reason it can't be used: no matching hardware encoder, or the
 * caller's canApply check refuses it. Choose is enabled only when there is no reason. Choosing
 * stores the entry in SelectedDescriptor and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Presentation;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Searches the built-in presets and the custom profiles and returns the one picked; the caller
/// turns it into settings, so nothing changes here until it does.
/// </summary>
public partial class PresetBrowserDialog : Window
{
    private readonly HardwareCapabilities _hardware;
    private readonly Func<ConversionPreset, bool> _canApply;
    private readonly IReadOnlyList<PresetDescriptor> _descriptors;

    public PresetDescriptor? SelectedDescriptor { get; private set; }

    /// <param name="selectedPresetId">The preset to show selected; null selects the baseline's.</param>
    /// <param name="canApply">Whether the caller can use a preset with what it has queued.</param>
    public PresetBrowserDialog(HardwareCapabilities hardware, ConversionSettings baseline, PresetCatalogService catalog,
        string? selectedPresetId, Func<ConversionPreset, bool> canApply)
    {
        _hardware = hardware;
        _canApply = canApply;
        // Loaded before InitializeComponent, because a search event raised while the XAML loads
        // calls RefreshList, which reads this list.
        _descriptors = catalog.GetDescriptors();
        InitializeComponent();
        LocalizationService.MarkLiveText(CurrentText);
        LocalizationService.MarkLiveText(DetailText);
        CurrentText.Text = T("Current preset: {0}", baseline.Preset.LocalizedName);
        RefreshList();
        string id = selectedPresetId ?? baseline.Preset.Id;
        // Only built-in entries can match, so a custom profile that shares the base preset's id is
        // never preselected.
        PresetList.SelectedItem = _descriptors.FirstOrDefault(descriptor => descriptor.CustomProfile is null && descriptor.Preset.Id == id);
        if (PresetList.SelectedItem is { } selected) PresetList.ScrollIntoView(selected);
        LocalizationService.Current.Apply(this);
    }

    /// <summary>
    /// TextChanged can fire while the XAML loads, before the list exists.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) => RefreshList();

    private void RefreshList()
    {
        if (PresetList is null) return;
        string search = SearchText.Text.Trim();
        // An empty search lists every entry. Otherwise an entry stays if any of its five texts
        // contains the trimmed search in any case: "  MP4 " is matched as "mp4".
        PresetList.ItemsSource = _descriptors.Where(descriptor => search.Length == 0
            || new[] { descriptor.Name, descriptor.Preset.Category, descriptor.Preset.SearchTerms, descriptor.Preset.LocalizedDescription, descriptor.CustomProfile?.Summary ?? "" }
                .Any(text => text.Contains(search, StringComparison.CurrentCultureIgnoreCase))).ToList();
    }

    private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PresetList.SelectedItem is not PresetDescriptor descriptor)
        {
            DetailText.Text = T("No preset selected");
            ChooseButton.IsEnabled = false;
            return;
        }
        // The hardware check comes first, so an entry failing both checks shows only the hardware
        // reason. Custom profiles are judged by their base preset.
        string? reason = descriptor.Preset.RequiredHardwareEncoder is { } encoder && !_hardware.Supports(encoder)
            ? T("This preset needs a hardware encoder that was not detected on this computer.")
            : !_canApply(descriptor.Preset) ? T("This preset cannot be used with the current queue.") : null;
        DetailText.Text = (descriptor.CustomProfile?.Summary ?? descriptor.Preset.LocalizedDescription) + (reason is null ? "" : "\n" + reason);
        ChooseButton.IsEnabled = reason is null;
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // Rechecks the button state, so a click can never return an entry that the selection
        // handler rejected.
        if (!ChooseButton.IsEnabled || PresetList.SelectedItem is not PresetDescriptor descriptor) return;
        SelectedDescriptor = descriptor;
        DialogResult = true;
    }

    private static string T(string text, params object[] arguments) => LocalizationService.Current.Text(text, arguments);
}
