/*
 * Turns a BDMV folder into a list of titles, one per MPLS playlist. ParseAsync checks that
 * index.bdmv, PLAYLIST and STREAM exist and that index.bdmv starts with INDX. It then reads each
 * playlist in name order through ParsePlaylist, which walks the PlayItem list, each item's
 * stream-number table and the playlist-mark section to build segments, merged tracks and chapters.
 * A failure in one playlist becomes a warning and a filtered entry rather than stopping the scan,
 * unless no title survives. Short playlists and, unless requested, playlists with identical
 * segment lists are moved to the filtered list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Reads unencrypted Blu-ray playlists without decrypting or remuxing protected media.</summary>
internal static class DiscSourceBluRayParser
{
	/// <summary>
	/// Read cap of 16 MiB passed to ReadBoundedAsync for index.bdmv and for every MPLS file.
	/// </summary>
	private const int MaximumControlFileBytes = 16 * 1024 * 1024;
	/// <summary>
	/// MPLS timestamps count ticks of a 45 kHz clock, so 90,000 ticks become 2 seconds in
	/// ClockTime.
	/// </summary>
	private const double BluRayClock = 45_000.0;

	/// <summary>
	/// Throws DiscSourceException for a missing control file or folder, a bad index.bdmv, zero or
	/// too many playlists, or when no title is accepted and at least one playlist failed.
	/// Cancellation is checked before each playlist.
	/// </summary>
	public static async Task<DiscSourceParserResult> ParseAsync(
		string bdmv,
		DiscSourceScanOptions options,
		DiscSourceProgressReporter progress,
		CancellationToken token)
	{
		ArgumentNullException.ThrowIfNull(options);
		token.ThrowIfCancellationRequested();

		// A missing index.bdmv or PLAYLIST reports MissingControlFile, while a missing STREAM
		// reports MissingMedia, so callers can tell control data from media.
		string indexPath = DiscSourceUtilities.FindFile(bdmv, "index.bdmv")
			?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile,
				"index.bdmv is missing. Select a complete, unencrypted BDMV folder.", bdmv);

		string playlistDirectory = DiscSourceUtilities.FindDirectory(bdmv, "PLAYLIST")
			?? throw new DiscSourceException(DiscSourceErrorCode.MissingControlFile,
				"The BDMV PLAYLIST folder is missing.", bdmv);
		string streamDirectory = DiscSourceUtilities.FindDirectory(bdmv, "STREAM")
			?? throw new DiscSourceException(DiscSourceErrorCode.MissingMedia,
				"The BDMV STREAM folder is missing.", bdmv);

		// index.bdmv is only validated here: it must be at least 8 bytes and start with INDX. Its
		// contents are otherwise discarded.
		try
		{
			byte[] indexData = await DiscSourceUtilities.ReadBoundedAsync(
				bdmv, indexPath, MaximumControlFileBytes, token).ConfigureAwait(false);
			if (indexData.Length < 8 || !indexData.AsSpan(0, 4).SequenceEqual("INDX"u8))
				throw new InvalidDataException("index.bdmv does not contain the INDX signature.");
		}
		catch (DiscSourceException)
		{
			// Rethrown unchanged so InvalidControl never rewraps an error that is already a
			// DiscSourceException.
			throw;
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException)
		{
			// I/O errors and a bad signature become InvalidControlFile errors that keep the
			// original exception.
			throw InvalidControl(indexPath, ex);
		}

		// Takes only top-level files with a .mpls extension in any case, sorted ordinally by name.
		// This fixes the title order and decides which failure is recorded first.
		var playlistFiles = Directory.EnumerateFiles(playlistDirectory, "*", SearchOption.TopDirectoryOnly)
			.Where(path => string.Equals(Path.GetExtension(path), ".mpls", StringComparison.OrdinalIgnoreCase))
			.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
			.ToArray();
		if (playlistFiles.Length == 0)
			throw new DiscSourceException(DiscSourceErrorCode.NoTitles,
				"The Blu-ray PLAYLIST folder contains no MPLS playlists.", playlistDirectory);
		// Exceeding the configured limit rejects the whole folder before any playlist is read.
		if (playlistFiles.Length > options.MaximumPlaylists)
			throw new DiscSourceException(DiscSourceErrorCode.InvalidControlFile,
				$"The Blu-ray folder contains {playlistFiles.Length} playlists, exceeding the configured safety limit of {options.MaximumPlaylists}.", playlistDirectory);

		var titles = new List<DiscSourceTitle>();
		var filtered = new List<DiscSourceFilteredTitle>();
		var warnings = new List<string>();
		// Keeps the earliest per-playlist failure, which is thrown only if no title is accepted.
		DiscSourceException? firstError = null;
		for (int index = 0; index < playlistFiles.Length; index++)
		{
			token.ThrowIfCancellationRequested();
			var playlistPath = playlistFiles[index];
			// Progress runs from 8 toward 84 across the playlists: with 10 playlists, index 5
			// reports 8 + 76 * 5 / 10 = 46.
			progress.Report(8 + 76.0 * index / Math.Max(1, playlistFiles.Length),
				"Reading Blu-ray playlists", Path.GetFileName(playlistPath), index, playlistFiles.Length);
			try
			{
				byte[] data = await DiscSourceUtilities.ReadBoundedAsync(
					bdmv, playlistPath, MaximumControlFileBytes, token).ConfigureAwait(false);
				var title = ParsePlaylist(bdmv, streamDirectory, playlistPath, data);
				// Unless IncludeShortTitles is set, a 20-second playlist checked against a
				// 30-second minimum is recorded as filtered together with its duration.
				if (!options.IncludeShortTitles && title.Duration < options.MinimumTitleDuration)
					filtered.Add(new DiscSourceFilteredTitle(playlistPath,
						$"Menu/short playlist below {options.MinimumTitleDuration.TotalSeconds:0.###} seconds.", title.Duration));
				else
					titles.Add(title);
			}
			catch (OperationCanceledException)
			{
				// Cancellation must escape the loop instead of being counted as a damaged
				// playlist.
				throw;
			}
			catch (EmptyPlaylistException)
			{
				// A playlist with zero PlayItems is filed as a menu. It sets no firstError and
				// adds no warning.
				filtered.Add(new DiscSourceFilteredTitle(playlistPath,
					"Empty/menu Blu-ray playlist.", TimeSpan.Zero));
			}
			catch (DiscSourceException ex)
			{
				firstError ??= ex;
				warnings.Add($"{Path.GetFileName(playlistPath)} was skipped: {ex.Message}");
				filtered.Add(new DiscSourceFilteredTitle(playlistPath, ex.Message, TimeSpan.Zero));
			}
			catch (Exception ex) when (ex is IOException or InvalidDataException or OverflowException or ArgumentOutOfRangeException)
			{
				// Errors from reads, checked arithmetic or offsets become InvalidControlFile
				// diagnostics. The playlist is skipped with a warning and listed as filtered.
				var diagnostic = InvalidControl(playlistPath, ex);
				firstError ??= diagnostic;
				warnings.Add($"{Path.GetFileName(playlistPath)} was skipped: {diagnostic.Message}");
				filtered.Add(new DiscSourceFilteredTitle(playlistPath, diagnostic.Message, TimeSpan.Zero));
			}
		}

		// If every playlist was merely short, empty or duplicate, an empty title list is returned
		// without throwing.
		if (titles.Count == 0 && firstError is not null)
			throw firstError;
		// Duplicate filtering runs after all playlists are read and appends its rejects to the
		// same filtered list.
		return new DiscSourceParserResult(
			new ReadOnlyCollection<DiscSourceTitle>(FilterDuplicatePlaylists(
				titles, filtered, options.IncludeDuplicateTitles)),
			new ReadOnlyCollection<DiscSourceFilteredTitle>(filtered),
			new ReadOnlyCollection<string>(warnings));
	}

	/// <summary>
	/// Parses one MPLS file into a title. The header holds the signature at 0, the playlist section
	/// address at 8 and the mark section address at 12. The mark section must come after the
	/// playlist section and lie inside the file.
	/// </summary>
	private static DiscSourceTitle ParsePlaylist(
		string bdmv,
		string streamDirectory,
		string playlistPath,
		ReadOnlySpan<byte> data)
	{
		DiscSourceUtilities.Ensure(data, 0, 20);
		if (!data.Slice(0, 4).SequenceEqual("MPLS"u8))
			throw new InvalidDataException("The file does not contain an MPLS signature.");
		int playlistAddress = checked((int)DiscSourceUtilities.U32(data, 8));
		int markAddress = checked((int)DiscSourceUtilities.U32(data, 12));
		if (playlistAddress < 20 || markAddress <= playlistAddress || markAddress >= data.Length)
			throw new InvalidDataException("MPLS section addresses are invalid.");

		DiscSourceUtilities.Ensure(data, playlistAddress, 10);
		// The section length excludes its own 4-byte field, so the section ends at address + 4 +
		// length. It must cover at least the 10 bytes read before the first PlayItem.
		int playlistLength = checked((int)DiscSourceUtilities.U32(data, playlistAddress));
		int playlistEnd = checked(playlistAddress + 4 + playlistLength);
		if (playlistEnd > data.Length || playlistEnd < playlistAddress + 10)
			throw new InvalidDataException($"MPLS playlist section has an invalid length (address={playlistAddress}, length={playlistLength}, file={data.Length}, mark={markAddress}).");
		// The PlayItem count sits at offset 6 of the section. Zero means an empty playlist, and
		// counts above 10000 are rejected.
		ushort playItemCount = DiscSourceUtilities.U16(data, playlistAddress + 6);
		if (playItemCount == 0)
			throw new EmptyPlaylistException();
		if (playItemCount > 10000)
			throw new InvalidDataException("MPLS contains an invalid PlayItem count.");

		// Each PlayItem starts with a 2-byte length that excludes itself. The cursor jumps to
		// itemEnd after each item, so unread trailing bytes are skipped.
		int cursor = playlistAddress + 10;
		var items = new List<BluRayPlayItem>(playItemCount);
		for (int itemIndex = 0; itemIndex < playItemCount; itemIndex++)
		{
			DiscSourceUtilities.Ensure(data, cursor, 2);
			ushort itemLength = DiscSourceUtilities.U16(data, cursor);
			int itemStart = cursor + 2;
			int itemEnd = checked(itemStart + itemLength);
			if (itemLength < 34 || itemEnd > playlistEnd)
				throw new InvalidDataException("MPLS PlayItem has an invalid length.");

			// The clip id must be five ASCII letters or digits and names the stream file looked up
			// in STREAM.
			string clipId = DiscSourceUtilities.Ascii(data, itemStart, 5);
			if (clipId.Length != 5 || clipId.Any(ch => !char.IsAsciiLetterOrDigit(ch)))
				throw new InvalidDataException("MPLS PlayItem contains an invalid clip identifier.");
			string codec = DiscSourceUtilities.Ascii(data, itemStart + 5, 4);
			// The low four bits of the flags word give the connection condition, and bit 0x0010
			// marks a multi-angle item.
			ushort flags = DiscSourceUtilities.U16(data, itemStart + 9);
			bool multiAngle = (flags & 0x0010) != 0;
			int connectionCondition = flags & 0x000f;
			// IN and OUT are 45 kHz ticks. OUT must be strictly after IN, because the unsigned
			// subtraction later relies on it.
			uint inTime = DiscSourceUtilities.U32(data, itemStart + 12);
			uint outTime = DiscSourceUtilities.U32(data, itemStart + 16);
			if (outTime <= inTime)
				throw new InvalidDataException("MPLS PlayItem OUT_time is not after IN_time.");

			// The stream table starts 32 bytes into the item. Multi-angle items first add a 2-byte
			// angle header plus 10 bytes per extra angle, so 3 angles shift the table by 2 + 2 *
			// 10 = 22 bytes.
			int offset = itemStart + 32;
			int angleCount = 1;
			if (multiAngle)
			{
				DiscSourceUtilities.Ensure(data, offset, 2);
				angleCount = data[offset];
				if (angleCount is < 1 or > 9)
					throw new InvalidDataException("MPLS multi-angle count is invalid.");
				offset = checked(offset + 2 + (angleCount - 1) * 10);
			}

			IReadOnlyList<RawBluRayTrack> tracks = ReadStreamNumberTable(data, offset, itemEnd);
			if (offset >= itemEnd)
				throw new InvalidDataException("MPLS PlayItem is missing its stream table.");

			// Looks for .m2ts first, then .mts.
			string streamPath = DiscSourceUtilities.FindFile(streamDirectory, clipId + ".m2ts")
				?? DiscSourceUtilities.FindFile(streamDirectory, clipId + ".mts")
				?? throw new DiscSourceException(DiscSourceErrorCode.MissingMedia,
					$"Blu-ray playlist {Path.GetFileName(playlistPath)} references missing clip {clipId}.m2ts.", streamDirectory);
			// The clip path is passed to RequireSafeFile together with the BDMV root, and the path
			// it returns is the one stored and measured.
			string safeStreamPath = DiscSourceUtilities.RequireSafeFile(bdmv, streamPath);
			// Each segment later covers the whole clip as a single extent from byte 0 to this
			// length. An empty clip is an error.
			long fileLength = new FileInfo(safeStreamPath).Length;
			if (fileLength <= 0)
				throw new DiscSourceException(DiscSourceErrorCode.MissingMedia,
					$"Blu-ray clip {clipId} is empty.", safeStreamPath);

			items.Add(new BluRayPlayItem(
				itemIndex, clipId, codec, inTime, outTime,
				connectionCondition, angleCount, safeStreamPath, fileLength, tracks));
			cursor = itemEnd;
		}
		if (cursor > playlistEnd)
			throw new InvalidDataException("MPLS PlayItem list extends past the playlist section.");

		// Title duration is the sum of OUT minus IN over all items: items of 90,000 and 45,000
		// ticks give 3 seconds.
		var segments = new List<DiscSourceSegment>(items.Count);
		TimeSpan duration = TimeSpan.Zero;
		foreach (var item in items)
		{
			TimeSpan itemDuration = ClockTime(item.OutTime - item.InTime);
			segments.Add(new DiscSourceSegment(
				item.Index,
				item.ClipId,
				new ReadOnlyCollection<DiscSourceFileExtent>(new[] { new DiscSourceFileExtent(item.StreamPath, 0, item.FileLength) }),
				ClockTime(item.InTime),
				ClockTime(item.OutTime),
				itemDuration,
				ConnectionCondition: item.ConnectionCondition is >= 5 and <= 6));
			duration += itemDuration;
		}

		var tracksResult = MergeTracks(items);
		var chapterStarts = ReadChapterStarts(data, markAddress, items, duration);
		var chapters = new List<DiscSourceChapter>(chapterStarts.Count);
		// Each chapter ends where the next one begins, and the last ends at the title duration.
		// Zero-length chapters are dropped while numbering stays gap-free.
		for (int i = 0; i < chapterStarts.Count; i++)
		{
			TimeSpan end = i + 1 < chapterStarts.Count ? chapterStarts[i + 1] : duration;
			if (end <= chapterStarts[i])
				continue;
			chapters.Add(new DiscSourceChapter(chapters.Count + 1, $"Chapter {chapters.Count + 1}", chapterStarts[i], end));
		}
		// With no usable marks, the whole title becomes a single chapter.
		if (chapters.Count == 0)
			chapters.Add(new DiscSourceChapter(1, "Chapter 1", TimeSpan.Zero, duration));

		string fileName = Path.GetFileNameWithoutExtension(playlistPath);
		// A playlist named 00800 gets title number 800, and a non-numeric name gets 0. The id uses
		// the lowercase name.
		int titleNumber = int.TryParse(fileName, out int parsed) ? parsed : 0;
		return new DiscSourceTitle(
			"bluray:mpls:" + fileName.ToLowerInvariant(),
			titleNumber,
			"Blu-ray Playlist " + fileName,
			duration,
			new ReadOnlyCollection<DiscSourceSegment>(segments),
			new ReadOnlyCollection<DiscSourceChapter>(chapters),
			new ReadOnlyCollection<DiscSourceTrack>(tracksResult),
			controlFile: playlistPath,
			angleCount: items.Max(item => item.AngleCount));
	}

	/// <summary>
	/// Reads one stream-number table. It has a 2-byte length that excludes itself, video, audio and
	/// subtitle counts at bytes 4 to 6, and entries from byte 16. Each entry is a length-prefixed
	/// stream entry followed by a length-prefixed attribute block, and both must end inside the
	/// table. Only these three groups are read.
	/// </summary>
	private static IReadOnlyList<RawBluRayTrack> ReadStreamNumberTable(
		ReadOnlySpan<byte> data,
		int table,
		int playItemEnd)
	{
		DiscSourceUtilities.Ensure(data, table, 16);
		ushort length = DiscSourceUtilities.U16(data, table);
		int tableEnd = checked(table + 2 + length);
		if (length < 14 || tableEnd > playItemEnd)
			throw new InvalidDataException("MPLS stream-number table has an invalid length.");
		byte videoCount = data[table + 4];
		byte audioCount = data[table + 5];
		byte subtitleCount = data[table + 6];
		byte[] counts = [videoCount, audioCount, subtitleCount];
		var kinds = new[] { DiscSourceTrackKind.Video, DiscSourceTrackKind.Audio, DiscSourceTrackKind.Subtitle };
		int cursor = table + 16;
		var tracks = new List<RawBluRayTrack>(videoCount + audioCount + subtitleCount);
		for (int group = 0; group < counts.Length; group++)
		{
			for (int index = 0; index < counts[group]; index++)
			{
				DiscSourceUtilities.Ensure(data, cursor, 1);
				byte entryLength = data[cursor++];
				int entryStart = cursor;
				int entryEnd = checked(entryStart + entryLength);
				if (entryLength < 3 || entryEnd > tableEnd)
					throw new InvalidDataException("MPLS stream entry is truncated.");
				byte type = data[entryStart];
				// Where the PID sits depends on the type byte: right after it for type 1, one byte
				// later for type 3, two bytes later for types 2 and 4. Other types, or entries
				// that are too short, leave it null.
				int? pid = type switch
				{
					1 => DiscSourceUtilities.U16(data, entryStart + 1),
					2 or 4 when entryLength >= 5 => DiscSourceUtilities.U16(data, entryStart + 3),
					3 when entryLength >= 4 => DiscSourceUtilities.U16(data, entryStart + 2),
					_ => null
				};
				cursor = entryEnd;
				DiscSourceUtilities.Ensure(data, cursor, 1);
				byte attributeLength = data[cursor];
				int attributeStart = cursor + 1;
				int attributeEnd = checked(attributeStart + attributeLength);
				if (attributeLength < 1 || attributeEnd > tableEnd)
					throw new InvalidDataException("MPLS stream attributes are truncated.");
				byte codec = data[attributeStart];
				// The language code lies at offset 2 in the attribute block for audio, and at 1
				// for subtitles unless the codec byte is 0x92, where it is 2. Video has none. The
				// code is read only when the block holds all 3 bytes.
				int languageOffset = kinds[group] switch
				{
					DiscSourceTrackKind.Audio => 2,
					DiscSourceTrackKind.Subtitle => codec == 0x92 ? 2 : 1,
					_ => -1
				};
				string? language = null;
				if (languageOffset >= 0 && attributeLength >= languageOffset + 3)
					language = Language3(data.Slice(attributeStart + languageOffset, 3));
				int? channels = null;
				int? sampleRate = null;
				if (kinds[group] == DiscSourceTrackKind.Audio && attributeLength >= 2)
				{
					// For audio, the high nibble of the second attribute byte maps 1, 3, 6 and 12
					// to 1, 2, 6 and 8 channels. The low nibble maps 1, 4 and 5 to 48, 96 and 192
					// kHz. Any other value gives null.
					channels = (data[attributeStart + 1] >> 4) switch
					{
						1 => 1,
						3 => 2,
						6 => 6,
						12 => 8,
						_ => null
					};
					sampleRate = (data[attributeStart + 1] & 0x0f) switch
					{
						1 => 48_000,
						4 => 96_000,
						5 => 192_000,
						_ => null
					};
				}
				// The index is the track's position within its own group for this PlayItem.
				tracks.Add(new RawBluRayTrack(kinds[group], index, pid,
					DiscSourceUtilities.CodecName(codec), language, channels, sampleRate));
				cursor = attributeEnd;
			}
		}
		return new ReadOnlyCollection<RawBluRayTrack>(tracks);
	}

	/// <summary>
	/// Keeps the first track for each kind, PID, codec and language combination across all
	/// PlayItems, so a stream repeated in every item appears once. Numbers restart at 0 for each
	/// kind. Every video track and only the first audio track are default, and the next flag is
	/// false for video and audio and null for subtitles.
	/// </summary>
	private static List<DiscSourceTrack> MergeTracks(IReadOnlyList<BluRayPlayItem> items)
	{
		var raw = new List<RawBluRayTrack>();
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var item in items)
			foreach (var track in item.Tracks)
			{
				string fingerprint = $"{track.Kind}:{track.Pid}:{track.Codec}:{track.Language}";
				if (seen.Add(fingerprint))
					raw.Add(track);
			}

		var counts = new Dictionary<DiscSourceTrackKind, int>();
		bool firstAudio = true;
		var merged = new List<DiscSourceTrack>(raw.Count);
		foreach (var track in raw)
		{
			counts.TryGetValue(track.Kind, out int number);
			counts[track.Kind] = number + 1;
			bool isDefault = track.Kind == DiscSourceTrackKind.Video
				|| (track.Kind == DiscSourceTrackKind.Audio && firstAudio);
			if (track.Kind == DiscSourceTrackKind.Audio)
				firstAudio = false;
			merged.Add(new DiscSourceTrack(
				track.Kind,
				number,
				track.Pid,
				track.Codec,
				track.Language,
				isDefault,
				track.Kind == DiscSourceTrackKind.Subtitle ? null : false,
				Channels: track.Channels,
				SampleRate: track.SampleRate));
		}
		return merged;
	}

	/// <summary>
	/// Turns playlist marks into sorted, distinct chapter start times on the title timeline.
	/// </summary>
	private static List<TimeSpan> ReadChapterStarts(
		ReadOnlySpan<byte> data,
		int markAddress,
		IReadOnlyList<BluRayPlayItem> items,
		TimeSpan duration)
	{
		DiscSourceUtilities.Ensure(data, markAddress, 6);
		int markLength = checked((int)DiscSourceUtilities.U32(data, markAddress));
		int markEnd = checked(markAddress + 4 + markLength);
		if (markEnd > data.Length || markLength < 2)
			throw new InvalidDataException("MPLS playlist-mark section has an invalid length.");
		ushort markCount = DiscSourceUtilities.U16(data, markAddress + 4);
		// Each mark entry is 14 bytes, and all of them must fit inside the declared section.
		DiscSourceUtilities.Ensure(data, markAddress + 6, checked(markCount * 14));
		if (markAddress + 6 + markCount * 14 > markEnd)
			throw new InvalidDataException("MPLS playlist-mark entries extend beyond their section.");

		// These are item start times on the title timeline: items of 2 s and 3 s start at 0 and 2
		// s.
		var playlistStarts = new TimeSpan[items.Count];
		TimeSpan cursor = TimeSpan.Zero;
		for (int i = 0; i < items.Count; i++)
		{
			playlistStarts[i] = cursor;
			cursor += ClockTime(items[i].OutTime - items[i].InTime);
		}

		var values = new SortedSet<long>();
		for (int i = 0; i < markCount; i++)
		{
			int mark = markAddress + 6 + i * 14;
			// Only marks whose type byte is 1 are used. Marks that point at a missing item or fall
			// outside its IN/OUT range are ignored.
			if (data[mark + 1] != 1)
				continue;
			ushort itemIndex = DiscSourceUtilities.U16(data, mark + 2);
			if (itemIndex >= items.Count)
				continue;
			uint time = DiscSourceUtilities.U32(data, mark + 4);
			var item = items[itemIndex];
			if (time < item.InTime || time >= item.OutTime)
				continue;
			// A mark at 135,000 ticks in an item whose IN is 90,000 and which starts at 2 s lands
			// at 2 + 1 = 3 s.
			var start = playlistStarts[itemIndex] + ClockTime(time - item.InTime);
			if (start >= TimeSpan.Zero && start < duration)
				values.Add(start.Ticks);
		}
		// Ensures a start at zero, so the first chapter always begins with the title.
		if (values.Count == 0 || values.Min > 0)
			values.Add(0);
		// The SortedSet yields ascending ticks with duplicate marks already collapsed.
		return values.Select(TimeSpan.FromTicks).ToList();
	}

	/// <summary>
	/// Unless duplicates are wanted, keeps the first title for each segment signature, built from
	/// the source id and the in and out ticks of every segment in order. Later matches are recorded
	/// as filtered with their duration. Input follows the sorted playlist order, so the
	/// lowest-named playlist wins.
	/// </summary>
	private static List<DiscSourceTitle> FilterDuplicatePlaylists(
		IReadOnlyList<DiscSourceTitle> input,
		ICollection<DiscSourceFilteredTitle> filtered,
		bool includeDuplicates)
	{
		if (includeDuplicates)
			return input.ToList();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var result = new List<DiscSourceTitle>(input.Count);
		foreach (var title in input)
		{
			string key = string.Join("|", title.Segments.Select(segment =>
				$"{segment.SourceId}:{segment.InPoint.Ticks}:{segment.OutPoint.Ticks}"));
			if (seen.Add(key))
				result.Add(title);
			else
				filtered.Add(new DiscSourceFilteredTitle(title.ControlFile ?? title.Id,
					"Duplicate Blu-ray playlist.", title.Duration));
		}
		return result;
	}

	/// <summary>
	/// Returns und unless all three bytes are ASCII letters, and otherwise passes the code to
	/// NormalizeLanguage.
	/// </summary>
	private static string Language3(ReadOnlySpan<byte> value)
	{
		if (value.Length != 3)
			return "und";
		for (int i = 0; i < value.Length; i++)
			if (!char.IsAsciiLetter((char)value[i]))
				return "und";
		return DiscSourceUtilities.NormalizeLanguage(Encoding.ASCII.GetString(value));
	}

	/// <summary>
	/// Callers subtract ticks as uint before calling this, which is why IN/OUT ordering is checked
	/// first.
	/// </summary>
	private static TimeSpan ClockTime(uint value) => TimeSpan.FromSeconds(value / BluRayClock);

	/// <summary>
	/// Prefixes the inner message so users see why a playlist was skipped, while the exception
	/// itself is kept as the cause.
	/// </summary>
	private static DiscSourceException InvalidControl(string path, Exception exception) =>
		new(DiscSourceErrorCode.InvalidControlFile,
			"Blu-ray playlist data is damaged or unsupported: " + exception.Message, path, exception);

	/// <summary>
	/// A per-item track exactly as read from the table, before deduplication, numbering and default
	/// flags.
	/// </summary>
	private sealed record RawBluRayTrack(
		DiscSourceTrackKind Kind,
		int Index,
		int? Pid,
		string? Codec,
		string? Language,
		int? Channels,
		int? SampleRate);

	/// <summary>
	/// One parsed PlayItem, with times in raw 45 kHz ticks, the resolved clip path and length, and
	/// the item's own tracks.
	/// </summary>
	private sealed record BluRayPlayItem(
		int Index,
		string ClipId,
		string CodecIdentifier,
		uint InTime,
		uint OutTime,
		int ConnectionCondition,
		int AngleCount,
		string StreamPath,
		long FileLength,
		IReadOnlyList<RawBluRayTrack> Tracks);

	/// <summary>
	/// Signals a playlist with no PlayItems, so ParseAsync can file it as a menu without a warning.
	/// </summary>
	private sealed class EmptyPlaylistException : Exception;
}
