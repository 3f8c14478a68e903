#!/usr/bin/env python3
"""Stand-in for the Chronelec timing decoder (a device), written from TimeReader's own protocol
code (ChronelecProtocol in src/CaptureCore.cs). Run it through stubs/decoder.sh, which gives it
its own network address on this machine.

    python3 stubs/decoder.py [--port 2008] TRANSPONDER...

On START (1B 07) it sends a passing for each transponder, one after the other, about a second
apart; the next one only after ACK (1B 11). With no ACK within a second it sends the same frame
again; REPEAT (1B 12) sends it again at once; STOP (1B 13 5C) ends the sending until a new START.
"""
import argparse
import socket
import time

COMMANDS = {b"\x1b\x07": "START", b"\x1b\x11": "ACK", b"\x1b\x12": "REPEAT", b"\x1b\x13\x5c": "STOP"}


def passing(transponder, elapsed):
    ms = int(elapsed * 1000)
    body = "STA %06d %02d:%02d'%02d\"%03d 38 07 0 " % (int(transponder), ms // 3600000, ms // 60000 % 60, ms // 1000 % 60, ms % 1000)
    return ("<%s%04d>\r\n" % (body, sum(body.encode("ascii")))).encode("ascii")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Chronelec decoder.")
    parser.add_argument("--port", type=int, default=2008)
    parser.add_argument("transponders", nargs="+")
    args = parser.parse_args()
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("0.0.0.0", args.port))
    print("decoder: listening on UDP port %d" % args.port, flush=True)
    peer = started = unacked = due = None
    pending = []
    while True:
        sock.settimeout(None if due is None else max(0.001, due - time.monotonic()))
        try:
            data, sender = sock.recvfrom(1024)
        except socket.timeout:
            if unacked is None:
                unacked = passing(pending.pop(0), time.monotonic() - started)
            sock.sendto(unacked, peer)
            print("decoder: sent %s" % unacked.decode("ascii").strip(), flush=True)
            due = time.monotonic() + 1.0
            continue
        command = COMMANDS.get(data, "unknown " + data.hex(" "))
        print("decoder: received %s from %s:%d" % (command, sender[0], sender[1]), flush=True)
        if command == "START":
            peer, started, pending, unacked, due = sender, time.monotonic(), list(args.transponders), None, time.monotonic() + 1.0
        elif sender != peer:
            continue
        elif command == "ACK" and unacked is not None:
            unacked, due = None, (time.monotonic() + 1.0 if pending else None)
        elif command == "REPEAT" and unacked is not None:
            due = time.monotonic()
        elif command == "STOP":
            pending, unacked, due = [], None, None


if __name__ == "__main__":
    main()
