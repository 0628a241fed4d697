// Stands in for: GitHub's release API for yt-dlp (GET repos/yt-dlp/yt-dlp/releases/latest) and the
// download host of that release's files. It publishes the files of one folder as a release with
// the given tag: the description lists each file, SHA2-256SUMS is computed from the files as they
// are when it is asked for, and each file downloads as it is on disk. Like GitHub it refuses
// requests without a User-Agent.
using System.Security.Cryptography;
using System.Text;

namespace FreeVideoConverter.StandIns;

internal sealed class YtDlpReleaseStandIn(string folder, string tag)
{
    private const string Downloads = "/yt-dlp/releases/download/";

    public StandInResponse Handle(StandInRequest request)
    {
        if (request.Method != "GET") return StandInResponse.Text(405, "Only GET is served.");
        if (request.Header("User-Agent").Length == 0) return StandInResponse.Text(403, "Request forbidden by administrative rules. Please make sure your request has a User-Agent header.");
        var files = Directory.GetFiles(folder).Select(path => Path.GetFileName(path)!).Order(StringComparer.Ordinal).ToList();
        if (request.Path == "/yt-dlp/releases/latest")
            return StandInResponse.Json(new
            {
                tag_name = tag,
                html_url = Address($"/yt-dlp/releases/tag/{tag}"),
                assets = files.Append("SHA2-256SUMS").Select(name => new
                {
                    name,
                    size = name == "SHA2-256SUMS" ? Sums(files).Length : new FileInfo(Path.Combine(folder, name)).Length,
                    browser_download_url = Address(Downloads + tag + "/" + Uri.EscapeDataString(name)),
                })
            });
        if (!request.Path.StartsWith(Downloads + tag + "/", StringComparison.Ordinal)) return StandInResponse.Text(404, "Not Found");
        string file = request.Path[(Downloads.Length + tag.Length + 1)..];
        if (file == "SHA2-256SUMS") return new StandInResponse(200, Sums(files), "application/octet-stream");
        return files.Contains(file) ? new StandInResponse(200, File.ReadAllBytes(Path.Combine(folder, file)), "application/octet-stream") : StandInResponse.Text(404, "Not Found");
    }

    private byte[] Sums(IEnumerable<string> files) => Encoding.UTF8.GetBytes(string.Concat(files.Select(name =>
        $"{Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, name))))}  {name}\n")));

    private static string Address(string path) => new Uri(HttpsStandInHost.Shared.BaseAddress, path).AbsoluteUri;
}
