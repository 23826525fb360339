#!/usr/bin/env python3
"""Stand-in for the vendor's licence server (activation, licence-status and trial endpoints).

It always refuses: every POST to .../activate.php, .../license-status.php or .../trial.php is
answered {"status":"invalid", ...}, and each request is logged to stderr. It listens on 127.0.0.1
only. Point the program at it with CYLETIX_ACTIVATION_URL=http://127.0.0.1:<port>/api/activate.php
(or "activation_url" in endpoints.json); the other two paths are derived from that address.

    python3 stubs/licence-server.py [port]        (default port 8765)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ENDPOINTS = ("activate.php", "license-status.php", "trial.php")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace")
        endpoint = self.path.split("?", 1)[0].rsplit("/", 1)[-1]
        if endpoint in ENDPOINTS:
            self.answer(200, {"status": "invalid", "message": "This licence server refuses every request."})
        else:
            self.answer(404, {"status": "not_found"})
        try:
            fields = json.loads(body)
        except ValueError:
            fields = body
        sys.stderr.write("%s POST %s %s\n" % (self.log_date_time_string(), self.path, json.dumps(fields)))
        sys.stderr.flush()

    def do_GET(self):
        self.answer(405, {"status": "method_not_allowed"})

    def answer(self, code, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass  # each POST is logged above with its body


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    sys.stderr.write("licence server stand-in on http://127.0.0.1:%d/api/activate.php (refuses all)\n" % port)
    sys.stderr.flush()
    server.serve_forever()
