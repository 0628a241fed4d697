// Stands in for: the branding.ini that a branded build ships beside the application. For a test
// run it is written beside the test assembly before any test starts, so BrandingService.Current
// and ProAppUpdateService read the shared stand-in host's addresses from it.
using System.Runtime.CompilerServices;

namespace FreeVideoConverter.StandIns;

internal static class StandInSettings
{
    /// <summary>Each branding.ini key and the path on the shared host it points at.</summary>
    private static readonly (string Key, string Path)[] Addresses =
    [
        ("OpenSubtitlesApiUrl", "api/v1/"),
        ("AppUpdateFeedUrl", "releases/feed.json"),
        ("YtDlpReleaseFeedUrl", "yt-dlp/releases/latest"),
    ];

    [ModuleInitializer]
    internal static void Write()
    {
        HttpsStandInHost.Trust();
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "branding.ini"),
            Addresses.Select(address => $"{address.Key}={new Uri(HttpsStandInHost.Shared.BaseAddress, address.Path)}"));
    }
}
