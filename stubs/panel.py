#!/usr/bin/env python3
"""Stand-in for the 400x240 LS027B4DH01 panel behind its USB serial port.

Usage: panel.py PORT PICTURE. Makes a pseudo-terminal, links PORT (a /dev/ttyUSB* name, so that the program lists
it) to its slave side, decodes the line data that arrives (0x80 0x80, the 1-based line number, 50 bytes of 8 pixels
with the leftmost in bit 0 and 1 for light, 5 padding bytes) and writes the panel's picture to PICTURE as a PBM
after each batch, and also while line data keeps arriving, once half a second has passed since the last write.
Stopped by SIGTERM or SIGINT, it removes PORT.
"""
import os
import select
import signal
import sys
import time
import tty

WIDTH, HEIGHT = 400, 240
LINE = 3 + WIDTH // 8 + 5


def main(port, picture):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.unlink(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    # PBM rows: the leftmost pixel in the top bit, 1 for dark; the panel starts dark.
    rows = [bytes([0xFF]) * (WIDTH // 8)] * HEIGHT
    pending = b""
    changed = False
    written = 0.0

    def write():
        with open(picture + ".tmp", "wb") as f:
            f.write(b"P4\n%d %d\n" % (WIDTH, HEIGHT) + b"".join(rows))
        os.replace(picture + ".tmp", picture)
        return time.monotonic(), False

    try:
        while True:
            if select.select([master], [], [], 0.05)[0]:
                pending += os.read(master, 65536)
                while len(pending) >= LINE:
                    number = pending[2]
                    if pending[0] != 0x80 or pending[1] != 0x80 or not 1 <= number <= HEIGHT:
                        pending = pending[1:]
                        continue
                    data = pending[3:3 + WIDTH // 8]
                    rows[number - 1] = bytes(~int(f"{b:08b}"[::-1], 2) & 0xFF for b in data)
                    pending = pending[LINE:]
                    changed = True
                if changed and time.monotonic() - written >= 0.5:
                    written, changed = write()
            elif changed:
                written, changed = write()
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(port)


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2])
