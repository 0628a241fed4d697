/*
 * Determines whether a newer application release exists by fetching a small JSON feed over HTTPS
 * and comparing its version with the running assembly's version. CheckAsync handles the transport:
 * it follows redirects by hand, rechecks each one for HTTPS and caps the body at 64 KiB before
 * passing the bytes to ParseRelease. ParseRelease validates the document and uses Https for every
 * address, with TryVersion and CompareVersions for ordering. When no feed is configured,
 * CheckAsync makes no request and returns an unconfigured result that points at the release page.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FreeVideoConverter.Services;

/// <summary>Checks an HTTPS JSON release feed without storing account tokens or executing downloaded files.</summary>
public sealed class ProAppUpdateService
{
    private readonly Uri? _feed;
    private readonly Uri _releasePage;
    /// <summary>
    /// Drops any "+" build metadata from the informational version, so "2.1.0+abc" gives "2.1.0".
    /// Falls back to the branding version when the attribute is absent.
    /// </summary>
    public static string CurrentVersion => typeof(ProAppUpdateService).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? BrandingService.Current.AppVersion;

    public ProAppUpdateService()
    {
        // BrandingService reads branding.ini and brand.ini beside the application (brand.ini wins).
        var setup = BrandingService.Current;
        _feed = Https(setup.Setting("AppUpdateFeedUrl")); // Without a feed: visit-website mode.
        // Tries the configured release URL, then the website URL, then a fixed address. Any
        // malformed or non-HTTPS value is skipped.
        _releasePage = Https(setup.Setting("ReleasePageUrl")) ?? Https(BrandingService.Current.WebsiteUrl)
            ?? new Uri("https://product-site.example/");
    }

    public ProAppUpdateService(Uri? feed, Uri releasePage)
    {
        // Explicit addresses that fail the HTTPS check throw instead of falling back. A null feed
        // selects visit-website mode.
        _feed = feed is null ? null : Https(feed.AbsoluteUri) ?? throw new ArgumentException("The update feed must use HTTPS.");
        _releasePage = Https(releasePage.AbsoluteUri) ?? throw new ArgumentException("The release page must use HTTPS.");
    }

    public async Task<ProApplicationRelease> CheckAsync(CancellationToken token = default)
    {
        if (_feed is null) return new(false, false, CurrentVersion, null, _releasePage, null,
            LocalizationService.Current.Text("Visit the product website for the latest application release. YouTube module updates are checked separately."));

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Every await below uses the linked token, so the 15-second limit covers the whole check,
        // including all redirects and the body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // Automatic redirects are off so that each hop can be checked for HTTPS before it is
        // requested.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        using var client = new HttpClient(handler); // Platform TLS validation is intentionally left enabled.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FreeMP3WMAOGGConverter/" + CurrentVersion);
        Uri address = _feed;
        // Allows the first request plus up to three redirects. A fourth redirect ends the loop and
        // reaches the throw after it.
        for (int redirects = 0; redirects <= 3; redirects++)
        {
            using HttpResponseMessage response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            int status = (int)response.StatusCode;
            if (status is >= 300 and <= 399)
            {
                Uri location = response.Headers.Location ?? throw new InvalidDataException("The update feed redirect has no address.");
                // Location may be relative, so it is resolved against the current address.
                address = new Uri(address, location);
                if (Https(address.AbsoluteUri) is null) throw new InvalidDataException("The update feed cannot redirect outside HTTPS.");
                continue;
            }
            response.EnsureSuccessStatusCode();
            // The declared length is checked early. The read loop below still enforces the cap
            // when the header is missing or understated.
            if (response.Content.Headers.ContentLength > 65_536) throw new InvalidDataException("The update feed is too large.");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var data = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (true)
            {
                int n = await input.ReadAsync(buffer, timeout.Token);
                if (n == 0) break;
                // For example, 65,000 bytes already held plus a 4,096-byte chunk exceeds 65,536,
                // so this throws before writing.
                if (data.Length + n > 65_536) throw new InvalidDataException("The update feed is too large.");
                data.Write(buffer, 0, n);
            }
            return ParseRelease(data.ToArray(), CurrentVersion, _releasePage);
        }
        throw new InvalidDataException("The update feed redirected too many times.");
    }

    public static ProApplicationRelease ParseRelease(byte[] json, string currentVersion, Uri releasePage)
    {
        // Repeats the size and HTTPS checks because ParseRelease is public and can be called
        // without going through CheckAsync.
        if (json.Length > 65_536 || Https(releasePage.AbsoluteUri) is null)
            throw new InvalidDataException("The application release metadata is invalid.");
        using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        JsonElement root = doc.RootElement;
        // A missing property or a non-string value throws from System.Text.Json, while a JSON null
        // reaches the explicit exception.
        string version = root.GetProperty("version").GetString() ?? throw new InvalidDataException("The release version is missing.");
        if (version.Length > 64 || !TryVersion(version, out _, out _)) throw new InvalidDataException("The release version is invalid.");
        Uri? download = root.TryGetProperty("downloadUrl", out var downloadElement) ? Https(downloadElement.GetString()) : null;
        // A downloadUrl that is present but fails the HTTPS check is an error. An absent one
        // leaves DownloadUrl null.
        if (root.TryGetProperty("downloadUrl", out var d) && download is null) throw new InvalidDataException("The application download address must use HTTPS.");
        string? notes = root.TryGetProperty("releaseNotes", out var n) ? n.GetString() : null;
        if (notes?.Length > 10_000) throw new InvalidDataException("Release notes are too long.");
        // Equal versions do not count as newer, so a feed listing the running version produces the
        // latest-release message.
        bool newer = CompareVersions(version, currentVersion) > 0;
        return new ProApplicationRelease(true, newer, currentVersion, version, releasePage, download,
            newer
                ? LocalizationService.Current.Text("Version {0} is available. The current application is {1}.", version, currentVersion)
                : LocalizationService.Current.Text("You are using the latest published release ({0}).", currentVersion),
            notes);
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs that have a host and no embedded user info. Anything else,
    /// including null, yields null.
    /// </summary>
    private static Uri? Https(string? address)
        => Uri.TryCreate(address, UriKind.Absolute, out Uri? value)
        && value.Scheme == Uri.UriSchemeHttps
        && value.UserInfo.Length == 0
        && value.Host.Length > 0 ? value : null;

    private static bool TryVersion(string value, out Version version, out string[] prerelease)
    {
        version = new(0, 0); prerelease = [];
        // Accepts two to four numeric parts plus an optional dash-separated prerelease, such as
        // "1.2" or "1.2.3-beta.1". A "+" suffix fails the match.
        if (!Regex.IsMatch(value, @"^\d+\.\d+(?:\.\d+){0,2}(?:-[0-9A-Za-z]+(?:[.\-][0-9A-Za-z]+)*)?$", RegexOptions.CultureInvariant))
            return false;
        int dash = value.IndexOf('-');
        string core = dash < 0 ? value : value[..dash];
        if (!Version.TryParse(core, out Version? parsed)) return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        // "beta.1" splits into "beta" and "1", while identifiers joined by "-" stay as one piece.
        if (dash >= 0) prerelease = value[(dash + 1)..].Split('.');
        return true;
    }

    private static int CompareVersions(string candidate, string installed)
    {
        if (!TryVersion(candidate, out Version c, out string[] cp) || !TryVersion(installed, out Version i, out string[] ip))
            throw new InvalidDataException("The application version could not be compared.");
        int core = c.CompareTo(i);
        if (core != 0) return core;
        // A release without a prerelease ranks above the same core version with one, so "1.2.0" is
        // greater than "1.2.0-rc".
        if (cp.Length == 0 || ip.Length == 0) return cp.Length == ip.Length ? 0 : cp.Length == 0 ? 1 : -1;
        for (int index = 0; index < Math.Max(cp.Length, ip.Length); index++)
        {
            // When all shared identifiers match, the longer list is newer, so "rc.1.1" is greater
            // than "rc.1".
            if (index >= cp.Length || index >= ip.Length) return cp.Length.CompareTo(ip.Length);
            bool aNumber = long.TryParse(cp[index], out long a), bNumber = long.TryParse(ip[index], out long b);
            // Numeric identifiers compare as numbers and rank below alphanumeric ones. Two
            // alphanumeric identifiers compare ordinally, so "alpha" comes before "beta".
            int cmp = aNumber && bNumber ? a.CompareTo(b) : aNumber != bNumber ? (aNumber ? -1 : 1) : string.CompareOrdinal(cp[index], ip[index]);
            if (cmp != 0) return cmp;
        }
        return 0;
    }
}
