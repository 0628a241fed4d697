/*
 * Modal window that shows one job's file name, its error and its diagnostic log, and can save the
 * log text to a file the user picks.
 */
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter
{
    public partial class JobLogWindow : Window
    {
        public JobLogWindow(string fileName, string log, string error)
        {
            InitializeComponent();
            FileNameText.Text = fileName;
            // A null, empty or whitespace-only error is replaced with a localized "no error"
            // message.
            ErrorText.Text = string.IsNullOrWhiteSpace(error) ? T("Completed without a reported error.") : error;
            LogText.Text = log;
            ApplyLocalization();
        }
        public void ApplyLocalization() => LocalizationService.Current.Apply(this);
        void Save_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = T("Save diagnostics"), Filter = T("Text file") + "|*.txt",
                DefaultExt = ".txt", AddExtension = true, FileName = "conversion-diagnostics.txt"
            };
            if (dialog.ShowDialog(this) != true) return;
            // Writes the text box's current contents. Any failure, whatever its cause, shows one
            // generic localized warning.
            try { System.IO.File.WriteAllText(dialog.FileName, LogText.Text); }
            catch { MessageBox.Show(this, T("The diagnostics log could not be saved."), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Unlike the history window's helper, this one takes no format arguments.
        /// </summary>
        static string T(string value) => LocalizationService.Current.Text(value);
    }
}
