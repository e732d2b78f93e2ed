#!/usr/bin/env python3
"""Stand-in for the store's licence activation server (the activate-license endpoint that
OnlineLicenseClient posts a claim token and hardware id to). Python 3 standard library only,
bound to 127.0.0.1. It always refuses and never returns a licence.

Usage: python3 stubs/license_server.py PORT
Reach it with new OnlineLicenseClient("http://127.0.0.1:PORT/functions/v1/activate-license").
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = json.dumps({"code": "NOT_FOUND",
                           "error": "No entitlement found for this claim (licence server stand-in)."}).encode("utf-8")
        self.send_response(404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
