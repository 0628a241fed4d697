// Stands in for: the application's release feed (the HTTPS JSON address that branding.ini's
// AppUpdateFeedUrl names) and the download host behind it. It reads the release files in the
// folder it is given, named "<product>-<version>[-<suffix>].<ext>" (e.g.
// "FreeVideoConverter-1.2.0-setup.exe"), answers the feed with the highest version, its download
// address and the text of "<file>.txt" as release notes, and serves the files.
using System.Text.RegularExpressions;

namespace FreeVideoConverter.StandIns;

public sealed class ReleaseFeedStandIn
{
    private readonly HttpsStandInHost _host;
    private readonly string _folder;

    public ReleaseFeedStandIn(HttpsStandInHost host, string folder)
    {
        (_host, _folder) = (host, folder);
        host.Handler = Handle;
    }

    private StandInResponse Handle(StandInRequest request)
    {
        if (request.Method != "GET") return StandInResponse.Text(405, "Only GET is served.");
        if (request.Path.StartsWith("/downloads/", StringComparison.Ordinal))
        {
            string file = Path.Combine(_folder, Path.GetFileName(request.Path));
            return File.Exists(file) ? new StandInResponse(200, File.ReadAllBytes(file), "application/octet-stream") : StandInResponse.Text(404, "No such release file.");
        }
        if (!request.Path.EndsWith("feed.json", StringComparison.Ordinal)) return StandInResponse.Text(404, "Not found.");
        var latest = Directory.GetFiles(_folder).Where(file => !file.EndsWith(".txt", StringComparison.Ordinal))
            .Select(file => (File: file, Version: Regex.Match(Path.GetFileName(file), @"-(\d+\.\d+(?:\.\d+){0,2})(?=[-.])")))
            .Where(release => release.Version.Success)
            .MaxBy(release => Version.Parse(release.Version.Groups[1].Value));
        if (latest.File is null) return StandInResponse.Text(404, "No release has been published.");
        string notes = latest.File + ".txt";
        return StandInResponse.Json(new
        {
            version = latest.Version.Groups[1].Value,
            downloadUrl = new Uri(_host.BaseAddress, "downloads/" + Uri.EscapeDataString(Path.GetFileName(latest.File))).AbsoluteUri,
            releaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : null,
        });
    }
}
