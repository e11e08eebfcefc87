#!/usr/bin/env python3
"""Stand-in for Rise's online activation service, which this machine cannot reach.

It listens on 127.0.0.1 at the port given on the command line, reads each request and always
refuses it with {"error":"invalid"}, printing one line per request. It never issues a licence code.
Point the program at it with RISE_ACTIVATION_URL=http://127.0.0.1:PORT/redeem.
"""
import http.server
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        request = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        print("refused", self.path, request.decode("utf-8", "replace"), flush=True)
        body = b'{"error":"invalid"}'
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
