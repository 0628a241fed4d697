/*
 * Turns a DVD-Video folder into a list of playable titles by reading its binary control files and
 * mapping each title's cells onto byte ranges of the numbered VOB files. ParseAsync reads the
 * manager IFO's title table, then loads each referenced title-set IFO once through
 * ReadTitleSetAsync and caches it by VTS number. That load parses the chapter table, the program
 * chains and the stream attributes, and computes a sector layout for the VOB parts.
 * MaterializeTitle then walks chapters to programs to cells, picks one cell per angle block, and
 * converts sectors to file extents. Titles that fail become warnings and filtered entries, and
 * duplicates are removed last.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

internal static class DiscSourceDvdParser
{
    /// <summary>
    /// Upper bound passed to ReadBoundedAsync for every IFO read, so a control file larger than 32
    /// MiB is not loaded.
    /// </summary>
    private const int MaximumIfoBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Matches title-domain VOB names such as VTS_03_2.VOB; part 0 is excluded because the part
    /// digit must be 1 to 9, and matching ignores case.
    /// </summary>
    private static readonly Regex VobName = new(
        @"^VTS_(?<vts>\d{2})_(?<part>[1-9])\.VOB$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Throws only when the manager file is unusable, when the title table is empty, or when no
    /// title survives and at least one title failed. Otherwise per-title failures become warnings
    /// and filtered entries.
    /// </summary>
    public static async Task<DiscSourceParserResult> ParseAsync(
        string videoTs,
        DiscSourceScanOptions options,
        DiscSourceProgressReporter progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Cancellation is checked before any file work and again for each title;
        // OperationCanceledException is never converted into a warning.
        token.ThrowIfCancellationRequested();

        string managerPath = DiscSourceUtilities.FindFile(videoTs, "VIDEO_TS.IFO")
            ?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile, "VIDEO_TS.IFO is missing. Select a complete, unencrypted DVD-Video folder.", videoTs);
        byte[] manager;
        try
        {
            manager = await DiscSourceUtilities.ReadBoundedAsync(videoTs, managerPath, MaximumIfoBytes, token).ConfigureAwait(false);
            // The signature check throws DiscSourceException, which the first catch passes through
            // unchanged, so only raw IO and data errors get wrapped by InvalidControl.
            RequireMagic(manager, "DVDVIDEO-VMG", managerPath);
        }
        catch (DiscSourceException)
        {
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException || exception is IOException)
        {
            throw InvalidControl(managerPath, exception);
        }
        IReadOnlyList<DvdGlobalTitle> globalTitles;
        try
        {
            // ReadGlobalTitles uses checked arithmetic, so an oversized sector number surfaces as
            // OverflowException and is reported as damaged control data.
            globalTitles = ReadGlobalTitles(manager);
        }
        catch (Exception exception) when (exception is InvalidDataException || exception is OverflowException)
        {
            throw InvalidControl(managerPath, exception);
        }
        if (globalTitles.Count == 0)
        {
            throw new DiscSourceException(DiscSourceErrorCode.NoTitles, "The DVD title table contains no titles.", managerPath);
        }

        // Cache of parsed title sets keyed by VTS number, so several global titles sharing one VTS
        // read its IFO once; a failed read is not cached and is retried by the next title that
        // references it.
        var parsedVts = new Dictionary<int, DvdTitleSet>();
        var titles = new List<DiscSourceTitle>();
        var filtered = new List<DiscSourceFilteredTitle>();
        var warnings = new List<string>();
        // Kept so that, if every title fails, the caller sees a real cause instead of an empty
        // result.
        DiscSourceException? firstFatalTitleError = null;

        for (int titleIndex = 0; titleIndex < globalTitles.Count; titleIndex++)
        {
            token.ThrowIfCancellationRequested();
            DvdGlobalTitle global = globalTitles[titleIndex];
            // Progress runs from 8 to just under 82 percent across titles; for example, with 4
            // titles, the third (index 2) reports 8 + 74 * 2 / 4 = 45.
            progress.Report(
                8d + 74d * titleIndex / Math.Max(1, globalTitles.Count),
                "Reading DVD title structure",
                $"VTS_{global.VtsNumber:D2}_0.IFO",
                titleIndex,
                globalTitles.Count);
            try
            {
                if (!parsedVts.TryGetValue(global.VtsNumber, out DvdTitleSet? titleSet))
                {
                    titleSet = await ReadTitleSetAsync(videoTs, global.VtsNumber, token).ConfigureAwait(false);
                    parsedVts.Add(global.VtsNumber, titleSet);
                }
                DiscSourceTitle title = MaterializeTitle(videoTs, global, titleSet, options);
                // Short titles are set aside here, before duplicate filtering, and do not count as
                // surviving titles for the rethrow check below.
                if (!options.IncludeShortTitles && title.Duration < options.MinimumTitleDuration)
                {
                    filtered.Add(new DiscSourceFilteredTitle(title.ControlFile ?? managerPath, $"Shorter than {options.MinimumTitleDuration.TotalSeconds:0.###} seconds.", title.Duration));
                    continue;
                }
                titles.Add(title);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (DiscSourceException exception)
            {
                firstFatalTitleError ??= exception;
                warnings.Add($"DVD title {global.GlobalNumber} was skipped: {exception.Message}");
                filtered.Add(new DiscSourceFilteredTitle(exception.SourcePath ?? managerPath, exception.Message, TimeSpan.Zero));
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IOException || exception is OverflowException)
            {
                // The error is attributed to the title-set IFO when it exists, falling back to the
                // manager path, so the filtered entry points at the file that is most likely
                // damaged.
                DiscSourceException converted = InvalidControl(DiscSourceUtilities.FindFile(videoTs, $"VTS_{global.VtsNumber:D2}_0.IFO") ?? managerPath, exception);
                firstFatalTitleError ??= converted;
                warnings.Add($"DVD title {global.GlobalNumber} was skipped: {converted.Message}");
                filtered.Add(new DiscSourceFilteredTitle(converted.SourcePath ?? managerPath, converted.Message, TimeSpan.Zero));
            }
        }
        // If all titles were merely short, no error is recorded and an empty title list is
        // returned; if all were dropped and any failed, the first failure is thrown.
        if (titles.Count == 0 && firstFatalTitleError is not null)
        {
            throw firstFatalTitleError;
        }

        return new DiscSourceParserResult(
            new ReadOnlyCollection<DiscSourceTitle>(FilterDuplicateTitles(titles, filtered, options.IncludeDuplicateTitles)),
            new ReadOnlyCollection<DiscSourceFilteredTitle>(filtered),
            new ReadOnlyCollection<string>(warnings));
    }

    /// <summary>
    /// Reads one title set in a fixed order: range check, IFO presence, signature, VOB parts, then
    /// the two table pointers. A set without any title-domain VOB data fails before its tables are
    /// parsed.
    /// </summary>
    private static async Task<DvdTitleSet> ReadTitleSetAsync(string videoTs, int vtsNumber, CancellationToken token)
    {
        if (vtsNumber is < 1 or > 99)
        {
            throw new InvalidDataException("DVD title table references an invalid VTS number.");
        }
        string? ifo = DiscSourceUtilities.FindFile(videoTs, $"VTS_{vtsNumber:D2}_0.IFO");
        if (ifo is null)
        {
            throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile, $"VTS_{vtsNumber:D2}_0.IFO is missing.", videoTs);
        }
        byte[] data = await DiscSourceUtilities.ReadBoundedAsync(videoTs, ifo, MaximumIfoBytes, token).ConfigureAwait(false);
        RequireMagic(data, "DVDVIDEO-VTS", ifo);

        IReadOnlyList<DvdVobPart> parts = ReadVobParts(videoTs, vtsNumber);
        if (parts.Count == 0)
        {
            throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, $"No title-domain VOB files were found for VTS {vtsNumber:D2}.", videoTs);
        }
        // Both values are sector numbers inside the IFO; multiplying by 2048 gives the byte
        // offset. For example, sector 3 becomes offset 6144, and the checked cast rejects values
        // above int.MaxValue.
        uint ptt = DiscSourceUtilities.U32(data, 0xC8);
        uint program = DiscSourceUtilities.U32(data, 0xCC);
        if (ptt == 0 || program == 0)
        {
            throw new InvalidDataException("DVD VTS control tables are missing.");
        }
        IReadOnlyList<IReadOnlyList<DvdChapterRef>> chapters = ReadPartOfTitleTable(data, checked((int)ptt * 2048));
        IReadOnlyDictionary<int, DvdProgramChain> chains = ReadProgramChains(data, checked((int)program * 2048));
        IReadOnlyList<DiscSourceTrack> tracks = ReadTitleSetTracks(data);
        return new DvdTitleSet(vtsNumber, ifo, chapters, chains, tracks, parts);
    }

    /// <summary>
    /// Each 12-byte entry gives the title type at byte 0, the angle count at byte 1, the chapter
    /// count as a 16-bit value at byte 2, and the VTS number and VTS title number at bytes 6 and 7.
    /// Global numbers are 1-based positions in the table.
    /// </summary>
    private static IReadOnlyList<DvdGlobalTitle> ReadGlobalTitles(ReadOnlySpan<byte> manager)
    {
        uint titleSectorValue = DiscSourceUtilities.U32(manager, 0xC4);
        if (titleSectorValue == 0)
        {
            throw new InvalidDataException("DVD title search table is missing.");
        }
        int table = checked((int)titleSectorValue * 2048);
        DiscSourceUtilities.Ensure(manager, table, 8);
        ushort count = DiscSourceUtilities.U16(manager, table);
        if (count > 99)
        {
            throw new InvalidDataException("DVD title count exceeds the DVD-Video limit.");
        }
        // The stored end address is relative to the table start and must leave room for the 8-byte
        // header and lie inside the file; it is only validated, and the entry count drives the
        // reads.
        int endAddress = checked(table + (int)DiscSourceUtilities.U32(manager, table + 4));
        if (endAddress < table + 7 || endAddress >= manager.Length)
        {
            throw new InvalidDataException("DVD title search table has an invalid end address.");
        }
        DiscSourceUtilities.Ensure(manager, table + 8, checked(count * 12));
        var titles = new List<DvdGlobalTitle>(count);
        for (int index = 0; index < count; index++)
        {
            int offset = table + 8 + index * 12;
            byte angleField = manager[offset + 1];
            // An angle byte of 0 is stored as 1, so AngleCount is always at least 1.
            var title = new DvdGlobalTitle(
                index + 1,
                manager[offset],
                Math.Max(1, (int)angleField),
                DiscSourceUtilities.U16(manager, offset + 2),
                manager[offset + 6],
                manager[offset + 7]);
            if (title.VtsNumber == 0 || title.VtsTitleNumber == 0)
            {
                throw new InvalidDataException("DVD title table references title set zero.");
            }
            titles.Add(title);
        }
        return titles;
    }

    /// <summary>
    /// Returns, for each VTS title in order, its chapters as (PGC, program) pairs. The stored end
    /// address is inclusive, so +1 makes tableEnd exclusive.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<DvdChapterRef>> ReadPartOfTitleTable(ReadOnlySpan<byte> data, int table)
    {
        DiscSourceUtilities.Ensure(data, table, 8);
        ushort titleCount = DiscSourceUtilities.U16(data, table);
        if (titleCount == 0 || titleCount > 999)
        {
            throw new InvalidDataException("DVD part-of-title table has an invalid title count.");
        }
        int tableEnd = checked(table + (int)DiscSourceUtilities.U32(data, table + 4) + 1);
        if (tableEnd <= table + 8 || tableEnd > data.Length)
        {
            throw new InvalidDataException("DVD part-of-title table has an invalid end address.");
        }
        DiscSourceUtilities.Ensure(data, table + 8, checked(titleCount * 4));
        var offsets = new int[titleCount];
        for (int index = 0; index < titleCount; index++)
        {
            offsets[index] = checked(table + (int)DiscSourceUtilities.U32(data, table + 8 + index * 4));
            // Each entry offset must point past the header and offset array and before the table
            // end; offsets must not decrease, and equal neighbours are rejected later as a
            // zero-length entry.
            if (offsets[index] < table + 8 + titleCount * 4 || offsets[index] >= tableEnd)
            {
                throw new InvalidDataException("DVD part-of-title entry offset is outside its table.");
            }
            if (index > 0 && offsets[index] < offsets[index - 1])
            {
                throw new InvalidDataException("DVD part-of-title entry offsets are not ordered.");
            }
        }
        var result = new List<IReadOnlyList<DvdChapterRef>>(titleCount);
        for (int title = 0; title < titleCount; title++)
        {
            // A title's entries run up to the next title's offset, or to the table end for the
            // last one. For example, offsets 20 and 32 give the first title 12 bytes, which is
            // three 4-byte chapter pairs.
            int next = title + 1 < titleCount ? offsets[title + 1] : tableEnd;
            int length = next - offsets[title];
            if (length <= 0 || length % 4 != 0)
            {
                throw new InvalidDataException("DVD part-of-title entry length is invalid.");
            }
            var chapters = new List<DvdChapterRef>(length / 4);
            for (int offset = offsets[title]; offset < next; offset += 4)
            {
                ushort pgc = DiscSourceUtilities.U16(data, offset);
                ushort program = DiscSourceUtilities.U16(data, offset + 2);
                if (pgc == 0 || program == 0)
                {
                    throw new InvalidDataException("DVD chapter references PGC or program zero.");
                }
                chapters.Add(new DvdChapterRef(pgc, program));
            }
            result.Add(new ReadOnlyCollection<DvdChapterRef>(chapters));
        }
        return new ReadOnlyCollection<IReadOnlyList<DvdChapterRef>>(result);
    }

    /// <summary>
    /// Program chains are keyed by their 1-based position in the search table, which is how chapter
    /// references address them; each 8-byte entry holds the chain offset at byte 4, relative to the
    /// table start.
    /// </summary>
    private static IReadOnlyDictionary<int, DvdProgramChain> ReadProgramChains(ReadOnlySpan<byte> data, int table)
    {
        DiscSourceUtilities.Ensure(data, table, 8);
        ushort count = DiscSourceUtilities.U16(data, table);
        if (count == 0 || count > 999)
        {
            throw new InvalidDataException("DVD program-chain table has an invalid PGC count.");
        }
        int tableEnd = checked(table + (int)DiscSourceUtilities.U32(data, table + 4) + 1);
        if (tableEnd <= table + 8 || tableEnd > data.Length)
        {
            throw new InvalidDataException("DVD program-chain table has an invalid end address.");
        }
        DiscSourceUtilities.Ensure(data, table + 8, checked(count * 8));
        var result = new Dictionary<int, DvdProgramChain>();
        for (int index = 0; index < count; index++)
        {
            int entry = table + 8 + index * 8;
            uint rawOffset = DiscSourceUtilities.U32(data, entry + 4);
            int pgc = checked(table + (int)rawOffset);
            if (pgc < table + 8 + count * 8 || pgc >= tableEnd)
            {
                throw new InvalidDataException("DVD PGC offset is outside its table.");
            }
            result[index + 1] = ReadProgramChain(data, pgc, tableEnd);
        }
        return new ReadOnlyDictionary<int, DvdProgramChain>(result);
    }

    /// <summary>
    /// Reads a chain header of at least 0xEC bytes: program and cell counts at bytes 2 and 3, and
    /// the playback time at byte 4. The program map and cell table are located through 16-bit
    /// offsets at 0xE6 and 0xE8, relative to the chain start.
    /// </summary>
    private static DvdProgramChain ReadProgramChain(ReadOnlySpan<byte> data, int pgc, int tableEnd)
    {
        DiscSourceUtilities.Ensure(data, pgc, 0xEC);
        byte programCount = data[pgc + 2];
        byte cellCount = data[pgc + 3];
        // A program needs at least one cell, so more programs than cells cannot be valid.
        if (programCount == 0 || cellCount == 0 || programCount > cellCount)
        {
            throw new InvalidDataException("DVD PGC contains invalid program/cell counts.");
        }
        TimeSpan duration = DiscSourceUtilities.DvdTime(data.Slice(pgc + 4, 4));
        var audio = new HashSet<int>();
        // Of the eight 2-byte audio control entries, only those with the high bit set contribute
        // their low three bits as an active stream number; the subtitle loop does the same over 32
        // four-byte entries using the low five bits.
        for (int index = 0; index < 8; index++)
        {
            byte info = data[pgc + 0x0C + index * 2];
            if ((info & 0x80) != 0)
            {
                audio.Add(info & 7);
            }
        }
        var subtitles = new HashSet<int>();
        for (int index = 0; index < 32; index++)
        {
            byte info = data[pgc + 0x1C + index * 4];
            if ((info & 0x80) != 0)
            {
                subtitles.Add(info & 0x1F);
            }
        }
        ushort programMapOffset = DiscSourceUtilities.U16(data, pgc + 0xE6);
        ushort cellTableOffset = DiscSourceUtilities.U16(data, pgc + 0xE8);
        if (programMapOffset == 0 || cellTableOffset == 0)
        {
            throw new InvalidDataException("DVD PGC is missing its program map or cell playback table.");
        }
        int programMap = checked(pgc + programMapOffset);
        int cells = checked(pgc + cellTableOffset);
        // Both child tables must end inside the program-chain table: the map takes one byte per
        // program and the cell table takes 24 bytes per cell.
        if (programMap + programCount > tableEnd || cells + cellCount * 24 > tableEnd)
        {
            throw new InvalidDataException("DVD PGC child table extends beyond the PGC table.");
        }
        var programStarts = new int[programCount];
        for (int index = 0; index < programCount; index++)
        {
            // Each map byte is the 1-based number of the program's first cell; non-decreasing
            // order lets MaterializeTitle treat the next program's start as an exclusive end.
            programStarts[index] = data[programMap + index];
            if (programStarts[index] < 1 || programStarts[index] > cellCount)
            {
                throw new InvalidDataException("DVD program map references an invalid cell.");
            }
            if (index > 0 && programStarts[index] < programStarts[index - 1])
            {
                throw new InvalidDataException("DVD program-map cells are not ordered.");
            }
        }
        var parsedCells = new List<DvdCell>(cellCount);
        for (int index = 0; index < cellCount; index++)
        {
            int entry = cells + index * 24;
            // Cell entries hold the category at byte 0, the playback time at byte 4, and inclusive
            // first and last sectors at bytes 8 and 20.
            uint first = DiscSourceUtilities.U32(data, entry + 8);
            uint last = DiscSourceUtilities.U32(data, entry + 20);
            if (last < first)
            {
                throw new InvalidDataException("DVD cell has a reversed sector range.");
            }
            parsedCells.Add(new DvdCell(index + 1, data[entry], DiscSourceUtilities.DvdTime(data.Slice(entry + 4, 4)), first, last));
        }
        return new DvdProgramChain(duration, programStarts, new ReadOnlyCollection<DvdCell>(parsedCells), audio, subtitles);
    }

    /// <summary>
    /// Builds the title set's stream list: one video track always first, then up to 8 audio and up
    /// to 32 subtitle attribute entries, with higher stored counts capped. Each track's logical
    /// index is its position in its own attribute table, which MaterializeTitle matches against
    /// chain stream numbers.
    /// </summary>
    private static IReadOnlyList<DiscSourceTrack> ReadTitleSetTracks(ReadOnlySpan<byte> data)
    {
        DiscSourceUtilities.Ensure(data, 0x200, 256);
        var result = new List<DiscSourceTrack>
        {
            new(DiscSourceTrackKind.Video, 0, null, "mpeg2video", null, true, false, false)
        };
        int audioCount = Math.Min(8, (int)DiscSourceUtilities.U16(data, 0x202));
        for (int index = 0; index < audioCount; index++)
        {
            int offset = 0x204 + index * 8;
            DiscSourceUtilities.Ensure(data, offset, 8);
            // The top three bits of the first attribute byte select the codec name; unlisted
            // values fall back to dvd-audio.
            string codec = ((data[offset] >> 5) & 0x7) switch
            {
                0 => "ac3",
                2 => "mp1",
                3 => "mp2",
                4 => "pcm-dvd",
                6 => "dts",
                _ => "dvd-audio"
            };
            string language = Language2(data[offset + 2], data[offset + 3]);
            result.Add(new DiscSourceTrack(DiscSourceTrackKind.Audio, index, 128 + index, codec, language, index == 0, false, false, (data[offset + 1] & 7) + 1));
        }
        int subtitles = Math.Min(32, (int)DiscSourceUtilities.U16(data, 0x254));
        for (int index = 0; index < subtitles; index++)
        {
            int offset = 0x256 + index * 6;
            DiscSourceUtilities.Ensure(data, offset, 6);
            string language = Language2(data[offset + 2], data[offset + 3]);
            result.Add(new DiscSourceTrack(DiscSourceTrackKind.Subtitle, index, 32 + index, "dvd_subtitle", language, false, data[offset + 5] == 0x09, false));
        }
        return new ReadOnlyCollection<DiscSourceTrack>(result);
    }

    /// <summary>
    /// Walks a title's chapters in order. Each chapter's program selects a contiguous cell range in
    /// its chain, one cell per angle block is kept, and each new cell becomes a segment whose
    /// duration adds to the running total. Chapter boundaries are the running totals before and
    /// after the chapter's cells.
    /// </summary>
    private static DiscSourceTitle MaterializeTitle(
        string videoTs,
        DvdGlobalTitle global,
        DvdTitleSet titleSet,
        DiscSourceScanOptions options)
    {
        int titleIndex = global.VtsTitleNumber - 1;
        if (titleIndex < 0 || titleIndex >= titleSet.TitleParts.Count)
        {
            throw new InvalidDataException("DVD global title references a VTS title that does not exist.");
        }
        IReadOnlyList<DvdChapterRef> chapters = titleSet.TitleParts[titleIndex];
        if (chapters.Count == 0)
        {
            throw new InvalidDataException("DVD title contains no chapter/program references.");
        }
        var segments = new List<DiscSourceSegment>();
        var materializedChapters = new List<DiscSourceChapter>();
        // Keyed by (PGC, cell) so a cell reached by more than one chapter is emitted only once; a
        // chapter that adds no new time gets no chapter entry.
        var playedCells = new HashSet<(int ProgramChain, int Cell)>();
        var activeAudio = new HashSet<int>();
        var activeSubtitle = new HashSet<int>();
        TimeSpan totalDuration = TimeSpan.Zero;
        foreach (DvdChapterRef chapterRef in chapters)
        {
            if (!titleSet.ProgramChains.TryGetValue(chapterRef.ProgramChain, out DvdProgramChain? chain))
            {
                throw new InvalidDataException("DVD chapter references a PGC that does not exist.");
            }
            if (chapterRef.Program < 1 || chapterRef.Program > chain.ProgramStarts.Count)
            {
                throw new InvalidDataException("DVD chapter references a program that does not exist.");
            }
            activeAudio.UnionWith(chain.AudioStreams);
            activeSubtitle.UnionWith(chain.SubtitleStreams);

            TimeSpan chapterStart = totalDuration;
            int firstCell = chain.ProgramStarts[chapterRef.Program - 1];
            // With program starts [1, 3, 6] and 7 cells, program 2 covers cells 3 to 5 and program
            // 3 covers cells 6 to 7, because the last program ends at cell count + 1.
            int afterLastCell = chapterRef.Program < chain.ProgramStarts.Count
                ? chain.ProgramStarts[chapterRef.Program]
                : chain.Cells.Count + 1;
            IReadOnlyList<DvdCell> selectedCells = SelectAngleCells(chain.Cells
                .Where(cell => cell.Number >= firstCell && cell.Number < afterLastCell)
                .ToArray(),
                options.PreferredAngle);
            foreach (DvdCell cell in selectedCells)
            {
                if (!playedCells.Add((chapterRef.ProgramChain, cell.Number)))
                {
                    continue;
                }
                IReadOnlyList<DiscSourceFileExtent> extents = MapCellToVobs(videoTs, titleSet.VobParts, cell);
                // Segment ids look like VTS_01:PGC2:CELL5; the angle recorded is the preferred
                // angle clamped to 1..AngleCount, for example preferred 4 with 2 angles gives 2.
                segments.Add(new DiscSourceSegment(
                    segments.Count,
                    $"VTS_{global.VtsNumber:D2}:PGC{chapterRef.ProgramChain}:CELL{cell.Number}",
                    extents,
                    TimeSpan.Zero,
                    cell.Duration,
                    cell.Duration,
                    cell.FirstSector,
                    cell.LastSector,
                    (cell.Category & 0x08) != 0,
                    Math.Clamp(options.PreferredAngle, 1, Math.Max(1, global.AngleCount))));
                totalDuration += cell.Duration;
            }
            if (totalDuration > chapterStart)
            {
                materializedChapters.Add(new DiscSourceChapter(materializedChapters.Count + 1, $"Chapter {materializedChapters.Count + 1}", chapterStart, totalDuration));
            }
        }
        if (segments.Count == 0 || totalDuration <= TimeSpan.Zero)
        {
            throw new InvalidDataException("DVD title produced no playable cells.");
        }
        // A chain that flags no audio or no subtitle streams keeps every track of that kind;
        // otherwise only tracks whose logical index is flagged in at least one visited chain are
        // kept.
        DiscSourceTrack[] streams = titleSet.Tracks
            .Where(track => track.Kind == DiscSourceTrackKind.Video
                || (track.Kind == DiscSourceTrackKind.Audio && (activeAudio.Count == 0 || activeAudio.Contains(track.LogicalIndex)))
                || (track.Kind == DiscSourceTrackKind.Subtitle && (activeSubtitle.Count == 0 || activeSubtitle.Contains(track.LogicalIndex))))
            .ToArray();
        ushort expectedChapterCount = global.ChapterCount;
        string title = $"DVD Title {global.GlobalNumber}";
        // A mismatch with the title table's chapter count is shown in the name, for example 11 of
        // 12 chapters gives "DVD Title 3 (11/12 chapters)".
        if (expectedChapterCount > 0 && materializedChapters.Count != expectedChapterCount)
        {
            title += $" ({materializedChapters.Count}/{expectedChapterCount} chapters)";
        }
        return new DiscSourceTitle(
            $"dvd:vts{global.VtsNumber:D2}:tt{global.VtsTitleNumber:D2}:global{global.GlobalNumber:D2}",
            global.GlobalNumber,
            title,
            totalDuration,
            new ReadOnlyCollection<DiscSourceSegment>(segments),
            new ReadOnlyCollection<DiscSourceChapter>(materializedChapters),
            new ReadOnlyCollection<DiscSourceTrack>(streams),
            false,
            titleSet.IfoPath,
            Math.Max(1, global.AngleCount));
    }

    /// <summary>
    /// Cells whose block-mode bits (bits 4 and 5) are not 1 pass through. A run of consecutive
    /// mode-1 cells forms a block that ends after a cell whose block-type bits (6 and 7) are 3, or
    /// at the first non-mode-1 cell. From each block the cell at the preferred angle is taken,
    /// clamped to the block size, so preferred angle 5 in a three-cell block picks the third cell.
    /// </summary>
    private static IReadOnlyList<DvdCell> SelectAngleCells(IReadOnlyList<DvdCell> cells, int preferredAngle)
    {
        var selected = new List<DvdCell>();
        int index = 0;
        while (index < cells.Count)
        {
            DvdCell cell = cells[index];
            int blockMode = (cell.Category >> 4) & 0x3;
            if (blockMode != 1)
            {
                selected.Add(cell);
                index++;
                continue;
            }
            var block = new List<DvdCell>();
            while (index < cells.Count && ((cells[index].Category >> 4) & 0x3) == 1)
            {
                block.Add(cells[index]);
                int blockType = (cells[index].Category >> 6) & 0x3;
                index++;
                if (blockType == 3)
                {
                    break;
                }
            }
            if (block.Count > 0)
            {
                selected.Add(block[Math.Clamp(preferredAngle, 1, block.Count) - 1]);
            }
        }
        return selected;
    }

    /// <summary>
    /// VOB parts form one continuous sector space, so a cell may span two files. For example, with
    /// part 1 covering sectors 0 to 524287, a cell at 524280 to 524295 yields eight sectors from
    /// the end of part 1 plus eight from the start of part 2.
    /// </summary>
    private static IReadOnlyList<DiscSourceFileExtent> MapCellToVobs(
        string root,
        IReadOnlyList<DvdVobPart> parts,
        DvdCell cell)
    {
        var extents = new List<DiscSourceFileExtent>();
        foreach (DvdVobPart part in parts)
        {
            if (cell.LastSector < part.StartSector || cell.FirstSector > part.LastSector)
            {
                continue;
            }
            uint effectiveFirst = Math.Max(cell.FirstSector, part.StartSector);
            uint effectiveLast = Math.Min(cell.LastSector, part.LastSector);
            long offset = checked((long)(effectiveFirst - part.StartSector) * 2048);
            long length = checked((long)(effectiveLast - effectiveFirst + 1) * 2048);
            // The last sector of a part may be partial, because part sizes are rounded up to whole
            // sectors, so the extent is trimmed to the bytes that really exist in the file.
            long maximumLength = part.ByteLength - offset;
            if (maximumLength > 0)
            {
                extents.Add(new DiscSourceFileExtent(
                    DiscSourceUtilities.RequireSafeFile(root, part.Path),
                    offset,
                    Math.Min(length, maximumLength)));
            }
        }
        long cellSectors = (long)cell.LastSector - cell.FirstSector + 1;
        long mappedBytes = extents.Sum(extent => extent.ByteLength);
        // The cell must be covered up to at least one byte of its final sector. For example, a
        // 16-sector cell needs at least 15 * 2048 + 1 = 30721 mapped bytes, which tolerates a
        // short last sector.
        if (extents.Count == 0 || mappedBytes < ((cellSectors - 1) * 2048 + 1))
        {
            throw new DiscSourceException(DiscSourceErrorCode.MissingMedia, "A DVD cell sector range extends beyond the available title-domain VOB files.", root);
        }
        return new ReadOnlyCollection<DiscSourceFileExtent>(extents);
    }

    /// <summary>
    /// Collects this VTS's VOB parts from the top folder only, ordered by part number, and assigns
    /// each a start sector equal to the sum of earlier parts' sector counts. A gap in numbering
    /// does not leave a gap in sectors.
    /// </summary>
    private static IReadOnlyList<DvdVobPart> ReadVobParts(string videoTs, int vtsNumber)
    {
        var candidates = new List<(int Part, string Path)>();
        foreach (string path in Directory.EnumerateFiles(videoTs, "*", SearchOption.TopDirectoryOnly))
        {
            Match match = VobName.Match(Path.GetFileName(path));
            if (match.Success
                && int.TryParse(match.Groups["vts"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                && number == vtsNumber
                && int.TryParse(match.Groups["part"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int part))
            {
                candidates.Add((part, path));
            }
        }
        candidates.Sort((left, right) => left.Part.CompareTo(right.Part));
        var parts = new List<DvdVobPart>(candidates.Count);
        uint nextSector = 0;
        foreach ((int number, string candidate) in candidates)
        {
            string safePath = DiscSourceUtilities.RequireSafeFile(videoTs, candidate);
            var info = new FileInfo(safePath);
            // Empty files are skipped without advancing the sector count, which also keeps
            // SectorCount at least 1 for LastSector.
            if (info.Length <= 0)
            {
                continue;
            }
            // Sizes round up to whole 2048-byte sectors, for example 3000 bytes gives 2 sectors.
            uint sectors = checked((uint)((info.Length + 2047) / 2048));
            parts.Add(new DvdVobPart(number, safePath, nextSector, sectors, info.Length));
            nextSector = checked(nextSector + sectors);
        }
        return new ReadOnlyCollection<DvdVobPart>(parts);
    }

    /// <summary>
    /// With duplicates excluded, titles are compared by a case-insensitive fingerprint of every
    /// extent (file name, offset, length) plus the duration in ticks. The first title in input
    /// order is kept, and later matches are moved to the filtered list.
    /// </summary>
    private static List<DiscSourceTitle> FilterDuplicateTitles(
        IReadOnlyList<DiscSourceTitle> input,
        ICollection<DiscSourceFilteredTitle> filtered,
        bool includeDuplicates)
    {
        if (includeDuplicates)
        {
            return input.ToList();
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<DiscSourceTitle>(input.Count);
        foreach (DiscSourceTitle title in input)
        {
            IEnumerable<string> extentKeys = title.Segments
                .SelectMany(segment => segment.Extents)
                .Select(extent => $"{Path.GetFileName(extent.FilePath)}:{extent.ByteOffset}:{extent.ByteLength}");
            string fingerprint = string.Join("|", extentKeys) + $"@{title.Duration.Ticks}";
            if (seen.Add(fingerprint))
            {
                result.Add(title);
                continue;
            }
            filtered.Add(new DiscSourceFilteredTitle(title.ControlFile ?? title.Id, "Duplicate DVD title chain.", title.Duration));
        }
        return result;
    }

    /// <summary>
    /// Returns und unless both bytes are ASCII letters; otherwise the two-letter code goes through
    /// NormalizeLanguage.
    /// </summary>
    private static string Language2(byte first, byte second)
    {
        if (!char.IsAsciiLetter((char)first) || !char.IsAsciiLetter((char)second))
        {
            return "und";
        }
        return DiscSourceUtilities.NormalizeLanguage(Encoding.ASCII.GetString([first, second]));
    }

    /// <summary>
    /// Compares the file's leading bytes with the ASCII signature, so a file shorter than the
    /// signature fails too.
    /// </summary>
    private static void RequireMagic(ReadOnlySpan<byte> data, string expected, string path)
    {
        byte[] magic = Encoding.ASCII.GetBytes(expected);
        if (data.Length < magic.Length || !data[..magic.Length].SequenceEqual(magic))
        {
            throw new DiscSourceException(DiscSourceErrorCode.InvalidControlFile, Path.GetFileName(path) + " is not a valid DVD-Video control file.", path);
        }
    }

    private static DiscSourceException InvalidControl(string path, Exception exception) => new(
        DiscSourceErrorCode.InvalidControlFile,
        "DVD control data is damaged or unsupported: " + exception.Message,
        path,
        exception);

    private sealed record DvdGlobalTitle(
        int GlobalNumber,
        byte TitleType,
        int AngleCount,
        ushort ChapterCount,
        int VtsNumber,
        int VtsTitleNumber);

    private sealed record DvdChapterRef(int ProgramChain, int Program);

    private sealed record DvdCell(
        int Number,
        byte Category,
        TimeSpan Duration,
        uint FirstSector,
        uint LastSector);

    private sealed record DvdProgramChain(
        TimeSpan Duration,
        IReadOnlyList<int> ProgramStarts,
        IReadOnlyList<DvdCell> Cells,
        IReadOnlySet<int> AudioStreams,
        IReadOnlySet<int> SubtitleStreams);

    private sealed record DvdVobPart(
        int Number,
        string Path,
        uint StartSector,
        uint SectorCount,
        long ByteLength)
    {
        /// <summary>
        /// Inclusive last sector in the combined sector space; for example, start 0 with 524288
        /// sectors gives 524287.
        /// </summary>
        public uint LastSector => checked(StartSector + SectorCount - 1);
    }

    private sealed record DvdTitleSet(
        int Number,
        string IfoPath,
        IReadOnlyList<IReadOnlyList<DvdChapterRef>> TitleParts,
        IReadOnlyDictionary<int, DvdProgramChain> ProgramChains,
        IReadOnlyList<DiscSourceTrack> Tracks,
        IReadOnlyList<DvdVobPart> VobParts);
}
