"""Stand-in for Diveplanner's licence server, which cannot be had here: it answers every
request with 403 and an error, so it never grants a licence.

Usage: license_server.py PORT (the port of the LicenseServer setting in App.config)."""
import http.server
import json
import sys


class Refusal(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = json.dumps({"error": "The licence server refuses " + self.path}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST


http.server.HTTPServer(("localhost", int(sys.argv[1])), Refusal).serve_forever()
