#!/usr/bin/env python3
"""Stand-in for the game's mod: opens Game Link's pipe through the socket of stubs/kernel32.c and
writes motion frames into it, so that a person can watch frames (and bad bytes) go through.

A frame is 328 bytes: "VNSG", little-endian 16-bit version 1 and size 328, then the payload, here
a 32-bit frame counter and zeros.

usage: python3 stubs/game.py [--pipe vnm_swgr] [--frames 600] [--ms 16] [--junk 0]
  --frames N  how many frames to write, then close the pipe
  --ms MS     the pause between frames
  --junk N    write N bytes that are not a frame before the first frame
"""
import argparse
import socket
import struct
import sys
import time

FRAME_SIZE = 328
FRAME_VERSION = 1


def frame(counter):
    head = b"VNSG" + struct.pack("<HHI", FRAME_VERSION, FRAME_SIZE, counter)
    return head + bytes(FRAME_SIZE - len(head))


def main():
    ap = argparse.ArgumentParser(description="Writes motion frames into Game Link's pipe.")
    ap.add_argument("--pipe", default="vnm_swgr")
    ap.add_argument("--frames", type=int, default=600)
    ap.add_argument("--ms", type=int, default=16)
    ap.add_argument("--junk", type=int, default=0)
    a = ap.parse_args()

    # The stand-in pipe is the abstract socket named after the full pipe name.
    name = "\0\\\\.\\pipe\\" + a.pipe
    s = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    try:
        s.connect(name.encode("utf-8"))
    except OSError as e:
        print("cannot open \\\\.\\pipe\\%s (%s); is Game Link running?" % (a.pipe, e), file=sys.stderr)
        return 1
    with s:
        try:
            if a.junk > 0:
                s.sendall((b"junk" * (a.junk // 4 + 1))[:a.junk])
            for i in range(a.frames):
                s.sendall(frame(i))
                time.sleep(a.ms / 1000.0)
        except OSError as e:
            print("Game Link closed the pipe (%s)" % e, file=sys.stderr)
            return 1
    print("wrote %d frames and %d bytes of junk" % (a.frames, a.junk))
    return 0


if __name__ == "__main__":
    sys.exit(main())
