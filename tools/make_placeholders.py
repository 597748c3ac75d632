#!/usr/bin/env python3
"""Writes the blank placeholder art the program loads: a plain green 32x32 tray icon and silent
cue sounds. Run from the repository root: python3 tools/make_placeholders.py"""
import os
import struct

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src")


def icon():
    size = 32
    pixels = b"\x4f\x5d\x05\xff" * size * size           # 32-bit BGRA, the product green, opaque
    mask = b"\x00\x00\x00\x00" * size                       # AND mask rows, 4 bytes each (padded)
    header = struct.pack("<IiiHHIIiiII", 40, size, size * 2, 1, 32, 0, len(pixels) + len(mask), 0, 0, 0, 0)
    image = header + pixels + mask
    directory = struct.pack("<HHH", 0, 1, 1)
    entry = struct.pack("<BBBBHHII", size, size, 0, 0, 1, 32, len(image), 6 + 16)
    return directory + entry + image


def silent_wav(seconds=0.05, rate=16000):
    data = b"\x00\x00" * int(rate * seconds)                # 16-bit mono silence
    fmt = struct.pack("<HHIIHH", 1, 1, rate, rate * 2, 2, 16)
    body = b"WAVE" + b"fmt " + struct.pack("<I", len(fmt)) + fmt + b"data" + struct.pack("<I", len(data)) + data
    return b"RIFF" + struct.pack("<I", len(body)) + body


def write(path, content):
    path = os.path.join(ROOT, path)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as handle:
        handle.write(content)


write("Assets/ValriNor.ico", icon())
for kind in ("start", "stop", "cancel"):
    write(f"Sounds/minimal-{kind}.wav", silent_wav())
