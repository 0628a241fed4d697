using System.IO;
using System.Text.RegularExpressions;

namespace FreeVideoConverter.Services;

/// <summary>
/// Reads the titles of an unencrypted DVD-Video or Blu-ray folder. Encrypted copies are refused, as
/// nothing here decrypts CSS, AACS or BD+.
/// </summary>
public sealed class DiscSourceImportService
{
    private static readonly Regex FirstTitleVob = new(@"^VTS_\d{2}_1\.VOB$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts the VIDEO_TS or BDMV folder itself or the disc folder that holds it. The parsers run on
    /// a worker thread because they list folders synchronously.
    /// </summary>
    public async Task<DiscSourceScanResult> ScanAsync(
        string folder,
        DiscSourceScanOptions? options = null,
        CancellationToken cancellationToken = default,
        IProgress<DiscSourceProgress>? progress = null)
    {
        options ??= new DiscSourceScanOptions();
        var reporter = new DiscSourceProgressReporter(progress);
        reporter.Report(0, "Looking for the disc structure", null, 0, 1);
        string full = Path.GetFullPath(folder);
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(full));
        string? videoTs = DiscSourceUtilities.FindFile(full, "VIDEO_TS.IFO") is not null || name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase)
            ? full : DiscSourceUtilities.FindDirectory(full, "VIDEO_TS");
        string? bdmv = DiscSourceUtilities.FindFile(full, "index.bdmv") is not null || name.Equals("BDMV", StringComparison.OrdinalIgnoreCase)
            ? full : DiscSourceUtilities.FindDirectory(full, "BDMV");
        string root = videoTs ?? bdmv
            ?? throw new DiscSourceException(DiscSourceErrorCode.UnsupportedSource, "The folder is neither a DVD-Video (VIDEO_TS) nor a Blu-ray (BDMV) folder.", full);
        bool isBluRay = videoTs is null;
        DiscSourceParserResult result = await Task.Run(async () =>
        {
            if (isBluRay ? IsProtectedBluRay(root) : IsScrambledDvd(root))
                throw new DiscSourceException(DiscSourceErrorCode.ProtectedSource, "The disc folder is encrypted.", root);
            return isBluRay
                ? await DiscSourceBluRayParser.ParseAsync(root, options, reporter, cancellationToken).ConfigureAwait(false)
                : await DiscSourceDvdParser.ParseAsync(root, options, reporter, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        result.Titles.MaxBy(title => title.Duration)?.IsMainTitle = true;
        reporter.Report(100, "Disc structure read", null, result.Titles.Count, result.Titles.Count);
        return new DiscSourceScanResult(root, isBluRay, result.Titles, result.FilteredTitles, result.Warnings);
    }

    /// <summary>
    /// CSS leaves the pack and PES headers of each sector readable and sets the PES scrambling bits
    /// (byte 20 of a sector, after the 14-byte pack header) of the sectors it encrypted.
    /// </summary>
    private static bool IsScrambledDvd(string videoTs)
    {
        foreach (string vob in Directory.EnumerateFiles(videoTs).Where(path => FirstTitleVob.IsMatch(Path.GetFileName(path))))
        {
            byte[] head = ReadHead(vob, 64 * 2048);
            for (int sector = 0; sector + 2048 <= head.Length; sector += 2048)
            {
                bool pes = head[sector + 14] == 0 && head[sector + 15] == 0 && head[sector + 16] == 1
                    && head[sector + 17] is 0xBD or (>= 0xC0 and <= 0xEF);
                if (pes && (head[sector + 20] & 0x30) != 0) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An AACS or BD+ folder beside BDMV marks an encrypted disc. A copy without it still shows: AACS
    /// encrypts each 6144-byte unit of 32 packets after its first 16 bytes, so the 0x47 sync byte at
    /// byte 4 of each 192-byte packet is lost.
    /// </summary>
    private static bool IsProtectedBluRay(string bdmv)
    {
        string disc = Path.GetDirectoryName(bdmv) ?? bdmv;
        if (DiscSourceUtilities.FindDirectory(disc, "AACS") is not null || DiscSourceUtilities.FindDirectory(disc, "BDSVM") is not null)
            return true;
        string? streams = DiscSourceUtilities.FindDirectory(bdmv, "STREAM");
        string? clip = streams is null ? null
            : Directory.EnumerateFiles(streams, "*.m2ts", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).Order().FirstOrDefault();
        byte[] head = clip is null ? [] : ReadHead(clip, 6144);
        for (int packet = 0; packet + 192 <= head.Length; packet += 192)
        {
            if (head[packet + 4] != 0x47) return true;
        }
        return false;
    }

    private static byte[] ReadHead(string path, int length)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[Math.Min(length, stream.Length)];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
