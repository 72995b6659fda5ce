#!/usr/bin/env python3
"""Stand-in for an Omron PLC on a Host Link line: these machines have no PLC.

python3 stubs/plc.py N [--unit U] [--bps B] [--stop 1|2]
opens a pseudo-terminal, links it as COMN in the working directory and answers Host Link frames
from its own memory, only for its unit and only while the line settings read from its end match
its own. A pseudo-terminal keeps only the speed and the stop bits (Linux's pty driver sets 8 data bits
and no parity whatever is asked), so those two are the settings checked. Every frame in and out is
printed on stderr. SIGTERM or SIGINT ends it and removes the link.
"""
import argparse
import os
import select
import signal
import sys
import termios

SIZE = 1000                       # words in every area (and in every bank of E)
AREAS = "RLHDJECG"                # IR, LR, HR, DM, AR, EM, TC present values, G
SPEEDS = {getattr(termios, "B%d" % b): b for b in (1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200)}


def fcs(text):
    x = 0
    for c in text:
        x ^= ord(c)
    return "%02X" % x


def log(*parts):
    print(*parts, file=sys.stderr, flush=True)


class Plc:
    def __init__(self, args, master):
        self.args, self.master = args, master
        self.memory = {}              # (area, bank) -> words
        self.mode = "02"
        self.message = "STAND-IN PLC    "
        self.model = "30"
        self.monitor = ("0000", "0000")
        self.pending = None           # command text gathered from earlier frames
        self.parts = []               # reply parts waiting for a lone CR
        self.found = None

    def send(self, text):
        log("->", repr(text))
        os.write(self.master, text.encode("latin-1"))

    def reply(self, head, payload):
        text = head + payload
        while len(text) > 127:
            self.parts.append(text[:128] + fcs(text[:128]) + "\r")
            text = text[128:]
        self.parts.append(text + fcs(text) + "*\r")
        self.send(self.parts.pop(0))

    def line_ok(self):
        a = termios.tcgetattr(self.master)     # the slave's settings, read from the master
        found = (SPEEDS.get(a[5], a[5]), 2 if a[2] & termios.CSTOPB else 1)
        own = (self.args.bps, self.args.stop)
        if found != self.found:
            self.found = found
            log("line: %d bps, %d stop bits%s" % (found + ("" if found == own else ": does not match, no answer",)))
        return found == own

    def piece(self, piece):
        log("<-", repr(piece))
        if piece == "":
            if self.parts:
                self.send(self.parts.pop(0))
            return
        at = piece.find("@")
        if at >= 0:
            piece, self.pending, self.parts = piece[at:], "", []
        elif self.pending is None:
            return
        last = piece.endswith("*")
        body = piece[:-1] if last else piece
        text, check = body[:-2], body[-2:]
        cmd = self.pending + text
        self.pending = None
        if cmd[1:3] != "%02d" % self.args.unit or not self.line_ok():
            return
        if fcs(text) != check:
            return self.reply(cmd[:5], "13")
        if not last:
            self.pending = cmd
            return self.send("\r")
        payload = self.execute(cmd[3:5], cmd[5:])
        if payload is not None:
            self.reply(cmd[:5], payload)

    def execute(self, code, text):
        try:
            if len(code) == 2 and code[0] in "RW" and code[1] in AREAS:
                bank = ""
                if code[1] == "E":
                    bank, text = text[:2], text[2:]
                words = self.memory.setdefault((code[1], bank), [0] * SIZE)
                width, form, base = {"C": (4, "%04d", 10), "G": (1, "%d", 10)}.get(code[1], (4, "%04X", 16))
                start = int(text[:4])
                if code[0] == "R":
                    count = int(text[4:8])
                    if start + count > SIZE:
                        return "15"
                    return "00" + "".join(form % w for w in words[start:start + count])
                data = text[4:]
                values = [int(data[i:i + width], base) for i in range(0, len(data), width)]
                if start + len(values) > SIZE:
                    return "15"
                words[start:start + len(values)] = values
                return "00"
        except ValueError:
            return "14"
        if code == "SC":
            self.mode = text
            return "00"
        if code == "MS":
            return "00" + self.mode.zfill(4) + self.message
        if code == "MM":
            return "00" + self.model
        if code == "MF":
            return "00" + "".join(self.monitor)
        if code == "TS":
            return text
        if code == "XZ":
            return None
        return "16"


def main():
    p = argparse.ArgumentParser()
    p.add_argument("port", type=int)
    p.add_argument("--unit", type=int, default=0)
    p.add_argument("--bps", type=int, default=9600)
    p.add_argument("--stop", type=int, default=2)
    args = p.parse_args()
    master, slave = os.openpty()      # the slave stays open here, so the master never reads EIO
    link = "COM%d" % args.port
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    plc = Plc(args, master)
    log("%s -> %s ready" % (link, os.ttyname(slave)))
    buffer = b""
    try:
        while True:
            select.select([master], [], [])
            buffer += os.read(master, 4096)
            while b"\r" in buffer:
                piece, buffer = buffer.split(b"\r", 1)
                plc.piece(piece.decode("latin-1"))
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(link)


if __name__ == "__main__":
    main()
