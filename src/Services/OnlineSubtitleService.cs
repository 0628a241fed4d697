/*
 * Searches the OpenSubtitles REST API and downloads a chosen subtitle to a local .srt file. Each
 * request uses a fresh HttpClient from Client, carrying the API key, optional bearer token and
 * base address, and EnsureAsync turns error statuses into localized messages. LoginAsync returns a
 * session token that can be passed back in as the bearer. SearchAsync flattens hits into one
 * result per file, and DownloadAsync fetches a link, checks its host, streams the file under a
 * size cap into a temporary file, validates it and only then moves it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FreeVideoConverter.Services;

/// <summary>One hosted subtitle search result.</summary>
public sealed record OnlineSubtitleResult(
    long FileId,
    string Name,
    string Language,
    string Release,
    int Downloads,
    double Rating);

/// <summary>
/// OpenSubtitles v1 client. The download link returned by the service is valid
/// briefly, so it is requested only at the moment the user chooses a subtitle.
/// </summary>
public sealed class OnlineSubtitleService
{
    private readonly string _apiKey;
    private readonly string? _bearer;

    /// <summary>Official OpenSubtitles REST API documentation.</summary>
    public const string DocumentationUrl = "https://opensubtitles.stoplight.io/docs/opensubtitles-api";

    public OnlineSubtitleService(string apiKey, string? bearer = null)
    {
        _apiKey = apiKey;
        _bearer = bearer;
    }

    private static string T(string text, params object[] values) => LocalizationService.Current.Text(text, values);

    public async Task<string> LoginAsync(string username, string password, CancellationToken token)
    {
        using var http = Client();
        using var response = await http.PostAsJsonAsync("login", new { username, password }, token);
        await EnsureAsync(response, token);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // GetProperty throws KeyNotFoundException when the reply has no token field; a JSON null
        // token raises the InvalidDataException instead.
        return json.RootElement.GetProperty("token").GetString() ?? throw new InvalidDataException(T("No session token was returned."));
    }

    public async Task<IReadOnlyList<OnlineSubtitleResult>> SearchAsync(
        string? title,
        string language,
        int? season,
        int? episode,
        string? imdb,
        CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(imdb))
            throw new InvalidDataException(T("Enter a movie or series title, or an IMDb ID."));
        var query = new List<string> { $"languages={Uri.EscapeDataString(language)}", "order_by=download_count", "order_direction=desc" };
        if (!string.IsNullOrWhiteSpace(title)) query.Add($"query={Uri.EscapeDataString(title)}");
        // The pattern skips null, zero and negative values, so season 0 is sent as no season.
        if (season is > 0) query.Add($"season_number={season.Value}");
        if (episode is > 0) query.Add($"episode_number={episode.Value}");
        if (!string.IsNullOrWhiteSpace(imdb))
        {
            // Every "tt" is removed regardless of case, so "tt0111161" and "0111161" both become
            // 0111161; any remaining non-digit is refused.
            imdb = imdb.Trim().Replace("tt", "", StringComparison.OrdinalIgnoreCase);
            if (!imdb.All(char.IsAsciiDigit)) throw new InvalidDataException(T("Use an IMDb ID such as tt1234567."));
            query.Add($"imdb_id={imdb}");
        }

        using var http = Client();
        using var response = await http.GetAsync("subtitles?" + string.Join('&', query), token);
        await EnsureAsync(response, token);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var results = new List<OnlineSubtitleResult>();
        // Every file with an integer file_id becomes its own result sharing the hit's language,
        // release, download count and rating; hits without files are skipped, and missing counts
        // or ratings become 0.
        foreach (var item in json.RootElement.GetProperty("data").EnumerateArray())
        {
            var attributes = item.GetProperty("attributes");
            var itemLanguage = Str(attributes, "language");
            var release = Str(attributes, "release");
            var downloads = attributes.TryGetProperty("download_count", out var count) && count.TryGetInt32(out var value) ? value : 0;
            var rating = attributes.TryGetProperty("ratings", out var ratings) && ratings.TryGetDouble(out var number) ? number : 0;
            if (!attributes.TryGetProperty("files", out var files)) continue;
            foreach (var file in files.EnumerateArray())
                if (file.TryGetProperty("file_id", out var id) && id.TryGetInt64(out var fileId))
                    results.Add(new OnlineSubtitleResult(fileId, Str(file, "file_name"), itemLanguage, release, downloads, rating));
        }
        return results;
    }

    public async Task<string> DownloadAsync(OnlineSubtitleResult subtitle, CancellationToken token)
    {
        using var http = Client();
        // The link is short-lived, so it is requested only here, always in SRT format.
        using var response = await http.PostAsJsonAsync("download", new { file_id = subtitle.FileId, sub_format = "srt" }, token);
        await EnsureAsync(response, token);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // The link is followed only over https to the service's own host or its subdomains; with
        // another API address set, that address's host is the service's host.
        var host = ConfiguredApi?.Host ?? "opensubtitles.com";
        // The suffix check includes the dot, so only real subdomains pass, not hosts that merely
        // end in the same letters.
        if (!Uri.TryCreate(Str(json.RootElement, "link"), UriKind.Absolute, out var link) || link.Scheme != "https" ||
            (!link.Host.Equals(host, StringComparison.OrdinalIgnoreCase) &&
             !link.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(T("The subtitle service returned an unexpected download address."));
#pragma warning disable ERP022
        // A separate client keeps the API key and bearer headers away from the link host; it
        // decompresses any supported encoding and allows two minutes.
        using var download = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromMinutes(2) };
#pragma warning restore ERP022
        using var fileResponse = await download.GetAsync(link, HttpCompletionOption.ResponseHeadersRead, token);
        fileResponse.EnsureSuccessStatusCode();
        // Rejects early when the server declares over 8 MiB (8,388,608 bytes); without
        // Content-Length the comparison is false and the read loop enforces the cap.
        if (fileResponse.Content.Headers.ContentLength > 8L * 1024 * 1024)
            throw new InvalidDataException(T("The subtitle file is too large."));
        var outputDir = AppDataPaths.UnderProduct("Subtitles", "Online");
        Directory.CreateDirectory(outputDir);
        var path = Path.Combine(outputDir, $"{subtitle.FileId}.srt");
        // A random suffix keeps parallel downloads of one FileId apart, and the final path stays
        // untouched until the content is validated.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            // Both streams are disposed when this try block ends, so the file is closed before it
            // is parsed and moved below.
            await using var input = await fileResponse.Content.ReadAsStreamAsync(token);
#pragma warning disable ERP022
            await using var output = File.Create(temporary);
#pragma warning restore ERP022
            var buffer = new byte[32 * 1024];
            long count = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                count += read;
                if (count > 8L * 1024 * 1024) throw new InvalidDataException(T("The subtitle file is too large."));
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
        }
        catch
        {
            // Removes the partial file on any failure, including cancellation, then rethrows the
            // original exception.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
        try
        {
            // Loading with the subtitle parser rejects unreadable content before it can replace
            // the final file; Move then overwrites any earlier download of the same FileId.
            await new SubtitleFileService().LoadAsync(temporary, token);
            File.Move(temporary, path, true);
        }
        catch
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
        return path;
    }

    /// <summary>
    /// Another API address from the OpenSubtitlesApiUrl key in branding.ini (a regional or test
    /// server); only an absolute https address counts, so the key cannot turn TLS off.
    /// </summary>
    private static Uri? ConfiguredApi
        => Uri.TryCreate(BrandingService.Current.Setting("OpenSubtitlesApiUrl"), UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps ? address : null;

    private HttpClient Client()
    {
        // Checked on every request; control characters are refused because the key goes straight
        // into a request header.
        if (string.IsNullOrWhiteSpace(_apiKey) || _apiKey.Any(char.IsControl))
            throw new InvalidDataException(T("Enter your OpenSubtitles API key under Service connection. Local subtitle import is always available."));
#pragma warning disable ERP022
        // The default base ends in a slash, so relative paths such as login resolve under /api/v1/
        // rather than replacing its last segment.
        var http = new HttpClient { BaseAddress = ConfiguredApi ?? new Uri("https://api.opensubtitles.com/api/v1/"), Timeout = TimeSpan.FromSeconds(45) };
#pragma warning restore ERP022
        http.DefaultRequestHeaders.Add("Api-Key", _apiKey.Trim());
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FreeMP3WMAOGGConverter/8.9.0");
        if (!string.IsNullOrWhiteSpace(_bearer))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _bearer);
        return http;
    }

    private static async Task EnsureAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        // The error body is read before the response is disposed, but its text is not used.
        await response.Content.ReadAsStringAsync(token);
#pragma warning disable CA1308
        // Only 401, 403 and 429 get specific advice; any other status, such as 503, yields the
        // generic message with that number.
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => T("OpenSubtitles rejected the API key or login. Check your service connection."),
            HttpStatusCode.Forbidden => T("This OpenSubtitles account or API key is not allowed to perform this request."),
            HttpStatusCode.TooManyRequests => T("Your subtitle service quota has been reached. Try later or check your account plan."),
            _ => T("The subtitle service could not complete the request (HTTP {0}). You can import a local subtitle instead.", (int)response.StatusCode),
        };
#pragma warning restore CA1308
        throw new HttpRequestException(message);
    }

    /// <summary>
    /// Yields an empty string, never null, for a missing property, a non-string value or a JSON
    /// null.
    /// </summary>
    private static string Str(JsonElement json, string name)
        => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
