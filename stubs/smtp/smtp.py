#!/usr/bin/env python3
"""Plain SMTP stand-in: Python's standard smtpd on 127.0.0.1:PORT, saving each mail it receives
as a file N.eml in DIR. Usage: smtp.py PORT DIR"""
import asyncore
import itertools
import os
import smtpd
import sys


class SavingServer(smtpd.SMTPServer):
    def __init__(self, port, folder):
        super().__init__(("127.0.0.1", port), None, decode_data=False)
        self.folder = folder
        self.count = itertools.count(len(os.listdir(folder)) + 1)

    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        name = os.path.join(self.folder, "%d.eml" % next(self.count))
        with open(name + ".tmp", "wb") as f:
            f.write(b"X-Rcpt-To: " + ", ".join(rcpttos).encode() + b"\r\n" + data)
        os.replace(name + ".tmp", name)
        print("saved %s from %s to %s" % (name, mailfrom, ",".join(rcpttos)), flush=True)


if __name__ == "__main__":
    os.makedirs(sys.argv[2], exist_ok=True)
    SavingServer(int(sys.argv[1]), sys.argv[2])
    print("smtp ready on 127.0.0.1:%s" % sys.argv[1], flush=True)
    try:
        asyncore.loop()
    except KeyboardInterrupt:
        pass
