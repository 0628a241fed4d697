// Stands in for: the OpenSubtitles REST API v1 (api.opensubtitles.com/api/v1) and its download
// host. It serves the subtitle files in the folder it is given, named "<release>.<language>.<ext>"
// (e.g. "Big.Buck.Bunny.2008.en.srt"): it checks the Api-Key header, logs in the one account it
// knows, searches the files by title words, language, season and episode, hands out one-time
// download links and serves the file behind each link.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace FreeVideoConverter.StandIns;

/// <summary>
/// Serves the subtitle files of one folder through the shared host's handler, which the constructor
/// takes over. Handle checks the Api-Key and any bearer token, then routes by method and the last
/// path segment: login hands out tokens, search filters Files() by title words, language, season
/// and episode, and download issues a link that the /files/ route answers once and then removes.
/// </summary>
public sealed class OpenSubtitlesStandIn
{
    private readonly HttpsStandInHost _host;
    private readonly string _folder, _apiKey, _username, _password;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _links = new();
    private readonly ConcurrentDictionary<string, int> _downloads = new();

    public OpenSubtitlesStandIn(HttpsStandInHost host, string folder, string apiKey, string username, string password)
    {
        (_host, _folder, _apiKey, _username, _password) = (host, folder, apiKey, username, password);
        host.Handler = Handle;
    }

    private StandInResponse Handle(StandInRequest request)
    {
        if (request.Method == "GET" && request.Path.StartsWith("/files/", StringComparison.Ordinal))
            return _links.TryRemove(request.Path["/files/".Length..], out var file)
                ? new StandInResponse(200, File.ReadAllBytes(file), "application/x-subrip") : StandInResponse.Json(new { message = "Link expired" }, 410);
        if (request.Header("Api-Key") != _apiKey) return StandInResponse.Json(new { message = "You cannot consume this service" }, 401);
        string? bearer = request.Header("Authorization") is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : null;
        if (bearer is not null && !_tokens.ContainsKey(bearer)) return StandInResponse.Json(new { message = "Invalid token" }, 401);
        return (request.Method, request.Path[(request.Path.LastIndexOf('/') + 1)..]) switch
        {
            ("POST", "login") => Login(request),
            ("GET", "subtitles") => Search(request.Query),
            ("POST", "download") => Download(request),
            _ => StandInResponse.Json(new { message = "Not found" }, 404),
        };
    }

    private StandInResponse Login(StandInRequest request)
    {
        using var body = request.Json();
        if (body.RootElement.GetProperty("username").GetString() != _username || body.RootElement.GetProperty("password").GetString() != _password)
            return StandInResponse.Json(new { message = "Error, invalid username/password combination" }, 401);
        string token = Guid.NewGuid().ToString("N");
        _tokens[token] = true;
        return StandInResponse.Json(new { user = new { allowed_downloads = 100 }, token, status = 200 });
    }

    private StandInResponse Search(IReadOnlyDictionary<string, string> query)
    {
        string[] words = Words(query.GetValueOrDefault("query", ""));
        string[] languages = query.GetValueOrDefault("languages", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var found = Files().Where(file =>
        {
            var episode = Regex.Match(file.Release, @"S(\d+)E(\d+)", RegexOptions.IgnoreCase);
            return words.All(Words(file.Release).Contains) && (languages.Length == 0 || languages.Contains(file.Language))
                && (!query.TryGetValue("season_number", out var season) || episode.Success && int.Parse(episode.Groups[1].Value) == int.Parse(season))
                && (!query.TryGetValue("episode_number", out var number) || episode.Success && int.Parse(episode.Groups[2].Value) == int.Parse(number));
        }).ToList();
        if (query.GetValueOrDefault("order_by") == "download_count")
            found = query.GetValueOrDefault("order_direction") == "asc"
                ? [.. found.OrderBy(file => _downloads.GetValueOrDefault(file.File))] : [.. found.OrderByDescending(file => _downloads.GetValueOrDefault(file.File))];
        var data = found.Select(file => new
        {
            id = file.Id.ToString(), type = "subtitle",
            attributes = new
            {
                language = file.Language, release = file.Release, download_count = _downloads.GetValueOrDefault(file.File), ratings = 0.0,
                files = new[] { new { file_id = file.Id, file_name = Path.GetFileName(file.File) } },
            },
        }).ToList();
        return StandInResponse.Json(new { total_count = data.Count, total_pages = 1, page = 1, data });
    }

    private StandInResponse Download(StandInRequest request)
    {
        using var body = request.Json();
        long id = body.RootElement.GetProperty("file_id").GetInt64();
        var match = Files().FirstOrDefault(file => file.Id == id);
        if (match.File is null) return StandInResponse.Json(new { message = "Invalid file_id" }, 400);
        _downloads.AddOrUpdate(match.File, 1, (_, count) => count + 1);
        string link = Guid.NewGuid().ToString("N");
        _links[link] = match.File;
        // The answer always reports 99 downloads remaining, and login always grants 100, however
        // many links were handed out; the real API reports the account's own quota.
        return StandInResponse.Json(new { link = new Uri(_host.BaseAddress, "files/" + link).AbsoluteUri, file_name = Path.GetFileName(match.File), remaining = 99 });
    }

    /// <summary>The given files in name order; a file's id is its place in that order.</summary>
    private IEnumerable<(long Id, string File, string Release, string Language)> Files()
        => Directory.GetFiles(_folder).Order(StringComparer.Ordinal).Select((file, index) =>
        {
            string name = Path.GetFileNameWithoutExtension(file);
            int dot = name.LastIndexOf('.');
            return (index + 1L, file, dot < 0 ? name : name[..dot], dot < 0 ? "" : name[(dot + 1)..]);
        });

    private static string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(word => word.Length > 0).ToArray();
}
