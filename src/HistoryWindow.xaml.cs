/*
 * Shows the saved conversion history in a grid bound to VisibleEntries, a filtered copy of the
 * full list loaded once from ConversionHistoryService. The search text and the failed-only check
 * rebuild that copy, and the grid selection enables the open, log and retry buttons. Retry closes
 * the dialog with a true result and leaves the chosen entry in RetryEntry for the caller. Export
 * writes only the visible rows to CSV, and Clear empties both the store and the in-memory list
 * after confirmation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class HistoryWindow : Window
    {
        readonly ConversionHistoryService _service;
        /// <summary>
        /// The full unfiltered list. RefreshFilter always derives VisibleEntries from it, so it
        /// must be changed first and then refreshed.
        /// </summary>
        List<ConversionHistoryEntry> _entries;
        /// <summary>
        /// Set only by Retry_Click just before the dialog closes with a true result. Otherwise it
        /// stays null.
        /// </summary>
        public ConversionHistoryEntry RetryEntry { get; private set; }
        public ObservableCollection<ConversionHistoryEntry> VisibleEntries { get; } = new();
        public HistoryWindow(ConversionHistoryService service = null)
        {
            // With no service passed, a service constructed with a null argument is used.
            _service = service ?? new ConversionHistoryService(null);
            InitializeComponent();
            DataContext = this;
            // A failed load leaves an empty list and shows the message in the count bar, after the
            // filter refresh and localization have written the entry count there.
            string? loadError = null;
            try { _entries = _service.Load(); } catch (Exception exception) { _entries = new(); loadError = exception.Message; }
            RefreshFilter();
            ApplyLocalization();
            if (loadError != null) CountText.Text = loadError;
        }
        public void ApplyLocalization()
        {
            LocalizationService.Current.Apply(this);
            FinishedColumn.Header = T("Finished"); StatusColumn.Header = T("Status"); InputColumn.Header = T("Input");
            PresetColumn.Header = T("Preset"); OutputColumn.Header = T("Output"); RetriesColumn.Header = T("Retries");
            // Rebuilding the grid items and the count lets the new language show without reloading
            // entries.
            HistoryGrid.Items.Refresh(); CountText.Text = T("{0} history entries", VisibleEntries.Count);
        }
        void Filter_Changed(object sender, RoutedEventArgs e) => RefreshFilter();
        void RefreshFilter()
        {
            // Filter_Changed can fire during InitializeComponent, before named controls exist, so
            // the refresh is skipped until SearchText is available.
            if (SearchText is null || VisibleEntries is null) return;
            // The selection is taken before Clear removes every item. It is restored by Id, not by
            // reference, and FirstOrDefault yields null, leaving no selection, if the entry is now
            // filtered out.
            var selected = HistoryGrid?.SelectedItem as ConversionHistoryEntry;
            VisibleEntries.Clear();
            // A missing or indeterminate failed-only check counts as unchecked.
            foreach (var entry in ConversionHistoryService.Filter(_entries, SearchText.Text, FailedOnlyCheck?.IsChecked ?? false)) VisibleEntries.Add(entry);
            if (selected != null && HistoryGrid != null) HistoryGrid.SelectedItem = VisibleEntries.FirstOrDefault(entry => entry.Id == selected.Id);
            CountText.Text = T("{0} history entries", VisibleEntries.Count);
        }
        void HistoryGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var entry = HistoryGrid.SelectedItem as ConversionHistoryEntry;
            // Comparing with true makes a null selection disable every button.
            OpenOutputButton.IsEnabled = entry?.CanOpenOutput == true;
            ViewLogButton.IsEnabled = entry?.HasDiagnosticLog == true;
            RetryButton.IsEnabled = entry?.CanRetry == true;
        }
        void OpenOutput_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute opens the output file with its associated application rather than
            // running it as a program.
            if (HistoryGrid.SelectedItem is ConversionHistoryEntry entry && entry.CanOpenOutput && entry.OutputPath != null) Process.Start(new ProcessStartInfo(entry.OutputPath) { UseShellExecute = true });
        }
        void ViewLog_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryGrid.SelectedItem is ConversionHistoryEntry entry && entry.HasDiagnosticLog) new JobLogWindow(entry.InputText, entry.DiagnosticLog, entry.Error) { Owner = this }.ShowDialog();
        }
        void Retry_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryGrid.SelectedItem is not ConversionHistoryEntry entry || !entry.CanRetry) return;
            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // caller.
            RetryEntry = entry; DialogResult = true;
        }
        void Export_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = T("Export conversion history"), Filter = T("CSV file") + "|*.csv", DefaultExt = ".csv", AddExtension = true, FileName = "conversion-history.csv" };
            if (dialog.ShowDialog(this) != true) return;
            // Only the entries that pass the current filter are exported. A write error is
            // reported in a warning box.
            try { ConversionHistoryService.ExportCsv(dialog.FileName, VisibleEntries); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        void Clear_Click(object sender, RoutedEventArgs e)
        {
            // With no entries the confirmation prompt is not shown at all.
            if (_entries.Count == 0 || MessageBox.Show(this, T("Clear every conversion history entry?"), T("Clear history"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The stored history is cleared first. If that throws, the in-memory list and grid
            // stay as they were.
            _service.Clear(); _entries.Clear(); RefreshFilter();
        }
        void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// The localized text is formatted with the arguments, for example "{0} history entries"
        /// with 3 becomes the translated form of "3 history entries".
        /// </summary>
        static string T(string value, params object[] args) => LocalizationService.Current.Text(value, args);
    }
}
