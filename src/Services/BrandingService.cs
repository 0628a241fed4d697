using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>
/// The product's name, version and website, and the other keys of branding.ini and brand.ini beside
/// the application (brand.ini wins). Built-in values stand where a file gives none.
/// </summary>
public sealed class BrandingService
{
    public static BrandingService Current { get; } = new(AppContext.BaseDirectory);

    private readonly Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);

    public BrandingService(string directory)
    {
        // Both files are read in this order, so a key in brand.ini overrides the same key from
        // branding.ini.
        foreach (string name in new[] { "branding.ini", "brand.ini" })
        {
            string path = Path.Combine(directory, name);
            try
            {
                // Oversized or unreadable files are skipped, leaving earlier values or defaults in
                // place.
                if (!File.Exists(path) || new FileInfo(path).Length > 32_768) continue;
                foreach (string line in File.ReadLines(path))
                {
                    string trimmed = line.Trim();
                    int separator = trimmed.IndexOf('=');
                    // Skips blank, '#'/';' comment and [section] lines, and lines whose '=' is
                    // missing or first; splits at the first '=', so "A=b=c" gives key "A" and value "b=c".
                    if (trimmed.Length == 0 || trimmed[0] is '#' or ';' or '[' || separator < 1) continue;
                    _settings[trimmed[..separator].Trim()] = trimmed[(separator + 1)..].Trim();
                }
            }
            catch { }
        }
    }

    public string AppName => Setting("AppName") ?? "Free Video Converter";
    public string AppVersion => Setting("AppVersion") ?? "1.0.0";
    public string WebsiteUrl => Setting("WebsiteUrl") ?? "https://product-site.example/";
    public string AboutTitle => Setting("AboutTitle") ?? "About " + AppName;

    /// <summary>
    /// The value of a key from the branding files, or null when none gives one.
    /// </summary>
    public string? Setting(string key) => _settings.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
}
