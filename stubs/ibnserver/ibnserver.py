#!/usr/bin/env python3
"""Plain stand-in for the IBN messaging server behind the pipe \\\\.\\pipe\\IBNServer41.

Listens on the Unix seqpacket socket DIR/IBNServer41 (the folder stubs/kernel32 maps the pipe to),
decodes each packet as MCmWebClass builds it (int 1, int command, int payload length, then the
int values and the UTF-16 text), prints one line per command (and appends it to --log) and
answers with the 4-byte command code so TransactNamedPipe succeeds.
Usage: ibnserver.py --dir DIR [--log FILE]
"""
import argparse
import os
import socket
import struct
import sys
import threading

COMMANDS = {1: "UpdateWebStub", 2: "UpdateUser", 3: "UpdateGroup", 4: "SendAlertToGroup",
            5: "SendAlertToUser", 6: "SendMessage", 7: "LogOff", 8: "UpdateUserWebStub"}
VALUES = {4: 1, 5: 1, 6: 2}


def decode(packet):
    version, command, length = struct.unpack_from("<iii", packet)
    payload = packet[12:12 + length]
    count = VALUES.get(command, 1)
    values = list(struct.unpack_from("<%di" % count, payload))
    line = "%s command=%d values=%s" % (COMMANDS.get(command, "Unknown"), command,
                                          ",".join(str(v) for v in values))
    if command in (4, 5, 6):
        text = payload[4 * count:].decode("utf-16-le").split("\0", 1)[0]
        line += " text=%r" % text
    return command, line


def serve(conn, log, lock):
    with conn:
        while True:
            packet = conn.recv(65536)
            if not packet:
                return
            command, line = decode(packet)
            with lock:
                print(line, flush=True)
                if log:
                    with open(log, "a", encoding="utf-8") as f:
                        f.write(line + "\n")
            conn.send(struct.pack("<i", command))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--dir", default=os.environ.get("IBN_PIPE_DIR", "/tmp"))
    p.add_argument("--log")
    a = p.parse_args()
    path = os.path.join(a.dir, "IBNServer41")
    if os.path.exists(path):
        os.unlink(path)
    s = socket.socket(socket.AF_UNIX, socket.SOCK_SEQPACKET)
    s.bind(path)
    s.listen(16)
    print("ibnserver ready on %s" % path, flush=True)
    lock = threading.Lock()
    try:
        while True:
            conn, _ = s.accept()
            threading.Thread(target=serve, args=(conn, a.log, lock), daemon=True).start()
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(path)


if __name__ == "__main__":
    sys.exit(main())
