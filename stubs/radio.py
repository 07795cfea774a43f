#!/usr/bin/env python3
"""Stand-in for the transceiver on the serial line; the real radio can't be had here.

Opens a pseudo-terminal, links the name it is given (e.g. COM7) in the working
directory to it, and prints each command it receives, one a line: a CI-V frame
(FE FE ... FD) as its hex bytes, a CAT command (up to ';') as its text.
It answers nothing. Mono's SerialPort needs stubs/ttyshim.so preloaded to open it.
"""
import os
import pty
import signal
import sys
import tty

name = sys.argv[1]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(name):
    os.remove(name)
os.symlink(os.ttyname(slave), name)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))

received = b""
try:
    while True:
        received += os.read(master, 1024)
        while True:
            if received.startswith(b"\xfe\xfe"):
                end = received.find(b"\xfd")
                if end < 0:
                    break
                print(" ".join("%02X" % b for b in received[:end + 1]), flush=True)
            else:
                end = received.find(b";")
                if end < 0:
                    break
                print(received[:end + 1].decode("ascii", "replace"), flush=True)
            received = received[end + 1:]
except KeyboardInterrupt:
    pass
finally:
    os.remove(name)
