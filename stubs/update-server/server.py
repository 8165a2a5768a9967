#!/usr/bin/env python3
# Stand-in for the vendor's update server, for PC_Scope's update check and What's New window.
# It serves the files under files/ at the same paths as on the vendor's site (files/download/...
# is https://www.vendor.example/download/...) and records each reported update check
# (GET /update/report?serial=..&model=..&pc=..&firmware=..&automatic=..) as a line of the log.
# It listens on 127.0.0.1 only.
import argparse
import datetime
import functools
import os
import threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
log_lock = threading.Lock()


class Handler(SimpleHTTPRequestHandler):
    def __init__(self, *args, log=None, **kwargs):
        self.log = log
        super().__init__(*args, **kwargs)

    def do_GET(self):
        parts = urlsplit(self.path)
        if parts.path != "/update/report":
            return super().do_GET()
        stamp = datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds")
        with log_lock, open(self.log, "a", encoding="utf-8") as log:
            log.write(stamp + " " + parts.query + "\n")
        body = b"OK"
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the vendor's update server.")
    parser.add_argument("--port", type=int, default=8089)
    parser.add_argument("--root", default=os.path.join(HERE, "files"))
    parser.add_argument("--log", default=os.path.join(HERE, "checks.log"))
    args = parser.parse_args()
    handler = functools.partial(Handler, directory=os.path.abspath(args.root), log=os.path.abspath(args.log))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print("update server on http://127.0.0.1:%d/ serving %s" % (args.port, args.root), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
