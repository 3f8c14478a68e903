#!/usr/bin/env python3
"""Stand-in for the maker's web site (PELDEVIK), for TimeReader started with
TIMEREADER_SERVER=http://127.0.0.1:PORT/ : it publishes the update file and plays the
licence service, which always refuses. Nothing here grants a licence.

    python3 stubs/site.py PORT VERSION
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit


class Site(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if urlsplit(self.path).path == "/software/timereader-update.json":
            self.answer(200, {"version": sys.argv[2]})
        else:
            self.answer(404, {"message": "Page introuvable."})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.answer(403, {"message": "Service de licences de démonstration : aucune licence ne peut être délivrée ici."})

    def log_message(self, format, *args):
        print(format % args, flush=True)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Site).serve_forever()
