#!/usr/bin/env python3
"""Stand-in for the vendor's version server.

Usage: version_server.py FILE PORT. An HTTP server on 127.0.0.1:PORT that answers every GET, whatever its path
(through http_proxy the path is the whole URL), with the bytes of FILE as they are at that moment: line 1 the
revision, line 2 the web page.
"""
import http.server
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        with open(sys.argv[1], "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
