# Part of the yt-dlp stand-in (see standin-tools): finds the local clip for a video id, lists the
# formats a site would offer for it (the whole file, its video alone, its audio alone), picks them by
# a yt-dlp format selector, and writes the picked streams with ffmpeg.
import os
import re
import subprocess

CODEC_TAGS = {"h264": "avc1", "hevc": "hvc1", "vp9": "vp09", "av1": "av01", "aac": "mp4a"}
AUDIO_EXT = {"aac": "m4a", "opus": "webm", "vorbis": "webm", "mp3": "mp3"}


def find_clip(folder, vid):
    for ext in (".mp4", ".webm", ".mkv", ".mov"):
        path = os.path.join(folder, vid + ext)
        if folder and os.path.isfile(path):
            return path
    return None


def probe(ffmpeg, clip):
    run = subprocess.run([ffmpeg, "-hide_banner", "-i", clip, "-f", "ffmetadata", "-"], capture_output=True, text=True)
    title = re.search(r"^title=(.*)$", run.stdout, re.M)
    video = re.search(r"Stream #0:\d+\S*: Video: (\w+).*?, (\d+)x(\d+)", run.stderr)
    audio = re.search(r"Stream #0:\d+\S*: Audio: (\w+)", run.stderr)
    ext = os.path.splitext(clip)[1][1:]
    vcodec = CODEC_TAGS.get(video.group(1), video.group(1)) if video else "none"
    acodec = CODEC_TAGS.get(audio.group(1), audio.group(1)) if audio else "none"
    height = int(video.group(3)) if video else 0
    formats = {}
    if video and audio:
        formats["b"] = {"id": "b", "ext": ext, "vcodec": vcodec, "acodec": acodec, "height": height}
    if video:
        formats["bv"] = {"id": "bv", "ext": ext, "vcodec": vcodec, "acodec": "none", "height": height}
    if audio:
        formats["ba"] = {"id": "ba", "ext": AUDIO_EXT.get(audio.group(1), "mka"), "vcodec": "none", "acodec": acodec, "height": 0}
    return {"title": title.group(1) if title else "", "formats": formats}


def matches(fmt, flt):
    key, op, want = re.match(r"(\w+)\s*(\^=|\$=|\*=|!=|<=|>=|=|<|>)\s*(.+)", flt).groups()
    have = fmt.get(key, "")
    if key == "height":
        have, want = int(have), int(want)
    return {"=": have == want, "!=": have != want, "^=": str(have).startswith(str(want)),
            "$=": str(have).endswith(str(want)), "*=": str(want) in str(have), "<=": have <= want,
            ">=": have >= want, "<": have < want, ">": have > want}[op]


def pick(formats, term):
    name, filters = re.match(r"(\w+\*?)((?:\[[^\]]*\])*)$", term).groups()
    names = {"bv*": ["bv", "b"], "ba*": ["ba", "b"], "b*": ["b", "bv", "ba"]}.get(name, [name])
    for fmt in (formats[n] for n in names if n in formats):
        if all(matches(fmt, f) for f in re.findall(r"\[([^\]]*)\]", filters)):
            return fmt
    return None


def select(media, selector):
    for alternative in selector.split("/"):
        chosen = [pick(media["formats"], term) for term in alternative.split("+")]
        if all(chosen):
            return chosen
    return None


def write(ffmpeg, clip, chosen, target):
    maps = []
    for fmt in chosen:
        maps += {"b": ["-map", "0:v:0", "-map", "0:a:0"], "bv": ["-map", "0:v:0"], "ba": ["-map", "0:a:0"]}[fmt["id"]]
    muxer = {"m4a": "mp4", "mka": "matroska"}.get(os.path.splitext(target)[1][1:], None)
    args = [ffmpeg, "-y", "-hide_banner", "-loglevel", "error", "-i", clip] + maps + ["-c", "copy"]
    args += (["-f", muxer] if muxer else []) + [target]
    if subprocess.call(args) != 0:
        raise SystemExit("ERROR: Postprocessing: ffmpeg could not write " + target)
