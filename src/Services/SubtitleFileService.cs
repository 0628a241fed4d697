/*
 * Reads and writes subtitle files as a SubtitleDocument of timed cues with a single style.
 * LoadAsync reads the whole file as text, picks ASS or SubRip by extension or content, parses it
 * and validates the result; WebVTT files go through the SubRip parser. SaveAsync validates and
 * serializes, writes to a hidden temporary file in the target folder and moves it onto the target
 * only after its bytes are flushed. Both serializers write cues sorted by start, then end. Parsing
 * and writing share the time, color and alignment converters at the end of the class.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed partial class SubtitleFileService
{
    /// <summary>
    /// No byte order mark is written. The second argument makes GetBytes throw on invalid text,
    /// such as a lone surrogate.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false, true);
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes. It is checked against the file length before reading,
    /// so the limit counts encoded bytes, not characters.
    /// </summary>
    private const long MaximumSubtitleBytes = 32L * 1024L * 1024L;

    public async Task<SubtitleDocument> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists) throw new FileNotFoundException("The subtitle file does not exist.", fullPath);
        if (info.Length > MaximumSubtitleBytes) throw new InvalidDataException("The subtitle file is larger than 32 MB.");
        await using FileStream stream = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // A byte order mark switches decoding, so UTF-16 files with a BOM are read correctly.
        // Without one, the text is decoded as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string text = await reader.ReadToEndAsync(cancellationToken);
        var format = DetectFormat(fullPath, text);
        // The format is set again after parsing, because the SubRip parser always sets SubRip.
        var document = format == SubtitleFileFormat.AdvancedSubStationAlpha ? ParseAss(text) : ParseSrt(text, fullPath.EndsWith(".vtt", StringComparison.OrdinalIgnoreCase));
        document.Format = format;
        document.SourcePath = fullPath;
        SubtitleFileServiceValidation.Validate(document);
        return document;
    }

    public async Task SaveAsync(SubtitleDocument document, string path, SubtitleFileFormat format, bool overwrite, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Validation runs before any folder or file is created, so an invalid document leaves the
        // disk untouched.
        SubtitleFileServiceValidation.Validate(document);
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("The subtitle output folder is invalid.");
        Directory.CreateDirectory(directory);
        // This is an early check only. The move below with overwrite false still throws if the
        // file appears in the meantime.
        if (!overwrite && File.Exists(fullPath)) throw new IOException("A subtitle file with the same name already exists.");
        // For "C:\subs\movie.srt" the name is ".movie.<32 hex digits>.partial.srt" in C:\subs.
        // Keeping it in the same folder keeps the final move on one volume.
        string partial = Path.Combine(directory, $".{Path.GetFileNameWithoutExtension(fullPath)}.{Guid.NewGuid():N}.partial{Path.GetExtension(fullPath)}");
        try
        {
            string text = Serialize(document, format);
            // CreateNew fails rather than reusing an existing file of that name. WriteThrough asks
            // the OS to write past its cache.
            await using (FileStream stream = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(Utf8NoBom.GetBytes(text), cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // A cancellation after writing still stops the move, so the target is left as it was
            // and the catch removes the temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, fullPath, overwrite: overwrite);
        }
        catch
        {
            // Any failure, including from Serialize, deletes the temporary file; the original
            // exception is then rethrown.
            TryDelete(partial);
            throw;
        }
    }

    public string Serialize(SubtitleDocument document, SubtitleFileFormat format)
    {
        SubtitleFileServiceValidation.Validate(document);
        // Any format other than ASS is written as SubRip.
        return format == SubtitleFileFormat.AdvancedSubStationAlpha ? SerializeAss(document) : SerializeSrt(document);
    }

    private static SubtitleFileFormat DetectFormat(string path, string text)
    {
        string extension = Path.GetExtension(path);
        // The extension takes priority. Otherwise a file counts as ASS only if it contains both
        // "[Events]" and "Dialogue:", in any case. Everything else, .vtt included, is SubRip.
        if (extension.Equals(".ass", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ssa", StringComparison.OrdinalIgnoreCase)) return SubtitleFileFormat.AdvancedSubStationAlpha;
        return text.Contains("[Events]", StringComparison.OrdinalIgnoreCase) && text.Contains("Dialogue:", StringComparison.OrdinalIgnoreCase)
            ? SubtitleFileFormat.AdvancedSubStationAlpha : SubtitleFileFormat.SubRip;
    }

    /// <summary>
    /// WebVTT is read as SubRip with its differences allowed: blocks without a time range (the
    /// WEBVTT header, NOTE and STYLE blocks) are skipped and times without hours get them.
    /// </summary>
    private static SubtitleDocument ParseSrt(string input, bool webVtt = false)
    {
        var document = new SubtitleDocument { Format = SubtitleFileFormat.SubRip };
        // CRLF and lone CR both become LF, so the block and line splits only need to look for
        // '\n'.
        string text = NormalizeLines(input).Trim();
        // An empty or whitespace-only file gives a document with no cues.
        if (text.Length == 0) return document;
        // A block ends at a line break followed by one or more lines that are empty or hold only
        // spaces and tabs.
        foreach (string block in BlankLineRegex().Split(text))
        {
            string[] lines = block.Split('\n');
            // The first line containing "-->" is the timing line. Lines before it, such as the cue
            // number or a WebVTT identifier, are dropped.
            int arrow = Array.FindIndex(lines, static line => line.Contains("-->", StringComparison.Ordinal));
            if (arrow < 0 && webVtt) continue;
            if (arrow < 0) throw new InvalidDataException("A SubRip cue is missing its time range.");
            string[] times = lines[arrow].Split("-->", StringSplitOptions.TrimEntries);
            // WebVTT may leave out hours. For "01:02.500 --> 01:04.000 align:start", each part
            // whose first word has one colon gets "00:", giving "00:01:02.500" and "00:01:04.000
            // align:start".
            if (webVtt) times = [.. times.Select(static time => time.Split(' ')[0].Count(static c => c == ':') == 1 ? "00:" + time : time)];
            // A third "-->" makes the line invalid. Only the first word of the end part is parsed,
            // so the trailing cue settings are dropped.
            if (times.Length != 2 || !TryParseSrtTime(times[0], out var start) || !TryParseSrtTime(times[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "", out var end))
                throw new InvalidDataException("A SubRip cue contains an invalid time range.");
            // The text may be empty when the block holds only the timing line.
            string content = string.Join(Environment.NewLine, lines.Skip(arrow + 1));
            document.Cues.Add(new SubtitleCue { Start = start, End = end, Text = content });
        }
        return document;
    }

    private static SubtitleDocument ParseAss(string input)
    {
        var document = new SubtitleDocument { Format = SubtitleFileFormat.AdvancedSubStationAlpha };
        // Holds the last bracketed header line seen. Lines in any section other than styles and
        // events are ignored.
        string section = string.Empty;
        string[] stylesFormat = [];
        string[] eventsFormat = [];
        foreach (string raw in NormalizeLines(input).Split('\n'))
        {
            string line = raw.TrimEnd();
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line; continue; }
            if (section.Equals("[V4+ Styles]", StringComparison.OrdinalIgnoreCase))
            {
                // Each Style line replaces document.Style, so the last one wins. Style lines that
                // come before a Format line are ignored.
                if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase)) stylesFormat = Csv(line[7..]);
                else if (line.StartsWith("Style:", StringComparison.OrdinalIgnoreCase) && stylesFormat.Length != 0)
                    document.Style = ParseAssStyle(stylesFormat, SplitCsvWithLimit(line[6..], stylesFormat.Length));
            }
            else if (section.Equals("[Events]", StringComparison.OrdinalIgnoreCase))
            {
                if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase)) eventsFormat = Csv(line[7..]);
                else if (line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
                {
                    // Without a Format line, the standard v4+ event column order is assumed.
                    if (eventsFormat.Length == 0) eventsFormat = ["Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text"];
                    // The split stops at the column count, so commas inside the last column
                    // survive. With ten columns, "0,0:00:01.00,0:00:02.00,Default,,0,0,0,,Hi,
                    // there" keeps Text as "Hi, there".
                    string[] fields = SplitCsvWithLimit(line[9..], eventsFormat.Length);
                    string startText = Value(eventsFormat, fields, "Start");
                    string endText = Value(eventsFormat, fields, "End");
                    if (!TryParseAssTime(startText, out var start) || !TryParseAssTime(endText, out var end))
                        throw new InvalidDataException("An ASS dialogue contains an invalid time range.");
                    // "Default" is used only when there is no Style column or the row is too
                    // short. An empty Style field stays empty.
                    document.Cues.Add(new SubtitleCue { Start = start, End = end, StyleName = Value(eventsFormat, fields, "Style", "Default"), Text = UnescapeAssText(Value(eventsFormat, fields, "Text")) });
                }
            }
        }
        return document;
    }

    /// <summary>
    /// Missing or unreadable fields fall back to the values given here. ASS writes true as -1, so
    /// any nonzero Bold or Italic counts as set. Negative margins are raised to 0.
    /// </summary>
    private static SubtitleStyle ParseAssStyle(string[] format, string[] values) => new SubtitleStyle
    {
        FontFamily = Value(format, values, "Fontname", "Arial"),
        FontSize = ParseDouble(Value(format, values, "Fontsize"), 42),
        PrimaryColor = FromAssColor(Value(format, values, "PrimaryColour"), "#FFFFFF"),
        OutlineColor = FromAssColor(Value(format, values, "OutlineColour"), "#000000"),
        OutlineWidth = ParseDouble(Value(format, values, "Outline"), 2),
        ShadowDepth = ParseDouble(Value(format, values, "Shadow"), 1),
        Bold = ParseInt(Value(format, values, "Bold")) != 0,
        Italic = ParseInt(Value(format, values, "Italic")) != 0,
        Position = FromAssAlignment(ParseInt(Value(format, values, "Alignment", "2"))),
        MarginHorizontal = Math.Max(0, ParseInt(Value(format, values, "MarginL", "24"))),
        MarginVertical = Math.Max(0, ParseInt(Value(format, values, "MarginV", "28")))
    }.Normalize();

    private static string SerializeSrt(SubtitleDocument document)
    {
        var builder = new StringBuilder();
        // Cues are numbered from 1 in this sorted order. The document's own cue list keeps its
        // order.
        var cues = document.Cues.OrderBy(static cue => cue.Start).ThenBy(static cue => cue.End).ToArray();
        for (int index = 0; index < cues.Length; index++)
        {
            var cue = cues[index];
            builder.Append(index + 1).AppendLine();
            builder.Append(FormatSrtTime(cue.Start)).Append(" --> ").Append(FormatSrtTime(cue.End)).AppendLine();
            builder.AppendLine(NormalizeLines(cue.Text));
            // A blank line ends each cue block.
            builder.AppendLine();
        }
        return builder.ToString();
    }

    private static string SerializeAss(SubtitleDocument document)
    {
        // PlayRes fixes a 1920×1080 script space, which the font size and margins are measured in.
        var style = document.Style.Normalize();
        var builder = new StringBuilder();
        builder.AppendLine("[Script Info]");
        builder.AppendLine("ScriptType: v4.00+");
        builder.AppendLine("PlayResX: 1920");
        builder.AppendLine("PlayResY: 1080");
        builder.AppendLine("ScaledBorderAndShadow: yes");
        builder.AppendLine("WrapStyle: 0");
        builder.AppendLine();
        builder.AppendLine("[V4+ Styles]");
        builder.AppendLine("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding");
        // The fields follow the Format line above. SecondaryColour, BackColour, Underline,
        // StrikeOut, scale, spacing, angle, BorderStyle 1 and Encoding 1 are fixed.
        // MarginHorizontal is written as both MarginL and MarginR.
        builder.Append("Style: Default,").Append(EscapeAssField(style.FontFamily)).Append(',').Append(style.FontSize.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(ToAssColor(style.PrimaryColor)).Append(",&H000000FF,").Append(ToAssColor(style.OutlineColor)).Append(",&H80000000,")
            .Append(style.Bold ? "-1" : "0").Append(',').Append(style.Italic ? "-1" : "0").Append(",0,0,100,100,0,0,1,")
            .Append(style.OutlineWidth.ToString("0.##", CultureInfo.InvariantCulture)).Append(',').Append(style.ShadowDepth.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(ToAssAlignment(style.Position)).Append(',').Append(style.MarginHorizontal).Append(',').Append(style.MarginHorizontal).Append(',').Append(style.MarginVertical).AppendLine(",1");
        builder.AppendLine();
        builder.AppendLine("[Events]");
        builder.AppendLine("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text");
        foreach (var cue in document.Cues.OrderBy(static cue => cue.Start).ThenBy(static cue => cue.End))
        {
            // Every cue uses the Default style, whatever its StyleName. Zero margins let the
            // style's margins apply.
            builder.Append("Dialogue: 0,").Append(FormatAssTime(cue.Start)).Append(',').Append(FormatAssTime(cue.End))
                .Append(",Default,,0,0,0,,").AppendLine(EscapeAssText(cue.Text));
        }
        return builder.ToString();
    }

    private static bool TryParseSrtTime(string text, out TimeSpan value) =>
        TimeSpan.TryParseExact(text.Trim().Replace(',', '.'), ["h\\:mm\\:ss\\.fff", "hh\\:mm\\:ss\\.fff"], CultureInfo.InvariantCulture, out value) && value >= TimeSpan.Zero;
    private static bool TryParseAssTime(string text, out TimeSpan value) =>
        TimeSpan.TryParseExact(text.Trim(), ["h\\:mm\\:ss\\.ff", "hh\\:mm\\:ss\\.ff", "h\\:mm\\:ss\\.fff"], CultureInfo.InvariantCulture, out value) && value >= TimeSpan.Zero;
    /// <summary>
    /// Whole hours come from TotalHours, so 25 hours prints as "25", not "01".
    /// </summary>
    private static string FormatSrtTime(TimeSpan value) => $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00},{value.Milliseconds:000}";
    /// <summary>
    /// Milliseconds are cut to centiseconds: 1.239 s gives "0:00:01.23". Hours are not padded.
    /// </summary>
    private static string FormatAssTime(TimeSpan value) => $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds / 10:00}";
    private static string NormalizeLines(string input) => input.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    private static string[] Csv(string input) => input.Split(',', StringSplitOptions.TrimEntries);
    private static string[] SplitCsvWithLimit(string input, int count) => input.Split(',', count, StringSplitOptions.TrimEntries);
    /// <summary>
    /// Looks up a column by name, ignoring case. The fallback is used when the column is missing or
    /// the row has fewer fields.
    /// </summary>
    private static string Value(string[] names, string[] values, string name, string fallback = "")
    {
        int index = Array.FindIndex(names, candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index < values.Length ? values[index].Trim() : fallback;
    }
    private static double ParseDouble(string value, double fallback) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : fallback;
    private static int ParseInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
    /// <summary>
    /// A comma would shift the later Style fields, so commas and line breaks become spaces.
    /// </summary>
    private static string EscapeAssField(string value) => value.Replace(',', ' ').Replace("\r", " ").Replace("\n", " ");
    /// <summary>
    /// Backslashes are doubled first, so the escapes added after are not doubled again. "a{b}"
    /// followed by a line break and "c" becomes "a\{b\}\Nc".
    /// </summary>
    private static string EscapeAssText(string value) => NormalizeLines(value).Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("{", "\\{", StringComparison.Ordinal).Replace("}", "\\}", StringComparison.Ordinal).Replace("\n", "\\N", StringComparison.Ordinal);
    /// <summary>
    /// Upper and lower case line-break and hard-space codes are both accepted. One pass reads each
    /// escape once, so a doubled backslash before N, h or a brace stays a backslash.
    /// </summary>
    private static string UnescapeAssText(string value) => Regex.Replace(value, @"\\([NnHh{}\\])", static match => match.Groups[1].Value switch
    {
        "N" or "n" => Environment.NewLine,
        "H" or "h" => " ",
        var other => other
    });
    /// <summary>
    /// Takes characters 1–6 of the normalized color as RR, GG and BB and writes them as
    /// &amp;H00BBGGRR; "#FF8000" gives "&amp;H000080FF". The 00 is full opacity.
    /// </summary>
    private static string ToAssColor(string rgb) { string hex = new SubtitleStyle { PrimaryColor = rgb }.Normalize().PrimaryColor; return "&H00" + hex[5..7] + hex[3..5] + hex[1..3]; }
    private static string FromAssColor(string value, string fallback)
    {
        // The text is padded on the left to eight digits, so a short value like "&HFF" becomes
        // "000000FF".
        string text = value.Trim().TrimStart('&').TrimStart('H', 'h').PadLeft(8, '0');
        if (text.Length < 6 || !text.TakeLast(6).All(Uri.IsHexDigit)) return fallback;
        string hex = new string(text.TakeLast(6).ToArray());
        // The last six digits are BBGGRR and the alpha byte is dropped. "&H0000FFFF" gives
        // "#FFFF00".
        return ("#" + hex[4..6] + hex[2..4] + hex[0..2]).ToUpperInvariant();
    }
    /// <summary>
    /// ASS alignment follows a numeric keypad: 1–3 bottom, 4–6 middle, 7–9 top. Unknown positions
    /// fall back to 2, bottom center.
    /// </summary>
    private static int ToAssAlignment(SubtitlePosition position) => position switch
    {
        SubtitlePosition.BottomLeft => 1,
        SubtitlePosition.BottomCenter => 2,
        SubtitlePosition.BottomRight => 3,
        SubtitlePosition.MiddleLeft => 4,
        SubtitlePosition.Center => 5,
        SubtitlePosition.MiddleRight => 6,
        SubtitlePosition.TopLeft => 7,
        SubtitlePosition.TopCenter => 8,
        SubtitlePosition.TopRight => 9,
        _ => 2
    };
    /// <summary>
    /// This is the inverse of ToAssAlignment. Legacy or out-of-range values become bottom center.
    /// </summary>
    private static SubtitlePosition FromAssAlignment(int alignment) => alignment switch
    {
        1 => SubtitlePosition.BottomLeft,
        2 => SubtitlePosition.BottomCenter,
        3 => SubtitlePosition.BottomRight,
        4 => SubtitlePosition.MiddleLeft,
        5 => SubtitlePosition.Center,
        6 => SubtitlePosition.MiddleRight,
        7 => SubtitlePosition.TopLeft,
        8 => SubtitlePosition.TopCenter,
        9 => SubtitlePosition.TopRight,
        _ => SubtitlePosition.BottomCenter
    };
    /// <summary>
    /// Cleanup on a best-effort basis. Errors are swallowed so the caller's original exception is
    /// the one rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
    /// <summary>
    /// Matches a line break followed by one or more blank or space-and-tab lines. A single line
    /// break inside a cue is not a split point.
    /// </summary>
    [GeneratedRegex(@"\n(?:[\t ]*\n)+", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLineRegex();
}
