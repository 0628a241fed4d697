/*
 * Manages saved conversion presets in a dialog: the full list is loaded once through
 * CustomPresetService, and a copy filtered by search text and favorites in VisibleProfiles feeds
 * the list box. Saving the current settings, toggling a favorite, deleting and importing each edit
 * the full list, write it through Persist and rebuild the filtered view, reselecting by Id where
 * possible. Export writes one profile to a file, and Apply returns the selected profile to the
 * caller through AppliedProfile. A failed load leaves an empty list that Persist refuses to save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class CustomPresetDialog : Window
{
    private readonly CustomPresetService _service;
    /// <summary>
    /// Settings captured when the dialog opened; only SaveCurrent_Click reads them.
    /// </summary>
    private readonly ConversionSettings _current;
    /// <summary>
    /// Full, unfiltered list in stored order; VisibleProfiles holds the same object references, so
    /// edits to a selected item change this list too.
    /// </summary>
    private readonly List<CustomPresetProfile> _profiles;
    /// <summary>
    /// Set only when loading failed; Persist rethrows it instead of saving.
    /// </summary>
    private readonly Exception? _loadError;
    /// <summary>
    /// The default name as last shown, so a language change can tell an untouched default from a
    /// name the user typed.
    /// </summary>
    private string _localizedDefaultName = "My preset";

    public ObservableCollection<CustomPresetProfile> VisibleProfiles { get; } = new();
    public CustomPresetProfile? AppliedProfile { get; private set; }

    public CustomPresetDialog(ConversionSettings current, CustomPresetService? service = null)
    {
        _current = current;
        // Without an injected service, one is built with a null argument.
        _service = service ?? new CustomPresetService(null);
        InitializeComponent();
        DataContext = this;
        // A failed load is reported in the status line rather than stopping the dialog from
        // opening.
        try { _profiles = _service.Load(); }
        catch (Exception ex)
        {
            _profiles = new(); _loadError = ex; StatusText.Text = ex.Message;
        }
        RefreshFilter(); ApplyLocalization();
    }

    /// <summary>
    /// Refreshes XAML bindings and code-created text after a live language change.
    /// </summary>
    public void ApplyLocalization()
    {
        // Checked before Apply changes any text: either the current localized default or the
        // untranslated source counts as untouched, and only then is the name box retranslated.
        bool defaultName = NameText.Text == _localizedDefaultName || NameText.Text == "My preset";
        LocalizationService.Current.Apply(this);
        if (defaultName)
        {
            _localizedDefaultName = T("My preset");
            NameText.Text = _localizedDefaultName;
        }
        // Forces the list items to re-render after the language change.
        PresetList.Items.Refresh();
        // The selection labels are set in code rather than bound, so they must be rewritten after
        // a language change.
        UpdateSelectedText();
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e) => RefreshFilter();

    private void RefreshFilter()
    {
        // Filter_Changed can fire while the controls are still being created; the guard makes
        // those calls do nothing.
        if (VisibleProfiles is null || SearchText is null) return;
        // The selection is remembered by Id because Clear drops it; if that profile no longer
        // passes the filter, FirstOrDefault yields null and nothing stays selected.
        string selectedId = (PresetList?.SelectedItem as CustomPresetProfile)?.Id ?? "";
        var filtered = CustomPresetService.Filter(_profiles, SearchText.Text.Trim(),
            FavoritesOnlyCheck?.IsChecked == true);
        VisibleProfiles.Clear();
        foreach (var profile in filtered) VisibleProfiles.Add(profile);
        if (selectedId.Length > 0 && PresetList is not null)
            PresetList.SelectedItem = VisibleProfiles.FirstOrDefault(profile => profile.Id == selectedId);
    }

    private void PresetList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedText();
    }

    private void UpdateSelectedText()
    {
        var selected = PresetList.SelectedItem as CustomPresetProfile;
        if (selected is null)
        {
            SelectedNameText.Text = T("No preset selected");
            SelectedSummaryText.Text = "";
            return;
        }
        SelectedNameText.Text = selected.Name;
        SelectedSummaryText.Text = selected.Summary;
    }

    private void SaveCurrent_Click(object? sender, RoutedEventArgs e)
    {
        string name = NameText.Text.Trim();
        // Trimming first makes whitespace-only input count as empty; 1 to 80 characters with no
        // control characters are allowed.
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl))
        {
            MessageBox.Show(this, T("Enter a preset name with 1 to 80 printable characters."), Title,
                MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        var profile = CustomPresetProfile.FromSettings(name, _current);
        // Names match ignoring case in the current culture, so saving "Web" over "web" replaces it
        // in place, keeping its Id, favorite flag and list position.
        var existing = _profiles.FirstOrDefault(item => item.Name.Equals(name,
            StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null)
        {
            profile.Id = existing.Id; profile.IsFavorite = existing.IsFavorite;
            _profiles[_profiles.IndexOf(existing)] = profile;
        }
        else _profiles.Add(profile);
        Persist(); RefreshFilter();
        // Reselecting by Id shows the saved preset, unless the search or favorites filter hides
        // it.
        PresetList.SelectedItem = VisibleProfiles.FirstOrDefault(item => item.Id == profile.Id);
        StatusText.Text = T("Preset saved.");
    }

    private void Favorite_Click(object? sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile profile) return;
        // The selected item is the same object as in _profiles, so toggling it changes the stored
        // entry; with the favorites filter on, unfavoriting removes it from view.
        profile.IsFavorite = !profile.IsFavorite;
        profile.ModifiedUtc = DateTimeOffset.UtcNow; Persist(); RefreshFilter();
        PresetList.SelectedItem = VisibleProfiles.FirstOrDefault(item => item.Id == profile.Id);
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile profile) return;
        if (MessageBox.Show(this, T("Delete preset “{0}”?", profile.Name), T("Delete preset"),
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Removal is by reference, which works because the selected item comes from _profiles
        // itself.
        _profiles.Remove(profile); Persist(); RefreshFilter();
        StatusText.Text = T("Preset deleted.");
    }

    private void Import_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = T("Import custom preset"),
            Filter = $"{T("Free Video Converter preset")}|*.fvcpreset|{T("All files")}|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // An exception from Import is shown as a warning before anything is added; save
            // failures are reported separately by Persist.
            var imported = _service.Import(dialog.FileName);
            _profiles.Add(imported); Persist(); RefreshFilter();
            StatusText.Text = T("Preset imported.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Export_Click(object? sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile selected) return;
        // The preset name is offered as the file name, and AddExtension appends .fvcpreset when
        // the user leaves it out.
        var dialog = new SaveFileDialog
        {
            Title = T("Export custom preset"),
            Filter = $"{T("Free Video Converter preset")}|*.fvcpreset",
            DefaultExt = ".fvcpreset", AddExtension = true, FileName = selected.Name
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            CustomPresetService.Export(dialog.FileName, selected);
            StatusText.Text = T("Preset exported.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is not CustomPresetProfile selected) return;
        // AppliedProfile is set before DialogResult closes the dialog, so the caller can read it
        // once ShowDialog returns true.
        AppliedProfile = selected; DialogResult = true;
    }

    /// <summary>
    /// Save errors, including the remembered load error, are shown rather than thrown, so the
    /// in-memory edit stays even when nothing was written.
    /// </summary>
    private void Persist()
    {
        try
        {
            // A store that could not be read is never overwritten, so its presets are not lost.
            if (_loadError is not null) throw _loadError;
            _service.Save(_profiles);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closing this way leaves AppliedProfile null.
    /// </summary>
    private void Close_Click(object? sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Every user-facing string goes through the localization service with its arguments, e.g. the
    /// delete prompt passes the preset name for {0}.
    /// </summary>
    private static string T(string value, params object[] args)
        => LocalizationService.Current.Text(value, args);
}
