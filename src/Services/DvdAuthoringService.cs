/*
 * Runs a fixed pipeline in which CreateAsync checks the fit and finds the tools, then hands each
 * item to the shared encoder, which reports up to 80 percent. It then calls CreateMenuAsync when a
 * menu theme is chosen, and feeds the XML from AuthoringScript to dvdauthor. The only state shared
 * between steps is the work folder and the file paths each step returns: title MPEGs, the menu
 * MPEG, the disc folder and the image. CreateMenuAsync must run before AuthoringScript, because
 * the script names the muxed menu file.
 */
using System.IO;
using System.Xml.Linq;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Authors a DVD-Video: each item becomes an MPEG-2 title (BuildDvdTitle) at the rate that fits the
/// disc, a menu of title thumbnails gets one button a title (spumux), dvdauthor writes VIDEO_TS and
/// an ISO writer images it. Everything is made in a work folder inside the output folder and only
/// moved to its final name at the end, so a failed or cancelled run leaves no half-made disc.
/// </summary>
internal sealed class DvdAuthoringService(FfmpegLocator locator)
{
    public async Task<DiscAuthoringResult> CreateAsync(IReadOnlyList<MediaItem> items, DiscAuthoringOptions options,
        IProgress<DiscAuthoringProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The estimate's video bitrate is reused for every title below, so all titles share one
        // rate.
        var estimate = DiscAuthoring.EnsureFits(items, options);
        // The tools are looked up first, so that a missing one costs no encoding time.
        string dvdauthor = DiscAuthoring.FindTool("dvdauthor");
        // spumux is needed only for a menu, so with no theme its absence is not an error.
        string? spumux = options.MenuTheme == DiscMenuTheme.None ? null : DiscAuthoring.FindTool("spumux");
        // A DVD menu holds at most 36 buttons.
        if (spumux is not null && items.Count > 36)
            throw new InvalidOperationException(LocalizationService.Current.Text("A DVD menu holds at most 36 titles. Choose no menu or fewer titles."));
        // The first of these three imagers that is found is used; the argument choice below
        // depends on which one it was.
        string? imager = options.CreateIso ? DiscAuthoring.FindTool("genisoimage", "mkisofs", "xorriso") : null;
        string output = Directory.CreateDirectory(options.OutputDirectory).FullName;
        // A random hidden folder inside the output folder keeps concurrent runs apart and keeps
        // the final Directory.Move and File.Move on the same volume.
        string work = Directory.CreateDirectory(Path.Combine(output, ".fvc-dvd-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            bool pal = options.Standard == DiscStandard.Pal;
            // Each title is written as an MPEG named after the name the encoder supplies, and the
            // 80 caps encoding's share of the progress bar.
            var titles = await DiscAuthoring.EncodeTitlesAsync(locator, items, work,
                (item, name) => FfmpegCommandBuilder.BuildDvdTitle(item, name + ".mpg", pal, options.Widescreen, estimate.VideoBitrateKbps),
                80, progress, cancellationToken);
            string? menu = null;
            if (spumux is not null)
            {
                progress?.Report(new DiscAuthoringProgress(80, "Creating the menu"));
                menu = await CreateMenuAsync(spumux, titles, options, work, cancellationToken);
            }
            progress?.Report(new DiscAuthoringProgress(85, "Writing the DVD folder"));
            string disc = Path.Combine(work, "disc");
            string script = Path.Combine(work, "dvdauthor.xml");
            AuthoringScript(titles, menu, disc, options).Save(script);
            // dvdauthor reads every file, the output folder included, from the script, so the
            // script is the only argument.
            await DiscAuthoring.RunToolAsync(dvdauthor, ["-x", script], cancellationToken);
            string? image = null;
            if (imager is not null)
            {
                progress?.Report(new DiscAuthoringProgress(92, "Writing the ISO image"));
                image = Path.Combine(work, "disc.iso");
                string label = DiscAuthoring.VolumeLabel(options.DiscTitle, "DVD_VIDEO");
                // xorriso's mkisofs mode has neither the DVD-Video file order nor UDF.
                string[] arguments = Path.GetFileNameWithoutExtension(imager) == "xorriso"
                    ? ["-as", "mkisofs", "-quiet", "-V", label, "-o", image, disc]
                    : ["-quiet", "-dvd-video", "-udf", "-V", label, "-o", image, disc];
                await DiscAuthoring.RunToolAsync(imager, arguments, cancellationToken);
            }
            // This check comes before any move, so a late cancel leaves nothing in the output
            // folder.
            cancellationToken.ThrowIfCancellationRequested();
            string? folder = null;
            if (options.CreateFolder)
            {
                // The empty extension makes this a folder name; an existing name gets an available
                // variant instead of being overwritten.
                folder = OutputPathService.CreateAvailableOnlinePath(output, options.DiscTitle, "");
                Directory.Move(disc, folder);
            }
            if (image is not null)
            {
                string target = OutputPathService.CreateAvailableOnlinePath(output, options.DiscTitle, ".iso");
                File.Move(image, target);
                image = target;
            }
            progress?.Report(new DiscAuthoringProgress(100, "Completed"));
            return new DiscAuthoringResult(image, DvdFolder: folder);
        }
        finally
        {
            // Only IO and access errors are swallowed, so a cleanup failure never hides the
            // exception from the try block.
            try { Directory.Delete(work, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A still menu: a frame of each title on the theme's colour, in a grid inside the title-safe
    /// area, and a spumux highlight box around each, which makes it a button.
    /// </summary>
    private async Task<string> CreateMenuAsync(string spumux, IReadOnlyList<string> titles, DiscAuthoringOptions options, string work,
        CancellationToken cancellationToken)
    {
        bool pal = options.Standard == DiscStandard.Pal;
        int height = pal ? 576 : 480;
        (string background, string highlight) = options.MenuTheme switch
        {
            DiscMenuTheme.Modern => ("0x202428", "0x3FC1FF"),
            DiscMenuTheme.Minimal => ("0xF0F0F0", "0x202020"),
            _ => ("0x1B2A49", "0xFFD24A")
        };
        // For 5 titles: columns = ceil(sqrt 5) = 3, rows = (5 + 2) / 3 = 2.
        int columns = (int)Math.Ceiling(Math.Sqrt(titles.Count)), rows = (titles.Count + columns - 1) / columns;
        // The grid spans 576 of the 720 pixels, leaving 72 at each side, and height minus 96,
        // leaving 48 at top and bottom. For 5 PAL titles each cell is 192 by 240.
        int cellWidth = 576 / columns, cellHeight = (height - 96) / rows;
        // The scale keeps the 720-wide aspect with a 24-pixel margin per cell: min(168/720,
        // 216/576) ≈ 0.233 gives 168 by 134.
        double scale = Math.Min((cellWidth - 24) / 720d, (cellHeight - 24) / (double)height);
        // Clearing bit 0 makes the sizes even, as 4:2:0 chroma needs.
        int tileWidth = (int)(720 * scale) & ~1, tileHeight = (int)(height * scale) & ~1;
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error",
            "-f", "lavfi", "-i", $"color=c={background}:s=720x{height}:r={(pal ? "25" : "30000/1001")}:d=1",
            "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo" };
        var graph = new List<string>();
        var boxes = new List<string>();
        var buttons = new XElement("spu", new XAttribute("start", "00:00:00.00"), new XAttribute("force", "yes"));
        string last = "0:v";
        for (int index = 0; index < titles.Count; index++)
        {
            // The & applies after the whole sum, so the position itself is made even. For the
            // fifth of 5 PAL titles, x = 72 + 192 + 12 = 276.
            int x = 72 + index % columns * cellWidth + (cellWidth - tileWidth) / 2 & ~1;
            // For the same title y = 48 + 240 + 53 = 341, which becomes 340.
            int y = 48 + index / columns * cellHeight + (cellHeight - tileHeight) / 2 & ~1;
            // Each title becomes a new input from index 2, after the colour and silence inputs,
            // seeking half a second in.
            arguments.AddRange(["-ss", "0.5", "-i", titles[index]]);
            // Each overlay builds on the previous result, so the last label holds all the tiles.
            graph.Add($"[{index + 2}:v]scale={tileWidth}:{tileHeight},trim=end_frame=1,setpts=PTS-STARTPTS[t{index}];[{last}][t{index}]overlay={x}:{y}[m{index}]");
            last = "m" + index;
            // The box sits 6 pixels outside the tile with a 4-pixel line, drawn only in the
            // highlight mask.
            boxes.Add($"drawbox=x={x - 6}:y={y - 6}:w={tileWidth + 12}:h={tileHeight + 12}:color=white:t=4");
            // Button rectangles match the outer edge of the drawn boxes, and button names run from
            // 1 to match the buttons in the dvdauthor script.
            buttons.Add(new XElement("button", new XAttribute("name", index + 1), new XAttribute("x0", x - 6), new XAttribute("y0", y - 6),
                new XAttribute("x1", x + tileWidth + 6), new XAttribute("y1", y + tileHeight + 6)));
        }
        string still = Path.Combine(work, "menu-still.mpg"), mask = Path.Combine(work, "menu-highlight.png"), menu = Path.Combine(work, "menu.mpg");
        // One second of a single composited frame with silent AC-3 gives dvdauthor a valid menu
        // VOB.
        arguments.AddRange(["-filter_complex", string.Join(';', graph) + $";[{last}]setsar=1,format=yuv420p[menu]", "-map", "[menu]", "-map", "1:a",
            "-t", "1", "-c:v", "mpeg2video", "-b:v", "4000k", "-c:a", "ac3", "-b:a", "192k", "-aspect", options.Widescreen ? "16:9" : "4:3",
            "-f", "dvd", "-y", still]);
        await DiscAuthoring.RunToolAsync(locator.FfmpegPath, arguments, cancellationToken);
        // The highlight is the theme colour, opaque only where the boxes are.
        await DiscAuthoring.RunToolAsync(locator.FfmpegPath, ["-hide_banner", "-nostdin", "-loglevel", "error", "-filter_complex",
            $"color=c={highlight}:s=720x{height}[c];color=c=black:s=720x{height},format=gray,{string.Join(',', boxes)}[m];[c][m]alphamerge,format=rgba",
            "-frames:v", "1", "-y", mask], cancellationToken);
        // The mask path is set on the spu element only after the mask file exists.
        buttons.Add(new XAttribute("highlight", mask));
        string script = Path.Combine(work, "spumux.xml");
        new XElement("subpictures", new XAttribute("format", pal ? "PAL" : "NTSC"), new XElement("stream", buttons)).Save(script);
        // spumux adds the button subpicture to the still and writes the result as the menu file
        // that this method returns.
        await DiscAuthoring.RunToolAsync(spumux, ["-m", "dvd", script], cancellationToken, still, menu);
        return menu;
    }

    /// <summary>
    /// The dvdauthor script: the menu's buttons each play their title, which returns to the menu;
    /// without a menu the titles play one after another.
    /// </summary>
    private static XElement AuthoringScript(IReadOnlyList<string> titles, string? menu, string disc, DiscAuthoringOptions options)
    {
        // A new video element is built for each place that needs one.
        XElement Video() => new("video", new XAttribute("format", options.Standard == DiscStandard.Pal ? "pal" : "ntsc"),
            new XAttribute("aspect", options.Widescreen ? "16:9" : "4:3"), options.Widescreen ? new XAttribute("widescreen", "nopanscan") : null);
        // Without a menu the first-play program jumps straight to title 1. With one, the menu
        // pauses indefinitely on its still until a button is chosen.
        var manager = menu is null
            ? new XElement("vmgm", new XElement("fpc", "jump title 1;"), new XElement("menus", Video()))
            : new XElement("vmgm", new XElement("menus", Video(), new XElement("pgc", new XAttribute("entry", "title"),
                titles.Select((_, index) => new XElement("button", new XAttribute("name", index + 1), $"jump title {index + 1};")),
                new XElement("vob", new XAttribute("file", menu), new XAttribute("pause", "inf")))));
        // With no menu the titles chain: for 3 titles, title 1 jumps to 2, 2 jumps to 3, and 3
        // exits. With a menu every title returns to it.
        var chain = titles.Select((title, index) => new XElement("pgc", new XElement("vob", new XAttribute("file", title)),
            new XElement("post", menu is not null ? "call vmgm menu 1;" : index + 1 < titles.Count ? $"jump title {index + 2};" : "exit;")));
        // All titles share one titleset, so they all use the same video format.
        return new XElement("dvdauthor", new XAttribute("dest", disc), manager, new XElement("titleset", new XElement("titles", Video(), chain)));
    }
}
