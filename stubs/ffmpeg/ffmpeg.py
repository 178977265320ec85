#!/usr/bin/env python3
# Stand-in for the Windows build of ffmpeg that ships beside the program (the build copies this file to
# ffmpeg/ffmpeg.exe next to ACServerHub.exe, where FfmpegTool.Find looks first). It becomes Debian's ffmpeg
# (/usr/bin/ffmpeg, exec'd in its place, so the process, its pipes and its exit code are ffmpeg's own) after
# rewriting only what Windows' ffmpeg has and Debian's lacks:
#   - desktop capture: the gdigrab input device (-f gdigrab ... -i desktop) and the ddagrab source of a
#     lavfi graph (-f lavfi -i "ddagrab=...,hwdownload,...") capture the X display in $DISPLAY (the Xvfb
#     screen) with x11grab;
#   - Windows named pipes (\\.\pipe\<name>) are Mono's Unix sockets for them, unix:$TMPDIR/CoreFxPipe_<name>.
#   - the WHIP muxer (-f whip -authorization <token> <url>, FFmpeg 8): the stream goes to the URL, the server
#     stand-in's WHIP ingest, as MPEG-TS in one HTTP POST with the token as its Bearer.
# Every other argument goes through as it is.
import os
import re
import sys

FFMPEG = "/usr/bin/ffmpeg"

# The WHIP stream's POST: not chunked (Mono's HttpListener ends a chunked body early) but with a length no
# stream reaches; ffmpeg closing the connection ends it.
WHIP_POST = ["-f", "mpegts", "-method", "POST", "-chunked_post", "0"]
WHIP_LENGTH = "1000000000000"

# ddagrab's options with an x11grab option of the same meaning; the others (output_idx: Xvfb has one
# screen; output_fmt, dup_frames, ...: Direct3D details) have nothing to map to.
DDAGRAB_TO_X11GRAB = {"framerate": "framerate", "video_size": "video_size", "offset_x": "grab_x",
                      "offset_y": "grab_y", "draw_mouse": "draw_mouse"}
# gdigrab's input options that x11grab names otherwise (or lacks: None).
GDIGRAB_TO_X11GRAB = {"-offset_x": "-grab_x", "-offset_y": "-grab_y", "-show_region": None}


def display():
    return os.environ.get("DISPLAY", ":0")


def pipe_path(arg):
    """\\\\.\\pipe\\name is the Unix socket Mono's NamedPipeServerStream listens on."""
    m = re.fullmatch(r"\\\\\.\\pipe\\(.+)", arg)
    if not m:
        return arg
    return "unix:" + os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_" + m.group(1))


def x11grab_source(options):
    """A lavfi movie source reading x11grab. The graph, the filter's options and format_opts' dictionary
    each take one level of backslash escaping, so a ':' meant for the innermost level is written \\\\\\:."""
    given = dict(option.partition("=")[::2] for option in filter(None, options.split(":")))
    # ddagrab's frames come at a steady rate (30 unless asked), which the fps filter gives x11grab's too:
    # without it, ffmpeg can't tell the rate and guesses one far too high.
    given.setdefault("framerate", "30")
    pairs = [DDAGRAB_TO_X11GRAB[key] + "=" + value for key, value in given.items() if key in DDAGRAB_TO_X11GRAB]
    source = "movie=filename=" + display().replace(":", "\\\\\\:") + ":f=x11grab"
    return source + ":format_opts=" + "\\\\\\:".join(pairs) + ",fps=" + given["framerate"]


def lavfi_graph(graph):
    """ddagrab gives Direct3D frames that hwdownload brings to memory; x11grab's are in memory already."""
    if "ddagrab" not in graph:
        return graph
    graph = re.sub(r"ddagrab(?:=([^,;\[]*))?", lambda m: x11grab_source(m.group(1) or ""), graph)
    return re.sub(r",\s*hwdownload(?:=[^,;\[]*)?", "", graph)


def rewrite(args):
    out = []
    gdigrab = False  # between -f gdigrab and its -i
    lavfi = False    # between -f lavfi and its -i
    i = 0
    while i < len(args):
        arg = args[i]
        value = args[i + 1] if i + 1 < len(args) else None
        if arg == "-f" and value == "gdigrab":
            out += ["-f", "x11grab"]
            gdigrab = True
            i += 2
            continue
        if arg == "-f" and value == "whip":
            out += WHIP_POST
            i += 2
            continue
        if arg == "-authorization" and value is not None:
            out += ["-headers", "Authorization: Bearer " + value + "\r\nContent-Length: " + WHIP_LENGTH + "\r\n"]
            i += 2
            continue
        if arg == "-f" and value is not None:
            lavfi = value == "lavfi"
        if gdigrab and arg in GDIGRAB_TO_X11GRAB and value is not None:
            if GDIGRAB_TO_X11GRAB[arg]:
                out += [GDIGRAB_TO_X11GRAB[arg], value]
            i += 2
            continue
        if arg == "-i" and value is not None:
            if gdigrab and value == "desktop":
                value = display()
            elif lavfi:
                value = lavfi_graph(value)
            out += ["-i", pipe_path(value)]
            gdigrab = lavfi = False
            i += 2
            continue
        out.append(pipe_path(arg))
        i += 1
    return out


if __name__ == "__main__":
    os.execv(FFMPEG, [FFMPEG] + rewrite(sys.argv[1:]))
