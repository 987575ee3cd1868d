"""Stand-in for the Whisper transcription script (tools/transskript/youtube_transcript_tool.py).

The real script downloads the video and transcribes its audio with a Whisper speech model; neither
can run here. This stand-in keeps its command line and output: it reads the "audio" of a video as
plain text from TRANSSKRIPT_STUB_MEDIA/<video-id>.txt, cuts it into segments, writes
<video-id>.txt and, with --srt, <video-id>.srt into --output-dir, and prints the
"TXT geschrieben:" line that YouTubeTranscriptService reads.
"""
import argparse
import os
import re
import sys
from urllib.parse import parse_qs, urlparse

CHARS_PER_SECOND = 15


def video_id(url):
    parsed = urlparse(url)
    if parsed.hostname and parsed.hostname.endswith("youtu.be"):
        return parsed.path.strip("/")
    query = parse_qs(parsed.query).get("v")
    if query:
        return query[0]
    match = re.search(r"/(?:shorts|embed|live)/([^/?#]+)", parsed.path)
    return match.group(1) if match else None


def srt_time(seconds):
    ms = int(round(seconds * 1000))
    return f"{ms // 3600000:02}:{ms // 60000 % 60:02}:{ms // 1000 % 60:02},{ms % 1000:03}"


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("url")
    parser.add_argument("--srt", action="store_true")
    parser.add_argument("--output-dir", required=True)
    parser.add_argument("--language")
    parser.add_argument("--model", default="tiny")
    args = parser.parse_args()

    vid = video_id(args.url)
    media = os.path.join(os.environ.get("TRANSSKRIPT_STUB_MEDIA", ""), f"{vid}.txt")
    if not vid or not os.path.isfile(media):
        print(f"Fehler: Video nicht verfügbar: {args.url}", file=sys.stderr)
        return 1

    print(f">> Lade Video {vid} ...", flush=True)
    with open(media, encoding="utf-8") as f:
        spoken = " ".join(f.read().split())
    print(f">> Transkribiere mit Whisper {args.model} ({args.language or 'auto'}) ...", flush=True)
    segments = [s for s in re.split(r"(?<=[.!?])\s+", spoken) if s]

    os.makedirs(args.output_dir, exist_ok=True)
    txt_path = os.path.join(args.output_dir, f"{vid}.txt")
    with open(txt_path, "w", encoding="utf-8") as f:
        f.write("\n".join(segments) + "\n")
    if args.srt:
        srt_path = os.path.join(args.output_dir, f"{vid}.srt")
        start = 0.0
        with open(srt_path, "w", encoding="utf-8") as f:
            for number, segment in enumerate(segments, 1):
                end = start + len(segment) / CHARS_PER_SECOND
                f.write(f"{number}\n{srt_time(start)} --> {srt_time(end)}\n{segment}\n\n")
                start = end
        print(f"SRT geschrieben: {srt_path}")
    print(f"TXT geschrieben: {txt_path}")
    return 0


if __name__ == "__main__":
    sys.exit(main())
