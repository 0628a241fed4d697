using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// The product's name, version and website, as branding gives them.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var branding = BrandingService.Current;
        Title = branding.AboutTitle;
        NameText.Text = branding.AppName;
        VersionText.Text = LocalizationService.Current.Text("Version {0}", ProAppUpdateService.CurrentVersion);
        WebsiteText.Text = branding.WebsiteUrl;
        if (Uri.TryCreate(branding.WebsiteUrl, UriKind.Absolute, out var website)) WebsiteLink.NavigateUri = website;
        LocalizationService.MarkLiveText(NameText);
        LocalizationService.MarkLiveText(VersionText);
        LocalizationService.Current.Apply(this);
    }

    private void WebsiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // The browser opens the page; a failure to start it leaves the window as it is.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
