#!/usr/bin/env python3
"""Stands in for tsMuxeR, the Blu-ray muxer that BluRayAuthoringService runs (no package here has it).

Run as tsMuxeR is: tsmuxer-standin.py DISC.meta OUTPUT. It reads the tsMuxeR meta file (the MUXOPT
line's --custom-chapters and --label, and one H.264 and one AC-3 track line, each naming its files
joined with "+") and with ffmpeg copies those tracks into one BDMV stream. OUTPUT is a folder that
receives BDMV/index.bdmv, BDMV/PLAYLIST/00000.mpls (one play item, the chapters as marks) and
BDMV/STREAM/00000.m2ts, or, when it ends in .iso, an ISO image of such a folder made with
genisoimage or xorriso (UDF 1.02 where tsMuxeR writes UDF 2.50).
"""
import json
import os
import re
import shutil
import struct
import subprocess
import sys
import tempfile

VIDEO_PID, AUDIO_PID, TICKS = 0x1011, 0x1100, 45000


def run(*arguments):
    return subprocess.run(arguments, check=True, capture_output=True, text=True).stdout


def read_meta(path):
    options, tracks = "", {}
    for line in open(path, encoding="utf-8"):
        line = line.strip()
        if line.startswith("MUXOPT"):
            options = line
        elif line and not line.startswith("#"):
            codec, rest = line.split(",", 1)
            track = int(re.search(r"track=(\d+)", rest).group(1))
            tracks[codec.strip()] = (re.findall(r'"([^"]+)"', rest), track)
    chapters = re.search(r"--custom-chapters=(\S+)", options)
    label = re.search(r'--label="([^"]*)"', options)
    seconds = [sum(float(part) * 60 ** index for index, part in enumerate(reversed(time.split(":"))))
               for time in (chapters.group(1).split(";") if chapters else ["00:00:00.000"])]
    return tracks, seconds, label.group(1) if label else "BLURAY"


def mux(tracks, stream, work):
    arguments = ["ffmpeg", "-hide_banner", "-loglevel", "error", "-nostdin"]
    maps = []
    for index, codec in enumerate(["V_MPEG4/ISO/AVC", "A_AC3"]):
        files, track = tracks[codec]
        listing = os.path.join(work, f"track{index}.txt")
        with open(listing, "w", encoding="utf-8") as handle:
            handle.writelines("file '" + name.replace("'", "'\\''") + "'\n" for name in files)
        arguments += ["-f", "concat", "-safe", "0", "-i", listing]
        maps += ["-map", f"{index}:{track - 1}"]
    run(*arguments, *maps, "-c", "copy", "-streamid", f"0:{VIDEO_PID}", "-streamid", f"1:{AUDIO_PID}",
        "-f", "mpegts", "-mpegts_m2ts_mode", "1", "-y", stream)


def playlist(stream, chapters):
    info = json.loads(run("ffprobe", "-v", "error", "-print_format", "json", "-show_format", "-show_streams", stream))
    start = float(info["format"].get("start_time", 0))
    first, last = round(start * TICKS), round((start + float(info["format"]["duration"])) * TICKS)
    video = next(s for s in info["streams"] if s["codec_type"] == "video")
    audio = next(s for s in info["streams"] if s["codec_type"] == "audio")
    # Video format 6 is 1080p and 5 is 720p, rate 1 is 23.976; audio 3 is stereo (6 more), 1 is 48 kHz.
    video_format = 6 if video["height"] >= 1080 else 5
    channels = 3 if audio.get("channels", 2) <= 2 else 6
    stn = bytes([0, 0, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0])
    stn += bytes([9, 1]) + struct.pack(">H", VIDEO_PID) + bytes(6) + bytes([5, 0x1B, video_format << 4 | 1, 0, 0, 0])
    stn += bytes([9, 1]) + struct.pack(">H", AUDIO_PID) + bytes(6) + bytes([5, 0x81, channels << 4 | 1]) + b"und"
    item = b"00000M2TS" + struct.pack(">HBII", 1, 0, first, last) + bytes(12) + struct.pack(">H", len(stn)) + stn
    items = struct.pack(">HHH", 0, 1, 0) + struct.pack(">H", len(item)) + item
    marks = [first + round(seconds * TICKS) for seconds in chapters if first + round(seconds * TICKS) < last]
    mark = struct.pack(">IH", 2 + 14 * len(marks), len(marks))
    mark += b"".join(struct.pack(">BBHIHI", 0, 1, 0, time, 0xFFFF, 0) for time in marks)
    return b"MPLS0200" + struct.pack(">III", 20, 24 + len(items), 0) + struct.pack(">I", len(items)) + items + mark


def write_folder(tracks, chapters, root, work):
    bdmv = os.path.join(root, "BDMV")
    for name in ("PLAYLIST", "STREAM", "CLIPINF", "BACKUP"):
        os.makedirs(os.path.join(bdmv, name), exist_ok=True)
    os.makedirs(os.path.join(root, "CERTIFICATE"), exist_ok=True)
    stream = os.path.join(bdmv, "STREAM", "00000.m2ts")
    mux(tracks, stream, work)
    with open(os.path.join(bdmv, "index.bdmv"), "wb") as handle:
        handle.write(b"INDX0200" + bytes(32))
    with open(os.path.join(bdmv, "PLAYLIST", "00000.mpls"), "wb") as handle:
        handle.write(playlist(stream, chapters))


def main(meta, output):
    tracks, chapters, label = read_meta(meta)
    with tempfile.TemporaryDirectory() as work:
        if not output.lower().endswith(".iso"):
            write_folder(tracks, chapters, output, work)
            return
        root = os.path.join(work, "disc")
        write_folder(tracks, chapters, root, work)
        imager = shutil.which("genisoimage") or shutil.which("mkisofs")
        prefix = [imager, "-udf"] if imager else [shutil.which("xorriso"), "-as", "mkisofs"]
        run(*prefix, "-quiet", "-R", "-V", label[:32], "-o", output, root)


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit("usage: tsmuxer-standin.py DISC.meta OUTPUT")
    try:
        main(sys.argv[1], sys.argv[2])
    except subprocess.CalledProcessError as error:
        sys.exit(error.stderr or str(error))
